using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace StaffFolio;

/// <summary>The legal wording the program shows and asks to be accepted.</summary>
///
/// <remarks>
/// Each document lives in a plain file you can edit. A missing or empty file, or one still
/// carrying the draft mark, counts as a draft. Whenever the wording changes, its stamp changes,
/// and the new version has to be accepted again.
/// </remarks>
public static class LegalDocuments
{
    /// <summary>The two documents, in the order they are read and shown.</summary>
    public static readonly string[] Names = ["License Agreement", "Privacy Policy"];

    /// <summary>The mark that shows a document is still a draft.</summary>
    public const string DraftMarker = "NOT FINAL";

    /// <summary>One document's name, its full text, and whether its file was missing.</summary>
    public record Document(string Name, string Text, bool Missing);

    /// <summary>
    /// Each document sits in a "legal" folder beside the program, as its name plus ".txt".
    /// </summary>
    public static string DefaultFolder => Path.Combine(AppContext.BaseDirectory, "legal");

    /// <summary>Both documents, read from plain files in this folder. A missing file gives empty text.</summary>
    public static List<Document> Read(string folder) =>
        Names.Select(name =>
        {
            var path = Path.Combine(folder, name + ".txt");
            // A missing file still gives an entry, marked Missing, so it counts as a draft and
            // keeps its place in the stamp.
            if (!File.Exists(path)) return new Document(name, "", true);
            // Trimmed, so spaces or blank lines added at either end leave the stamp as it was.
            return new Document(name, File.ReadAllText(path).Trim(), false);
        }).ToList();

    public static bool IsDraft(IEnumerable<Document> documents) => Drafts(documents).Count > 0;

    /// <summary>Which documents are still the draft.</summary>
    public static List<string> Drafts(IEnumerable<Document> documents) =>
        documents.Where(d => d.Missing || d.Text.Length == 0 || d.Text.Contains(DraftMarker, StringComparison.Ordinal))
                 .Select(d => d.Name).ToList();

    /// <summary>The line shown above the document while it is still the draft.</summary>
    public static string DraftNotice(IEnumerable<Document> documents)
    {
        var names = Drafts(documents);
        if (names.Count == 0) return "";
        // Two drafts read "the License Agreement and the Privacy Policy". With more, the earlier
        // names are joined by commas.
        var which = names.Count == 1
            ? "the " + names[0]
            : string.Join(", ", names.Take(names.Count - 1).Select(n => "the " + n)) + " and the " + names[^1];
        return "DRAFT COPY. The owner's wording of " + which + " has not been added yet. " +
               "This copy is for testing and is not for release.";
    }

    /// <summary>A short stamp of exactly these words. Change one letter, change the stamp.</summary>
    public static string Fingerprint(IEnumerable<Document> documents)
    {
        // Names and texts go in list order, split by a line of dashes. Reordering Names or
        // changing the separator changes every stamp, and the wording has to be accepted again.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(
            string.Join("\n----\n", documents.Select(d => d.Name + "\n" + d.Text))));
        // Keeps the first 16 of the 64 hex letters, which is 8 of the 32 hash bytes.
        return Convert.ToHexString(bytes)[..16];
    }

    /// <summary>Whether this PC already accepted this exact wording.</summary>
    public static bool IsAccepted(LicenseStore store, IEnumerable<Document> documents)
    {
        var fingerprint = Fingerprint(documents);
        // Only the stamp before the first bar is compared. The time and version after it are not
        // checked.
        return store.ReadAccepted().Any(line => line.Split('|')[0] == fingerprint);
    }

    /// <summary>Records the acceptance of this wording, with the time and the program version.</summary>
    public static bool RecordAcceptance(LicenseStore store, IEnumerable<Document> documents, DateTime when, string programVersion) =>
        store.WriteAccepted($"{Fingerprint(documents)}|{when.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)}|{programVersion}");
}
