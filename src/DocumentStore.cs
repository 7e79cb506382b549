using System.IO;

namespace StaffFolio;

/// <summary>Where the documents kept against an employee live on disk.</summary>
public static class DocumentStore
{
    /// <summary>The folder the company's file lives in.</summary>
    static string CompanyFolder(Database db) => Path.GetDirectoryName(db.FilePath)!;

    /// <summary>The folder the company's documents are kept in.</summary>
    public static string Root(Database db) => Path.Combine(CompanyFolder(db), "documents");

    /// <summary>
    /// Stored paths are relative to Root: the employee id, the section in lower case, then the file
    /// name.
    /// </summary>
    public static string FullPath(Database db, string storedPath) => Path.Combine(Root(db), storedPath);

    /// <summary>A folder of its own for the files the program writes and erases itself.</summary>
    public static string TempFolder(Database db)
    {
        string folder = Path.Combine(CompanyFolder(db), "temp");
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Whether a path lies under one of the OneDrive roots the environment
    /// names, or in any folder whose name begins with OneDrive.</summary>
    public static bool IsOneDrivePath(string path)
    {
        // The path is made absolute first, so relative paths and ".." segments compare like full
        // ones.
        string full = Path.GetFullPath(path);
        foreach (string variable in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
        {
            string? root = Environment.GetEnvironmentVariable(variable);
            // The comparison ignores case and needs a backslash after the root, so the root folder
            // itself only matches through the test below.
            if (!string.IsNullOrEmpty(root) && full.StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        // A sync client install the process was not started under still names its
        // own folders after itself.
        return full.Split('\\').Any(part => part.StartsWith("OneDrive", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Copies (or moves) a file to its new home, keeping its name and choosing
    /// another that is free when there are two of the same. Returns the path to store.</summary>
    public static string Import(Database db, long employeeId, string section, string sourcePath, bool move)
    {
        string folder = section.ToLowerInvariant();
        string storedFolder = Path.Combine(employeeId.ToString(), folder);
        string documentFolder = Path.Combine(Root(db), storedFolder);
        Directory.CreateDirectory(documentFolder);

        string name = Path.GetFileName(sourcePath);
        string stem = Path.GetFileNameWithoutExtension(name);
        // Only the stem is cut to 80 characters; the extension is kept whole.
        if (stem.Length > 80)
        {
            stem = stem[..80];
        }
        string extension = Path.GetExtension(sourcePath);
        string target = stem + extension;
        int copy = 2;
        // "report.pdf" becomes "report (2).pdf", then "report (3).pdf".
        while (Secure.Exists(Path.Combine(documentFolder, target)))
        {
            target = $"{stem} ({copy}){extension}";
            copy++;
        }
        Secure.Import(sourcePath, Path.Combine(documentFolder, target), move);
        // The relative path stays valid if the company folder moves.
        return Path.Combine(storedFolder, target);
    }

    public static void Delete(Database db, string storedPath) => Secure.Delete(FullPath(db, storedPath));

    /// <summary>Removes an employee's whole folder, when the employee is gone.</summary>
    public static void DeleteEmployeeFolder(Database db, long employeeId)
    {
        string folder = Path.Combine(Root(db), employeeId.ToString());
        if (Directory.Exists(folder))
        {
            // This removes every section folder and file under the employee.
            Directory.Delete(folder, recursive: true);
        }
    }
}
