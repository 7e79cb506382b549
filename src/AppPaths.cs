using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace StaffFolio;

/// <summary>
/// Where Staff Folio keeps its data.
/// </summary>
public static class AppPaths
{
    /// <summary>
    /// The folder that holds every company's own file of data.
    /// </summary>
    public const string DataRoot = @"C:\StaffFolio\data";

    /// <summary>The file every company's own folder holds.</summary>
    public const string DatabaseFileName = "stafffolio.db";

    /// <summary>Makes sure the folder is there and is not in a OneDrive folder.</summary>
    public static void EnsureDataRoot()
    {
        // Checked before the folder is made, so no data folder is created inside OneDrive.
        if (DataRoot.Contains("OneDrive", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Staff Folio data cannot be kept in a OneDrive folder.");
        Directory.CreateDirectory(DataRoot);
    }

    /// <summary>
    /// The company files that are in DataRoot, one per folder.
    /// </summary>
    public static List<string> FindCompanyDatabases()
    {
        EnsureDataRoot();
        // Folders without a stafffolio.db are skipped; the result is sorted ignoring case.
        return Directory.GetDirectories(DataRoot)
                        .Select(dir => Path.Combine(dir, DatabaseFileName))
                        .Where(File.Exists)
                        .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                        .ToList();
    }

    /// <summary>
    /// The folder for a new company, named on the company's own name. Anything in the name that cannot
    /// be a folder name is taken out, and when a folder of that name is already there a number is joined
    /// on to this one's, so no company is ever written over by adding another.
    /// </summary>
    public static string NewCompanyDatabasePath(string companyName)
    {
        EnsureDataRoot();

        var invalid = Path.GetInvalidFileNameChars();
        // Trailing dots are removed because Windows does not keep them at the end of folder names;
        // for example "Acme: Inc." becomes "Acme Inc".
        var name = new string(companyName.Where(c => !invalid.Contains(c)).ToArray()).Trim().TrimEnd('.');
        if (name.Length == 0) name = "Company";
        // Trimmed again because cutting at 60 can leave a trailing space.
        if (name.Length > 60) name = name[..60].Trim();

        var folder = Path.Combine(DataRoot, name);
        // A taken name gets a number, starting at 2: "Acme", then "Acme (2)", then "Acme (3)".
        for (int n = 2; Directory.Exists(folder); n++) folder = Path.Combine(DataRoot, $"{name} ({n})");
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, DatabaseFileName);
    }
}
