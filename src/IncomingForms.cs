using System.IO;
using System.Text.RegularExpressions;

namespace StaffFolio;

/// A folder the company shares: a new hire's completed form is saved into it, and HR
/// brings it in from here.
public static class IncomingForms
{
    public const string FolderName = "Incoming Forms";

    public const string NewHire = "New-hire form";

    /// Where the message a new hire reads lives, in this database: not in the file
    /// she fills in.
    public const string MessageSetting = "NewHireFormMessage";

    // ------------------------------------------------------------------ the folder

    /// Next to the database, where a new hire can reach it. Created if it is not there yet.
    public static string Folder(Database db)
    {
        // The folder sits beside the database file. CreateDirectory does nothing if the folder
        // already exists, so calling this on every open is harmless.
        var folder = Path.Combine(Path.GetDirectoryName(db.FilePath)!, FolderName);
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Files in the folder. A folder that cannot be read counts as empty.</summary>
    public static int Count(string folder)
    {
        // Only IOException and UnauthorizedAccessException count as an empty folder, which also
        // covers the folder vanishing between Exists and GetFiles. Any other exception reaches the
        // caller.
        try { return Directory.Exists(folder) ? Directory.GetFiles(folder).Length : 0; }
        catch (IOException) { return 0; }
        catch (UnauthorizedAccessException) { return 0; }
    }

    /// <summary>What the folder holds, in words.</summary>
    public static string CountLine(int count) =>
        count == 1
            ? "1 file is waiting in the Incoming Forms folder."
            : $"{count:N0} files are waiting in the Incoming Forms folder.";

    // ------------------------------------------------------------------ adding

    /// True when `path` already lies inside `folder` and must not be copied onto itself.
    public static bool IsInside(string folder, string path)
    {
        // The trailing separator stops a sibling with a longer name from matching. For
        // "C:\Data\Incoming Forms", the path "C:\Data\Incoming Forms Old\a.pdf" does not start
        // with "C:\Data\Incoming Forms\". The comparison ignores case, as Windows paths do.
        var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// Put a copy of `path` into the folder and return where the copy is. The file he
    /// dragged stays where it was: the folder holds copies, never the only copy of a form.
    /// A name that is already taken is numbered, so two forms called the same both survive.
    public static string Add(string folder, string path)
    {
        // A file already in the folder is returned as it is, with no copy and no new date stamp.
        if (IsInside(folder, path)) return path;
        Directory.CreateDirectory(folder);
        var name = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        var target = Path.Combine(folder, name + extension);
        var n = 2;
        while (File.Exists(target)) target = Path.Combine(folder, $"{name} ({n++}){extension}");
        // Without the overwrite flag File.Copy throws if the target exists, so an existing form is
        // never replaced.
        File.Copy(path, target);
        // Stamp today: the date against a form is how HR tells a stack of them apart.
        File.SetLastWriteTime(target, DateTime.Now);
        return target;
    }

    // ------------------------------------------------------------------ looking at it

    /// Gather the folder's files, oldest first: the form sitting longest is the one to
    /// take first. Anything that is not one of our forms is still listed, with why it
    /// cannot be imported, so nothing in the folder silently goes missing from the page.
    public static List<Waiting> List(string folder)
    {
        var waiting = new List<Waiting>();
        if (!Directory.Exists(folder)) return waiting;
        // Add stamps each copy with the current time, so a file just added sorts last here.
        foreach (var path in Directory.GetFiles(folder).OrderBy(File.GetLastWriteTime))
            waiting.Add(Look(path));
        return waiting;
    }

    /// One file's line: what it is, who it is for, and whether there is anything to do.
    public static Waiting Look(string path)
    {
        var name = Path.GetFileName(path);
        var saved = File.GetLastWriteTime(path);
        Waiting No(string note) => new(path, name, "Not a Staff Folio form", "", note, saved, false);

        // The extension is checked before any reading, so a non-PDF is never opened.
        if (!string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase))
            return No("Not a PDF. Staff Folio's forms are PDF files.");

        try
        {
            // The new-hire form is tried first, then the other forms. The first reader that
            // returns a form decides the row.
            var newHire = NewHireForm.Read(path);
            if (newHire is not null)
            {
                var e = newHire.Employee;
                // Trim lets a first or last name alone count. Both blank means there is nothing to
                // import.
                var who = (e.FirstName + " " + e.LastName).Trim();
                if (who.Length == 0)
                    return new Waiting(path, name, NewHire, "",
                        "No name filled in. It is the blank form, or it was not saved after being filled in.", saved, false);
                return new Waiting(path, name, NewHire, who, FlagLine(newHire.Flags.Count), saved, true);
            }
            var other = OtherForms.Read(path);
            if (other is not null)
            {
                var who = (other.First + " " + other.Last).Trim();
                return other.HasName
                    ? new Waiting(path, name, other.Kind, who, "", saved, true)
                    : new Waiting(path, name, other.Kind, "",
                        "No name filled in. It is the blank form, or it was not saved after being filled in.", saved, false);
            }
            return No("Not a form made by Staff Folio.");
        }
        catch (Exception)
        {
            // Any failure while reading turns into a row of its own, so one bad file never empties
            // the whole list.
            return No("This file could not be read. It may be damaged or still open in another program.");
        }
    }

    /// <summary>
    /// For example, 0 gives "Every box looks filled in.", 1 gives "1 box to review." and 3 gives "3
    /// boxes to review."
    /// </summary>
    public static string FlagLine(int flags) => flags switch
    {
        0 => "Every box looks filled in.",
        1 => "1 box to review.",
        _ => $"{flags} boxes to review.",
    };

    // ------------------------------------------------------------------ email

    /// <summary>
    /// The email to a new hire is built by hand: the message used when none has been
    /// written, the subject, and the body with its greeting and signature.
    /// </summary>
    public static string DefaultMessage(Company company) =>
        "Please fill in the attached new-hire form on a computer or tablet and save it. " +
        (company.HrEmail.Trim().Length > 0
            ? "Then email the saved form to " + company.HrEmail.Trim() + "."
            : "Then return the saved form to us.");

    public static string Subject(Company company) => company.Name + ": your new-hire form";

    public static string Body(string message, Company company, string firstName)
    {
        // A message that is empty or only whitespace falls back to the default, so the body always
        // has text.
        if (message.Trim().Length == 0) message = DefaultMessage(company);
        // With no first name the greeting is a plain "Hello,".
        var greeting = firstName.Trim().Length > 0 ? "Hello " + firstName.Trim() + "," : "Hello,";
        return greeting + "\n\n" + message.Trim() + "\n\n" +
               (company.HrContact.Trim().Length > 0 ? company.HrContact.Trim() + "\n" : "") +
               company.Name;
    }

    /// <summary>A loose check of an email address.</summary>
    public static bool LooksLikeEmail(string text) =>
        Regex.IsMatch(text.Trim(), "^[^@\\s,;]+@[^@\\s,;]+\\.[^@\\s,;.]+$");

    // ------------------------------------------------------------------ row

    /// What the Incoming Forms list shows for one file, and whether it can be imported.
    public record Waiting(string Path, string FileName, string Kind, string Who, string Note, DateTime Saved, bool CanImport);
}
