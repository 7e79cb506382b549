using System.IO;

namespace StaffFolio;

// A person doing work for the company who is not an employee - a plumber, an accountant,
// a contractor.
//
// Kept separate from Employees, because the paperwork kept for a contractor is different.
//
// A contractor's documents are kept in a folder beside the database (see Contractors.Folder).
public class Contractor
{
    public long Id { get; set; }

    public string Name { get; set; } = "";
    public string Business { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Address1 { get; set; } = "";
    public string Address2 { get; set; } = "";
    public string City { get; set; } = "";
    public string State { get; set; } = "";
    public string Zip { get; set; } = "";

    public string Services { get; set; } = "";
    public string Department { get; set; } = "";

    /// <summary>
    /// New contractors start with Statuses[0]. Subtitle shows any other status.
    /// </summary>
    public string Status { get; set; } = Contractors.Statuses[0];
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }

    public string Rate { get; set; } = "";
    public string Note { get; set; } = "";

    // The name to show for them - their own name if they have one, otherwise the business,
    // which is what they are identified by for most contractors.
    public string DisplayName => Name.Length > 0 ? Name : Business;

    public string Subtitle
    {
        get
        {
            // Business is listed only when Name is set, since otherwise DisplayName already shows
            // it. Empty entries are dropped, so no stray separators appear.
            var parts = new List<string> { Name.Length > 0 ? Business : "", Services }
                .Where(s => s.Length > 0).ToList();
            if (Status != Contractors.Statuses[0]) parts.Add(Status);   // only an ended contractor is worth noticing
            return string.Join("  ·  ", parts);
        }
    }

    public string SearchText => $"{Name} {Business} {Services} {Department}";
}

// One item on a contractor's checklist.
//
// The standard ones (Contractors.StandardChecklist) - Form W-9, a signed contract - are
// marked IsStandard; a contractor's own items are not.
public class ContractorItem
{
    public long Id { get; set; }
    public long ContractorId { get; set; }

    public string Name { get; set; } = "";
    public bool IsStandard { get; set; }
    public DateTime? DateCompleted { get; set; }

    public string StatusText => DateCompleted is not null ? "Completed" : "Not done";
    public string DateCompletedText => DateCompleted?.ToShortDateString() ?? "";
}

// A file attached to a contractor.
public class ContractorDocument
{
    public long Id { get; set; }
    public long ContractorId { get; set; }

    public string Category { get; set; } = "";
    public DateTime DateAdded { get; set; } = DateTime.Today;
    public string StoredName { get; set; } = "";   // the name of the file itself, inside the contractor's folder

    public string DateAddedText => DateAdded.ToShortDateString();
}

// Where contractors' documents are kept, and the lists their screens offer.
public static class Contractors
{
    /// <summary>
    /// Order matters here: index 0 is the default status and the one Subtitle leaves out.
    /// </summary>
    public static readonly string[] Statuses = ["Active", "Ended"];

    public static readonly string[] StandardChecklist =
        ["Form W-9", "Signed contract", "Certificate of insurance", "Confidentiality agreement"];

    public static readonly string[] DocumentTypes =
        ["Contract", "Form W-9", "Certificate of insurance", "Confidentiality agreement", "Invoice", "Other"];

    // Each contractor's files go in a folder of their own, beside the database file.
    public static string Folder(Database db, long contractorId) =>
        Path.Combine(Path.GetDirectoryName(db.FilePath)!, "contractors", contractorId.ToString());

    public static string FullPath(Database db, ContractorDocument doc) =>
        Path.Combine(Folder(db, doc.ContractorId), doc.StoredName);

    // Copies a file into the contractor's folder under its own name - shortened if it is long,
    // and with " (2)", " (3)" and so on added if that name is taken - and returns the name used.
    public static string Store(Database db, long contractorId, string sourcePath)
    {
        var folder = Folder(db, contractorId);
        Directory.CreateDirectory(folder);

        var stem = Path.GetFileNameWithoutExtension(sourcePath);
        // For example, a 100-character stem is cut to its first 80 characters. The extension is
        // always kept whole.
        if (stem.Length > 80) stem = stem.Substring(0, 80);
        var extension = Path.GetExtension(sourcePath);

        var name = stem + extension;
        int n = 2;
        // For example, with "W9.pdf" and "W9 (2).pdf" already taken, the file is stored as "W9
        // (3).pdf".
        while (Secure.Exists(Path.Combine(folder, name)))
        {
            name = $"{stem} ({n}){extension}";
            n++;
        }
        Secure.Import(sourcePath, Path.Combine(folder, name), false);
        return name;
    }

    public static void DeleteDocument(Database db, ContractorDocument doc)
    {
        // The file is deleted before the database row. If deleting it throws, the row is kept and
        // the document is still listed.
        Secure.Delete(FullPath(db, doc));
        db.DeleteContractorDocument(doc.Id);
    }

    // Removes the contractor and every file kept for them.
    public static void Delete(Database db, long contractorId)
    {
        // The rows go first. The folder is removed only if it exists, since Store creates it only
        // when a document is added.
        db.DeleteContractor(contractorId);
        var folder = Folder(db, contractorId);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }
}
