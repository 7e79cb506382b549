using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace StaffFolio;

/// <summary>
/// Locks the company's records so that they cannot be read as plain files. A pay rate, an ID
/// number, a bank account number, an employee's file: none of that should sit where the next
/// person to use the computer can plainly open it with Notepad.
///
/// Each company has its own random key. It is kept in the company's folder as a key file,
/// itself sealed under this PC's key. Records are sealed with the company key and stored
/// under names derived from their own, so a stored name does not say what the file is.
/// </summary>
public static class Secure
{
    /// <summary>
    /// Every sealed file begins with these 8 bytes. OpenBytes refuses a file without them before it
    /// attempts to open anything.
    /// </summary>
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("SFDATA1\n");

    /// <summary>The extension every sealed record is stored under.</summary>
    public const string Extension = ".sf";

    /// <summary>
    /// A file that is still being written. Writing straight into the final name would leave a
    /// half file behind if the machine went down halfway through. The final name is only taken
    /// once the whole file is written.
    /// </summary>
    private const string WorkingExtension = ".sfworking";

    /// <summary>The folders that hold employee records. These, and everything under them,
    /// are secured; anywhere else is not touched.</summary>
    public static readonly string[] StoreFolders = { "documents", "templates", "package", "contractors" };

    /// <summary>
    /// This PC's key, which the company key file is sealed under.
    /// </summary>
    public static byte[] PcKey { get; set; }

    /// <summary>
    /// The key of the company that is open. Records are sealed with it and stored under names
    /// derived with it.
    ///
    /// Null while the records are stored as plain files. Setting it is the switch that makes
    /// them secure.
    /// </summary>
    public static byte[] Key { get; set; }

    /// <summary>
    /// Where a company's key is kept, inside the company's own folder.
    /// </summary>
    public const string KeyFileName = "company.key";

    /// <summary>Marks the text of a key file.</summary>
    private const string KeyFilePrefix = "SFKEY1:";

    public static string KeyFilePath(string companyFolder) => Path.Combine(companyFolder, KeyFileName);

    /// <summary>
    /// This note sits beside each working copy. It has three lines in a fixed order: the record's
    /// path relative to the company folder, the SHA-256 of the content as it was copied, and the
    /// copy's file name. SaveBackEdits reads them by position.
    /// </summary>
    private const string SourceNote = "staff-folio-source.txt";

    /// <summary>A key sealed under another key, as the text of a key file.</summary>
    public static string WrapWithKey(byte[] key, byte[] lockingKey) =>
        KeyFilePrefix + Convert.ToBase64String(Vault.Seal(lockingKey, key));

    /// <summary>The key a key file's text holds, or null when it is not one or the locking
    /// key does not open it.</summary>
    public static byte[] UnwrapWithKey(string stored, byte[] lockingKey)
    {
        // Ordinal trimming lets a key file that ends in a newline still match the prefix.
        stored = stored.Trim();
        if (!stored.StartsWith(KeyFilePrefix, StringComparison.Ordinal)) return null;
        try
        {
            // Bad base64, or a key that does not open the box, returns null instead of throwing.
            return Vault.Open(lockingKey, Convert.FromBase64String(stored.Substring(KeyFilePrefix.Length)));
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// Null covers three cases: no key file, an unreadable one, and one that pcKey does not open.
    /// PrepareCompany checks File.Exists again to tell "none yet" apart from "cannot be opened".
    /// </summary>
    public static byte[] ReadCompanyKey(string companyFolder, byte[] pcKey)
    {
        string path = KeyFilePath(companyFolder);
        if (!File.Exists(path)) return null;
        try
        {
            return UnwrapWithKey(File.ReadAllText(path), pcKey);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static void WriteCompanyKey(string companyFolder, byte[] companyKey, byte[] pcKey)
    {
        string path = KeyFilePath(companyFolder);
        // A key file is only ever replaced by a complete one. ReadCompanyKey never reads a
        // leftover ".new".
        string temporary = path + ".new";
        File.WriteAllText(temporary, WrapWithKey(companyKey, pcKey));
        File.Move(temporary, path, true);
    }

    /// <summary>
    /// The stored name is the first 32 hex characters of an HMAC-SHA256 over "name:" plus the
    /// lower-cased file name, followed by ".sf". The folders along the path are kept as they are.
    /// For example, "documents/12/Contract.PDF" becomes "documents/12/" plus 32 hex characters plus
    /// ".sf". The same name and key always give the same stored name, so a record is found without
    /// any index. Names that differ only in case land on the same file.
    /// </summary>
    public static string OnDisk(string path, byte[] key)
    {
        // With no key, the path is used exactly as given.
        if (key == null) return path;
        string folder = Path.GetDirectoryName(path) ?? "";
        using (HMACSHA256 hash = new HMACSHA256(key))
        {
            string canonical = Path.GetFileName(path).ToLowerInvariant();
            byte[] message = Encoding.UTF8.GetBytes("name:" + canonical);
            string stored = Convert.ToHexString(hash.ComputeHash(message)).Substring(0, 32).ToLowerInvariant();
            return Path.Combine(folder, stored + Extension);
        }
    }

    public static string OnDisk(string path) => OnDisk(path, Key);

    /// <summary>
    /// Reads a file while anyone else still has it open, which File.ReadAllBytes does not
    /// allow.
    /// </summary>
    private static byte[] ReadShared(string path)
    {
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            byte[] bytes = new byte[stream.Length];
            stream.ReadExactly(bytes);
            return bytes;
        }
    }

    /// <summary>
    /// The layout is the magic bytes, then the sealed box. A box of N bytes is stored as N + 8
    /// bytes.
    /// </summary>
    private static byte[] SealBytes(byte[] key, byte[] plain)
    {
        byte[] box = Vault.Seal(key, plain);
        byte[] bytes = new byte[Magic.Length + box.Length];
        Magic.CopyTo(bytes, 0);
        box.CopyTo(bytes, Magic.Length);
        return bytes;
    }

    private static byte[] OpenBytes(byte[] key, byte[] stored)
    {
        if (stored.Length < Magic.Length || !stored.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new CryptographicException("This is not an encrypted Staff Folio file.");
        return Vault.Open(key, stored.AsSpan(Magic.Length));
    }

    /// <summary>
    /// Writes a file by way of a working name, then puts it in its place, so that a half
    /// written file never takes the final name.
    /// </summary>
    private static void WriteThenMove(string target, byte[] bytes)
    {
        // The record's folder may not exist yet. A leftover working file is skipped by PlainFiles
        // and deleted by EncryptFiles. An existing record is overwritten.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        string working = target + WorkingExtension;
        File.WriteAllBytes(working, bytes);
        File.Move(working, target, true);
    }

    public static bool Exists(string path) =>
        File.Exists(OnDisk(path));

    public static byte[] ReadAllBytes(string path)
    {
        // With a key set, a missing file or one without the header throws.
        if (Key != null) return OpenBytes(Key, File.ReadAllBytes(OnDisk(path)));
        return ReadShared(path);
    }

    public static void WriteAllBytes(string path, byte[] bytes)
    {
        if (Key == null)
        {
            WriteThenMove(path, bytes);
            return;
        }
        WriteThenMove(OnDisk(path), SealBytes(Key, bytes));
    }

    public static void Delete(string path)
    {
        string onDisk = OnDisk(path);
        if (File.Exists(onDisk)) File.Delete(onDisk);
    }

    /// <summary>
    /// Brings a file in as an employee record, sealed with the company's key, and — when
    /// asked to move it rather than copy it — takes the original away afterwards.
    /// </summary>
    public static void Import(string sourcePath, string storedPath, bool move = false)
    {
        // The source is removed only after the record has been written, so a failed write leaves
        // the source in place.
        byte[] bytes = ReadShared(sourcePath);
        WriteAllBytes(storedPath, bytes);
        if (!move) return;
        if (Key == null) File.Delete(sourcePath);
        else Database.Wipe(sourcePath);
    }

    /// <summary>
    /// Copies a record out in the clear, for sending to someone outside the company.
    /// </summary>
    public static void Export(string storedPath, string targetPath)
    {
        // Any existing file at the target is overwritten with the plain content.
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        File.WriteAllBytes(targetPath, ReadAllBytes(storedPath));
    }

    /// <summary>
    /// A digest of a file's content rather than of its sealed bytes. Sealing is not
    /// deterministic, so the same content is never the same sealed bytes twice.
    /// </summary>
    public static string Fingerprint(string storedPath) =>
        Convert.ToHexString(SHA256.HashData(ReadAllBytes(storedPath)));

    // ---- migration, run when an old company is opened ----

    /// <summary>
    /// Whether a company still needs its records brought up to date before the program can
    /// open them: the database is a plain SQLite file, or a document is.
    /// </summary>
    public static bool NeedsConverting(string dbPath)
    {
        string companyFolder = Path.GetDirectoryName(dbPath)!;
        // A leftover working file does not count as plain.
        return Database.IsPlainFile(dbPath) || PlainFiles(companyFolder).Any();
    }

    /// <summary>
    /// Brings a company's records up to date: obtains its key, or makes one when the company
    /// has none yet, then locks the database and every document. Each step is quick when there
    /// is nothing of its kind left to do.
    /// </summary>
    public static byte[] PrepareCompany(string dbPath, byte[] pcKey)
    {
        string companyFolder = Path.GetDirectoryName(dbPath)!;
        Directory.CreateDirectory(companyFolder);

        // Recover an encryption that was interrupted before the other steps read the record.
        Database.RecoverInterruptedEncryption(dbPath);

        // This is read after recovery, so the rest of the method sees the database in its settled
        // state.
        bool databasePlain = Database.IsPlainFile(dbPath);

        // A new key is only made when nothing is already encrypted with one this PC cannot read.
        byte[] key = ReadCompanyKey(companyFolder, pcKey);
        if (key == null)
        {
            // Making a new key here would overwrite the key file, or seal new data beside a
            // database no key could open. A missing or empty database with no key file is a new
            // company.
            if (File.Exists(KeyFilePath(companyFolder)) ||
                (File.Exists(dbPath) && !databasePlain && new FileInfo(dbPath).Length > 0))
                throw new CannotOpenCompanyException(
                    "This company's records are encrypted with a key that the users on this PC do not hold.\n\n" +
                    "This happens when the company's folder was copied from another PC, or when the list of users " +
                    "on this PC was removed. Restore the company from a backup file, using the backup's password.");
            key = Vault.NewKey();
            // The key file is written before anything is sealed with the key. If the program
            // stops, nothing is left sealed without its key.
            WriteCompanyKey(companyFolder, key, pcKey);
        }

        // The database is sealed first, then the documents.
        if (databasePlain) Database.EncryptFile(dbPath, key);
        EncryptFiles(companyFolder, key);

        return key;
    }

    /// <summary>
    /// The company's name, for showing in the list of companies before the company is opened.
    /// A company that cannot be read on this PC shows its folder's name.
    /// </summary>
    public static string CompanyName(string dbPath, byte[] pcKey)
    {
        string folder = Path.GetFileName(Path.GetDirectoryName(dbPath)) ?? dbPath;
        try
        {
            byte[]? key = null;
            // Only a plain database is opened without a key. A null pcKey gets the same label as a
            // key that does not open.
            if (!Database.IsPlainFile(dbPath))
            {
                key = pcKey == null ? null : ReadCompanyKey(Path.GetDirectoryName(dbPath)!, pcKey);
                if (key == null) return folder + "  (cannot be opened on this PC)";
            }
            string name = new Database(dbPath, key).GetCompany().Name;
            // An empty company name falls back to the folder's name.
            return name.Length > 0 ? name : folder;
        }
        catch (Exception ex) when (ex is SqliteException or IOException or UnauthorizedAccessException)
        {
            return folder + "  (cannot be opened on this PC)";
        }
    }

    /// <summary>The files in the record folders that are not sealed yet.</summary>
    private static IEnumerable<string> PlainFiles(string companyFolder)
    {
        foreach (string name in StoreFolders)
        {
            string folder = Path.Combine(companyFolder, name);
            if (!Directory.Exists(folder)) continue;
            foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
            {
                // A file counts as sealed by its extension alone. Its content is not checked.
                if (!file.EndsWith(Extension, StringComparison.OrdinalIgnoreCase) &&
                    !file.EndsWith(WorkingExtension, StringComparison.OrdinalIgnoreCase))
                    yield return file;
            }
        }
    }

    /// <summary>
    /// Seals every plain file in the record folders and wipes the original, then clears away
    /// files left half written. Returns how many files were sealed.
    /// </summary>
    public static int EncryptFiles(string companyFolder, byte[] key)
    {
        int count = 0;
        // The list is taken whole first, because the loop writes and wipes files inside the
        // folders it walks.
        foreach (string file in PlainFiles(companyFolder).ToList())
        {
            // The sealed copy takes its place before the original is wiped. If the program stops
            // in between, both remain. The next run seals the plain file again to the same stored
            // name and overwrites the copy.
            WriteThenMove(OnDisk(file, key), SealBytes(key, ReadShared(file)));
            Database.Wipe(file);
            count++;
        }
        // Working files are cleared only after sealing, since by then any left over are from
        // interrupted writes.
        foreach (string name in StoreFolders)
        {
            string folder = Path.Combine(companyFolder, name);
            if (!Directory.Exists(folder)) continue;
            foreach (string working in Directory.EnumerateFiles(folder, "*" + WorkingExtension, SearchOption.AllDirectories).ToList())
                File.Delete(working);
        }
        return count;
    }

    private static string CompanyFolder(Database db) => Path.GetDirectoryName(db.FilePath);

    /// <summary>
    /// A plain copy of a record that can be opened and edited in another program. A note beside
    /// it says which record it came from and what it held, so edits can be saved back.
    /// </summary>
    public static string WorkingCopy(Database db, string storedPath, string fileName)
    {
        // With no key, the record itself is handed out. Edits go straight into it, and nothing is
        // saved back.
        if (Key == null) return storedPath;

        char[] invalid = Path.GetInvalidFileNameChars();
        // Characters that are invalid in a file name are dropped. An empty result takes the stored
        // name. A name without an extension takes the record's extension. For example,
        // "Offer/Letter" for "documents/7/offer.pdf" becomes "OfferLetter.pdf".
        string name = new string(fileName.Where(c => !invalid.Contains(c)).ToArray()).Trim();
        if (name.Length == 0) name = Path.GetFileName(storedPath);
        if (Path.GetExtension(name).Length == 0) name += Path.GetExtension(storedPath);

        byte[] bytes = ReadAllBytes(storedPath);
        // Each copy gets its own folder, so copies with the same name never collide and each has
        // its own note.
        string folder = Path.Combine(Vault.ViewFolder(db), Guid.NewGuid().ToString("N").Substring(0, 12));
        Directory.CreateDirectory(folder);
        string copy = Path.Combine(folder, name);
        File.WriteAllBytes(copy, bytes);
        File.WriteAllLines(Path.Combine(folder, SourceNote), new[]
        {
            Path.GetRelativePath(CompanyFolder(db), storedPath),
            Convert.ToHexString(SHA256.HashData(bytes)),
            name
        });
        return copy;
    }

    /// <summary>
    /// A plain copy of a record for reading only.
    /// </summary>
    public static string PlainCopy(Database db, string storedPath)
    {
        if (Key == null) return storedPath;
        // No note is written here, so SaveBackEdits never saves this copy back.
        string folder = Path.Combine(DocumentStore.TempFolder(db), "read", Guid.NewGuid().ToString("N").Substring(0, 12));
        Directory.CreateDirectory(folder);
        string copy = Path.Combine(folder, Path.GetFileName(storedPath));
        File.WriteAllBytes(copy, ReadAllBytes(storedPath));
        return copy;
    }

    /// <summary>
    /// Seals the changes made to working copies back into their records. A copy is only saved
    /// back when its record has not changed since the copy was made. Returns how many were saved.
    /// </summary>
    public static int SaveBackEdits(Database db)
    {
        if (Key == null) return 0;
        string viewFolder = Vault.ViewFolder(db);
        if (!Directory.Exists(viewFolder)) return 0;

        int saved = 0;
        foreach (string folder in Directory.GetDirectories(viewFolder))
        {
            try
            {
                string notePath = Path.Combine(folder, SourceNote);
                if (!File.Exists(notePath)) continue;
                string[] note = File.ReadAllLines(notePath);
                // A note with fewer than three lines is skipped.
                if (note.Length < 3) continue;

                string storedPath = Path.GetFullPath(Path.Combine(CompanyFolder(db), note[0]));
                // The trailing separator stops a sibling folder with the same leading name, such
                // as "Acme2" beside "Acme", from passing.
                string companyRoot = Path.GetFullPath(CompanyFolder(db)) + Path.DirectorySeparatorChar;
                if (!storedPath.StartsWith(companyRoot, StringComparison.OrdinalIgnoreCase)) continue;

                string copy = Path.Combine(folder, note[2]);
                if (!File.Exists(copy) || !Exists(storedPath)) continue;

                byte[] bytes = ReadShared(copy);
                string digest = Convert.ToHexString(SHA256.HashData(bytes));
                if (digest == note[1]) continue;
                // The record has changed since the copy was made, for example because another copy
                // was saved first. Saving this copy would overwrite that change.
                if (Fingerprint(storedPath) != note[1]) continue;

                WriteAllBytes(storedPath, bytes);
                // The note now holds the new digest, which is also the record's new fingerprint.
                // Unchanged copies are skipped on the next run, and later edits still pass the
                // check.
                File.WriteAllLines(notePath, new[] { note[0], digest, note[2] });
                saved++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
            {
            }
        }
        return saved;
    }

    /// <summary>
    /// Saves back what was edited, then clears the temporary and outgoing folders.
    /// </summary>
    public static void ClearWorkFolders(Database db)
    {
        // Edits are taken in first, before any folder is emptied.
        SaveBackEdits(db);
        foreach (string name in new[] { "temp", "outbox" })
        {
            string folder = Path.Combine(CompanyFolder(db), name);
            if (!Directory.Exists(folder)) continue;

            foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).ToList())
            {
                try
                {
                    // A file that fails, for example one still open in another program, stays
                    // until a later run.
                    if (Key == null) File.Delete(file);
                    else Database.Wipe(file);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }

            // Longest paths go first, so "temp\a\b" is tried before "temp\a". A folder that is not
            // empty fails and is left. The "temp" and "outbox" folders themselves are kept.
            foreach (string directory in Directory.GetDirectories(folder, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
            {
                try
                {
                    Directory.Delete(directory);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
