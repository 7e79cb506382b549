using System.Globalization;
using System.IO;
using System.IO.Compression;

namespace StaffFolio;

/// <summary>
/// Copies all the company's information, every document, and the signing form's layout
/// into one zip file. The zip file itself is the backup, so it can be copied to a USB
/// drive and restored later. Nothing is ever uploaded by the app.
/// </summary>
public static class BackupService
{
    /// <summary>A readable note inside the backup, so the file can be checked by name.</summary>
    private const string InfoFile = "backup-info.txt";
    /// <summary>The company's key, wrapped for this computer and, if one was given, for a backup password.</summary>
    private const string KeyFile = "backup-key.txt";
    public const int MinimumPasswordLength = 8;
    private const string DocumentsFolder = "documents";
    private const string TemplatesFolder = "templates";
    private const string PackageFolder = "package";
    private const string ContractorsFolder = "contractors";
    /// <summary>How many days at the end of each month a backup is asked for.</summary>
    public const int ReminderDays = 5;

    /// <summary>Where the copy taken before each restore is kept.</summary>
    public static string SafetyFolder =>
        Path.Combine(@"C:\StaffFolio\data", "_before restore");

    /// <summary>
    /// True when no backup has been made since the last <see cref="ReminderDays"/> days of
    /// the month began, or of the month before when this month's have not begun yet.
    /// </summary>
    public static bool ReminderDue(DateTime today, DateTime? lastBackup)
    {
        // The window opens ReminderDays - 1 days before the month's last day. For March 31 with 5
        // days that is March 27, and for a 29-day February it is the 25th.
        DateTime WindowStart(int year, int month) =>
            new DateTime(year, month, DateTime.DaysInMonth(year, month)).AddDays(1 - ReminderDays);

        // The time of day is dropped so that a backup made any time on the opening day counts.
        today = today.Date;
        var start = WindowStart(today.Year, today.Month);
        // Before this month's window opens, the window that counts is last month's. On March 10
        // the start is the window at the end of February, so a backup made then still satisfies
        // the reminder.
        if (today < start)
        {
            var lastMonth = today.AddMonths(-1);
            start = WindowStart(lastMonth.Year, lastMonth.Month);
        }
        // No backup ever recorded always makes the reminder due.
        return lastBackup == null || lastBackup.Value.Date < start;
    }

    /// <summary>
    /// Writes everything to one new zip file in <paramref name="folder"/> and returns its
    /// path. The database goes in as a copy taken with SQLite's own backup, which is safe
    /// even while the program is open.
    /// </summary>
    public static string Create(Database db, string companyName, string folder, DateTime now, string? password = null)
    {
        if (DocumentStore.IsOneDrivePath(folder))
        {
            throw new InvalidOperationException("Staff Folio does not save to OneDrive. Please choose a folder on this computer or on a USB drive.");
        }
        Directory.CreateDirectory(folder);
        var appFolder = Path.GetDirectoryName(db.FilePath)!;

        // Characters Windows forbids in file names are stripped. A name left empty gets a generic
        // word so the file name is never blank.
        var safeCompanyName = new string(companyName.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()).Trim();
        if (safeCompanyName.Length == 0)
        {
            safeCompanyName = "Company";
        }

        var zipPath = Path.Combine(folder, $"Staff Folio backup - {safeCompanyName} - {now:yyyy-MM-dd HHmm}.zip");
        // Backups made in the same minute get " (2)", " (3)" and so on, so an earlier file is
        // never overwritten.
        var copy = 2;
        while (File.Exists(zipPath))
        {
            zipPath = Path.Combine(folder, $"Staff Folio backup - {safeCompanyName} - {now:yyyy-MM-dd HHmm} ({copy}).zip");
            copy++;
        }

        // The snapshot has a unique name in the temp folder so two backups never share one.
        var snapshot = Path.Combine(Path.GetTempPath(), "stafffolio-backup-" + Guid.NewGuid().ToString("N") + ".db");
        try
        {
            db.BackupTo(snapshot);

            // Only files under documents and contractors are counted; templates and package files
            // go in but are not counted.
            var documents = 0;
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                zip.CreateEntryFromFile(snapshot, AppPaths.DatabaseFileName);
                foreach (var folderName in Folders)
                {
                    var source = Path.Combine(appFolder, folderName);
                    if (!Directory.Exists(source))
                    {
                        continue;
                    }
                    foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
                    {
                        // The envelopes left on the computer by signing remotely belong to the
                        // Jobs list, not to the backup, so they are never taken.
                        if (file.EndsWith(".sfworking", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        // Entries keep their path below the app folder with forward slashes, so
                        // each one starts with its folder name. Restore relies on this to move
                        // whole folders out of staging.
                        zip.CreateEntryFromFile(file, Path.GetRelativePath(appFolder, file).Replace('\\', '/'));
                        if (folderName == DocumentsFolder || folderName == ContractorsFolder)
                        {
                            documents++;
                        }
                    }
                }

                // The presence of the key file is what marks a backup as encrypted for LockOf and
                // Restore. It is written only when the company has a key.
                if (db.Key != null)
                {
                    using (var keyWriter = new StreamWriter(zip.CreateEntry(KeyFile).Open()))
                    {
                        if (Secure.PcKey != null)
                        {
                            keyWriter.WriteLine("ByPc=" + Secure.WrapWithKey(db.Key, Secure.PcKey));
                        }
                        if (!string.IsNullOrEmpty(password))
                        {
                            keyWriter.WriteLine("ByPassword=" + Vault.WrapKey(db.Key, password));
                        }
                    }
                }

                using (var writer = new StreamWriter(zip.CreateEntry(InfoFile).Open()))
                {
                    writer.WriteLine("StaffFolio backup");
                    writer.WriteLine("Company=" + companyName);
                    writer.WriteLine("Made=" + now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
                    // This layout number is what Restore compares against 14 before it will
                    // unpack.
                    writer.WriteLine("Layout=" + 14);
                    writer.WriteLine("Documents=" + documents);
                }
            }
            return zipPath;
        }
        catch
        {
            // Any failure removes the half-written zip. The name was checked to be free above, so
            // only this call's file is deleted.
            if (File.Exists(zipPath))
            {
                File.Delete(zipPath);
            }
            throw;
        }
        finally
        {
            Database.ReleaseFiles();
            // The temporary snapshot is removed whether or not the backup succeeded.
            if (File.Exists(snapshot))
            {
                File.Delete(snapshot);
            }
        }
    }

    /// <summary>Reads a backup file's note, or returns null if the file is not one of ours.</summary>
    public static BackupInfo? Inspect(string zipPath)
    {
        try
        {
            using var zip = ZipFile.OpenRead(zipPath);
            var entry = zip.GetEntry(InfoFile);
            // A zip counts as a backup only with both the note and the database inside.
            if (entry == null || zip.GetEntry(AppPaths.DatabaseFileName) == null)
            {
                return null;
            }
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (var reader = new StreamReader(entry.Open()))
            {
                while (reader.ReadLine() is { } line)
                {
                    var split = line.IndexOf('=');
                    // Lines without "=" or starting with it are ignored. Values may contain "=",
                    // because the split is at the first one, and a repeated name keeps its last
                    // value.
                    if (split > 0)
                    {
                        values[line[..split]] = line[(split + 1)..];
                    }
                }
            }
            if (!values.TryGetValue("Company", out var company))
            {
                return null;
            }
            // An unreadable time, layout or count is left at its default, so an unreadable layout
            // reads as 0.
            DateTime.TryParseExact(values.GetValueOrDefault("Made"), "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var made);
            int.TryParse(values.GetValueOrDefault("Layout"), out var layout);
            int.TryParse(values.GetValueOrDefault("Documents"), out var documents);
            return new BackupInfo(company, made, layout, documents);
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>The lines of the backup's key file, empty when the backup has none.</summary>
    private static Dictionary<string, string> ReadKeyLines(ZipArchive zip)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var entry = zip.GetEntry(KeyFile);
        if (entry == null)
        {
            return values;
        }
        using var reader = new StreamReader(entry.Open());
        while (reader.ReadLine() is { } line)
        {
            var split = line.IndexOf('=');
            if (split > 0)
            {
                values[line[..split]] = line[(split + 1)..];
            }
        }
        return values;
    }

    /// <summary>
    /// The company key the backup was made with, opened with this computer's key or else with
    /// the password, or null when neither opens it.
    /// </summary>
    private static byte[]? BackupKey(ZipArchive zip, string? password)
    {
        var lines = ReadKeyLines(zip);
        // This computer's key is tried first. The password is tried only when that line is missing
        // or does not open.
        if (Secure.PcKey != null && lines.TryGetValue("ByPc", out var byPc))
        {
            var key = Secure.UnwrapWithKey(byPc, Secure.PcKey);
            if (key != null)
            {
                return key;
            }
        }
        if (!string.IsNullOrEmpty(password) && lines.TryGetValue("ByPassword", out var byPassword))
        {
            return Vault.UnwrapKey(byPassword, password);
        }
        return null;
    }

    /// <summary>Whether the backup is encrypted, and if so whether this computer can open it without a password.</summary>
    public static BackupLock LockOf(string zipPath)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        if (zip.GetEntry(KeyFile) == null)
        {
            return BackupLock.None;
        }
        // With no password given, Password here means this computer's key cannot open the backup.
        return BackupKey(zip, null) != null ? BackupLock.ThisComputer : BackupLock.Password;
    }

    /// <summary>
    /// Puts the company's information, documents, and form back exactly as the zip file had
    /// them. The information about the current company is backed up first, and that backup's
    /// path is returned, so a restore that turns out wrong can be undone by another restore.
    /// The zip file is never changed.
    /// </summary>
    public static string Restore(Database current, string companyName, string zipPath, DateTime now, string? password = null)
    {
        if (DocumentStore.IsOneDrivePath(zipPath))
        {
            throw new InvalidOperationException("Staff Folio does not read from OneDrive. Please copy the backup file to this computer first.");
        }
        var info = Inspect(zipPath) ?? throw new InvalidOperationException("This file is not a Staff Folio backup.");
        // This check uses the note; a second check after unpacking reads the database itself.
        if (info.SchemaVersion > 14)
        {
            throw new InvalidOperationException("This backup was made by a newer version of Staff Folio. Please update Staff Folio first.");
        }

        byte[]? key = null;
        bool encrypted;
        using (var zip = ZipFile.OpenRead(zipPath))
        {
            encrypted = zip.GetEntry(KeyFile) != null;
            if (encrypted)
            {
                // The key is found before anything is changed, so a wrong or missing password
                // leaves the company untouched.
                key = BackupKey(zip, password);
                if (key == null)
                {
                    throw new BackupPasswordException(string.IsNullOrEmpty(password)
                        ? "This backup needs its backup password."
                        : "That is not the password this backup was made with. Nothing was changed.");
                }
                // Even a key opened by password needs this computer's key, because it is stored
                // again below wrapped with it.
                if (Secure.PcKey == null)
                {
                    throw new InvalidOperationException("This backup is encrypted. Log in before restoring it.");
                }
            }
        }

        var appFolder = Path.GetDirectoryName(current.FilePath)!;
        // The safety copy is always made without a password and before anything is unpacked.
        var safetyCopy = Create(current, companyName, SafetyFolder, now, null);

        // Everything is unpacked to one side first. If the zip file is damaged this stops
        // before the information is changed at all.
        var staging = Path.Combine(appFolder, "restore-in-progress");
        // Leftovers from an interrupted restore are cleared so they cannot mix with this backup.
        if (Directory.Exists(staging))
        {
            Directory.Delete(staging, true);
        }
        Directory.CreateDirectory(staging);
        try
        {
            // The trailing separator stops a sibling folder sharing the same prefix from passing
            // the check below. Entries such as "../x" that resolve outside staging are rejected.
            var stagingFull = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in zip.Entries)
                {
                    // Only the database and the listed folders are moved out. Anything else
                    // unpacked, such as the key file, is deleted with staging.
                    if (entry.FullName.EndsWith('/') || entry.FullName == InfoFile)
                    {
                        continue;
                    }
                    var target = Path.GetFullPath(Path.Combine(staging, entry.FullName));
                    if (!target.StartsWith(stagingFull, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("This backup file is damaged.");
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    entry.ExtractToFile(target, true);
                }
            }
            // The key is passed so an encrypted database can be read.
            if (Database.ReadSchemaVersion(Path.Combine(staging, AppPaths.DatabaseFileName), key) > Database.SchemaVersion)
            {
                throw new InvalidOperationException("This backup was made by a newer version of Staff Folio. Please update Staff Folio first.");
            }

            Database.ReleaseFiles();
            // SQLite's -wal, -shm and -journal files belong to the old database. Left in place,
            // they would be applied to the restored one, and File.Move below also needs the target
            // gone.
            foreach (var suffix in new[] { "", "-wal", "-shm", "-journal" })
            {
                var file = current.FilePath + suffix;
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
            File.Move(Path.Combine(staging, AppPaths.DatabaseFileName), current.FilePath);

            // Each folder is replaced whole. A folder the backup does not have ends up absent, not
            // kept.
            foreach (var folderName in Folders)
            {
                var folder = Path.Combine(appFolder, folderName);
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
                var fromZip = Path.Combine(staging, folderName);
                if (Directory.Exists(fromZip))
                {
                    Directory.Move(fromZip, folder);
                }
            }

            // An encrypted backup brings its own key. A plain backup restored into an
            // encrypted company is encrypted with the current key.
            if (encrypted)
            {
                // key and PcKey are non-null here, since both were checked before anything
                // changed.
                Secure.WriteCompanyKey(appFolder, key!, Secure.PcKey!);
            }
            else if (current.Key != null)
            {
                Database.EncryptFile(current.FilePath, current.Key);
                Secure.EncryptFiles(appFolder, current.Key);
            }
            return safetyCopy;
        }
        finally
        {
            Database.ReleaseFiles();
            // Staging is removed whether the restore succeeded or failed.
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, true);
            }
        }
    }

    /// <summary>
    /// Every place the app keeps files. A missing folder is fine and is not stored in the zip.
    /// </summary>
    private static readonly string[] Folders =
        [DocumentsFolder, TemplatesFolder, PackageFolder, ContractorsFolder];
}
