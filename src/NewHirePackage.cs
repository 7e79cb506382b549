using System.IO;

namespace StaffFolio;

/// <summary>
/// One file that goes to a new hire with their paperwork: a handbook, a benefits
/// enrollment package, another document, or a job description for one position.
/// </summary>
public class PackageFile
{
    public long Id { get; set; }

    /// <summary>One of the kind names in <see cref="NewHirePackage"/>.</summary>
    public string Kind { get; set; } = NewHirePackage.Handbook;

    /// <summary>The position, for a job description; empty for every other kind.</summary>
    public string Position { get; set; } = "";

    /// <summary>The stored copy's name inside the package folder.</summary>
    public string FileName { get; set; } = "";
}

/// <summary>
/// The new-hire package HR attaches to the "Your new-hire documents" email: handbooks,
/// benefits enrollment packages, other documents, and job descriptions by position.
/// The files themselves live in a package folder beside the database, where HR can
/// also reach them; this class copies a source file in, picks the files each new hire
/// is sent, and writes the email (the subject, and the message HR wrote).
///
/// Attaching the stored copy rather than the original means the file travels with the
/// database when HR moves the database to another machine, and the package HR already
/// sent can be reopened exactly as it went out.
/// </summary>
public static class NewHirePackage
{
    /// <summary>
    /// These strings are matched against Kind and also printed as the attachment names in the email
    /// body.
    /// </summary>
    public const string Handbook = "Employee handbook";
    public const string Benefits = "Benefits enrollment package";
    public const string Other = "Other document";
    /// <summary>
    /// One file per position. An employee is handed only their own position's file,
    /// while the handbook and the benefits enrollment package go to everyone.
    /// </summary>
    public const string JobDescription = "Job description";
    /// <summary>The settings key that holds the message; presence means a message has been saved.</summary>
    public const string MessageSetting = "PackageMessage";
    /// <summary>
    /// Stands in for the employee's first name in the message HR reviews.
    /// </summary>
    public const string AnyFirstName = "(the employee's first name)";
    /// <summary>
    /// Stands in for the employee's own position in the files HR reviews.
    /// </summary>
    public const string AnyPosition = "(the employee's own position)";

    /// <summary>
    /// The message used when HR has not written one.
    /// </summary>
    public static string DefaultMessage(Company company) =>
        $"Welcome to {company.Name.Trim().TrimEnd('.')}. Your new-hire documents are attached. " +
        "Please read them, and contact us if you have any questions.";

    /// <summary>
    /// The folder sits beside the database file, so the two move together.
    /// </summary>
    public static string Folder(Database db) =>
        Path.Combine(Path.GetDirectoryName(db.FilePath)!, "package");

    public static string FullPath(Database db, string fileName) => Path.Combine(Folder(db), fileName);

    // The kinds every new hire is sent, in the order they are listed.
    public static readonly string[] GeneralKinds = { Handbook, Benefits, Other };

    /// <summary>
    /// The files one employee is sent: every general file, in upload order, then the
    /// job description for their position, if there is one.
    /// </summary>
    public static List<PackageFile> FilesFor(IEnumerable<PackageFile> all, Employee emp)
    {
        // Copied once so the list is walked several times without enumerating the source again.
        var list = all.ToList();
        // Grouped in GeneralKinds order (handbook, benefits, other). Within a kind, ascending Id
        // gives upload order.
        var files = GeneralKinds.SelectMany(kind => list.Where(f => f.Kind == kind).OrderBy(f => f.Id)).ToList();
        PackageFile? mine = JobDescriptionFor(list, emp.Position);
        if (mine != null) files.Add(mine);
        return files;
    }

    /// <summary>
    /// Copy a source file into the package folder and return the stored name. The name
    /// keeps its extension, and clashes get the same (2), (3) treatment any download gets.
    /// </summary>
    public static string Store(Database db, string sourcePath)
    {
        string folder = Folder(db);
        Directory.CreateDirectory(folder);

        string baseName = Path.GetFileNameWithoutExtension(sourcePath);
        // Only the base name is cut to 80 characters, so the extension survives.
        if (baseName.Length > 80) baseName = baseName[..80];
        string ext = Path.GetExtension(sourcePath);

        string storedName = baseName + ext;
        // The first clash becomes "name (2).ext", then "name (3).ext", until a free name is found.
        int n = 2;
        while (Secure.Exists(Path.Combine(folder, storedName)))
            storedName = $"{baseName} ({n++}){ext}";

        Secure.Import(sourcePath, Path.Combine(folder, storedName), false);
        return storedName;
    }

    public static void Remove(Database db, PackageFile file)
    {
        // The file goes first. If deleting it throws, the database row is kept.
        Secure.Delete(FullPath(db, file.FileName));
        db.DeletePackageFile(file.Id);
    }

    /// <summary>The job description meant for somebody holding this position, or null.</summary>
    public static PackageFile? JobDescriptionFor(IEnumerable<PackageFile> all, string position)
    {
        // A blank position matches nothing, not even a job description with a blank position.
        if (position.Trim().Length == 0) return null;
        // Positions match after trimming, ignoring case. When several match, the first in the
        // sequence wins.
        return all.FirstOrDefault(f => f.Kind == JobDescription &&
            string.Equals(f.Position.Trim(), position.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The email subject, naming the company.
    /// </summary>
    public static string Subject(Company company)
    {
        return $"Welcome to {company.Name}: your new-hire documents";
    }

    /// <summary>
    /// The files as HR reviews them: the general files, plus one job description
    /// standing for "this employee's own position" when the package holds any.
    /// </summary>
    public static List<PackageFile> FilesForReview(IEnumerable<PackageFile> all)
    {
        var list = all.ToList();
        var files = GeneralKinds.SelectMany(kind => list.Where(f => f.Kind == kind).OrderBy(f => f.Id)).ToList();
        // The placeholder has no Id or FileName. Body reads only its Kind and Position.
        if (list.Any(f => f.Kind == JobDescription))
            files.Add(new PackageFile { Kind = JobDescription, Position = AnyPosition });
        return files;
    }

    /// <summary>The email body as HR reviews it, with placeholders for the employee.</summary>
    public static string ReviewBody(string message, Company company, IEnumerable<PackageFile> all) =>
        Body(message, company, new Employee { FirstName = AnyFirstName }, FilesForReview(all));

    /// <summary>
    /// The email body: a greeting, the message (or the default), the list of attached
    /// files, and the HR contact and company as the signature.
    /// </summary>
    public static string Body(string message, Company company, Employee emp, IEnumerable<PackageFile> files)
    {
        // The preferred name wins when one is given.
        string name = emp.PreferredName.Trim().Length > 0 ? emp.PreferredName.Trim() : emp.FirstName.Trim();
        if (message.Trim().Length == 0) message = DefaultMessage(company);

        // Handbook and benefits entries show the kind. An Other entry shows the stored file name
        // without its extension, so "Safety rules (2).pdf" lists as "- Safety rules (2)".
        var attached = files.Select(f =>
            f.Kind == JobDescription ? "- Job description: " + f.Position.Trim()
            : f.Kind == Other ? "- " + Path.GetFileNameWithoutExtension(f.FileName)
            : "- " + f.Kind);

        // The contact line is left out when no HR contact is set, and the company name always
        // closes the signature.
        string contact = company.HrContact.Trim().Length > 0 ? company.HrContact.Trim() + "\n" : "";
        return $"Hello {name},\n\n{message.Trim()}\n\nAttached:\n{string.Join("\n", attached)}\n\n" + contact + company.Name;
    }
}
