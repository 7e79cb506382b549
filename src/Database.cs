using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;

namespace StaffFolio;

/// <summary>
/// Between calls an instance holds no open connection; only the path, the key and the connection
/// string persist, and every method opens and disposes its own connection.
/// </summary>
public class Database
{
    /// <summary>
    /// Every date column is written and parsed with this exact pattern. Year, month and day are
    /// zero-padded and in that order, so comparing the text in ORDER BY gives date order.
    /// </summary>
    private const string DateFormat = "yyyy-MM-dd";
    /// <summary>
    /// The encrypted copy is built at the database name plus this suffix, and it is moved into
    /// place only after it passes its checks.
    /// </summary>
    private const string EncryptingSuffix = ".encrypting";
    /// <summary>
    /// The plain original is parked under this name between the swap and its wipe.
    /// RecoverInterruptedEncryption uses the presence of this file to tell how far a conversion
    /// got.
    /// </summary>
    private const string OldSuffix = ".before-encryption";
    /// <summary>
    /// The column order here fixes the reader indices in ReadBenefit, from Id at 0 through MinHours
    /// at 13, so adding or moving a column means changing both.
    /// </summary>
    private const string BenefitColumns = "Id, OwnerId, Name, Category, Status, EligibilityDate, EnrollmentDate, Coverage, EmployerCost, EmployeeCost, CostPer, WaitingDays, Note, MinHours";
    /// <summary>
    /// GetContractors reads these columns by position, from Id at 0 through Note at 16, so the two
    /// must stay in step.
    /// </summary>
    private const string ContractorColumns = "Id, Name, Business, Email, Phone, Address1, Address2, City, State, Zip, Services, Department, StartDate, EndDate, Status, Rate, Note";
    /// <summary>
    /// This must equal the user_version stamped by the last step in EnsureSchema. That step is
    /// guarded by this constant but stamps 14 itself.
    /// </summary>
    public const int SchemaVersion = 14;

    /// <summary>
    /// These are the first 16 bytes of every unencrypted SQLite file. EncryptFile treats a copy
    /// that still starts with them as not encrypted.
    /// </summary>
    private static readonly byte[] PlainStart = Encoding.ASCII.GetBytes("SQLite format 3\0");

    private static readonly string[] EmployeeColumns =
    {
        "EmployeeNumber", "FirstName", "MiddleName", "LastName", "PreferredName", "DateOfBirth",
        "Address1", "Address2", "City", "State", "Zip", "Phone", "Email",
        "Emergency1Name", "Emergency1Relationship", "Emergency1Phone",
        "Emergency2Name", "Emergency2Relationship", "Emergency2Phone",
        "Position", "Department", "HireDate", "Status", "EmploymentType", "Classification",
        "HoursPerWeek", "JobCategory",
    };

    /// <summary>
    /// The connection string sets only the data source and leaves pooling at the library default,
    /// which is why ReleaseFiles is called before EncryptFile moves files.
    /// </summary>
    private readonly string _connectionString;

    public string FilePath { get; }
    /// <summary>
    /// Null means the file is opened without a key. Otherwise the same bytes are given to every
    /// connection this instance opens, including the backup target in BackupTo.
    /// </summary>
    public byte[]? Key { get; }

    /// <summary>
    /// Construction touches the file at once. EnsureSchema opens it, so a missing file is created
    /// and an older one is migrated before the constructor returns.
    /// </summary>
    public Database(string filePath, byte[]? key = null)
    {
        FilePath = filePath;
        Key = key;
        _connectionString = new SqliteConnectionStringBuilder { DataSource = filePath }.ToString();
        EnsureSchema();
    }

    private static string KeyText(byte[] key) => "'raw:" + Convert.ToHexString(key) + "'";

    private static void GiveKey(SqliteConnection conn, byte[]? key)
    {
        if (key is null) return;
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA key = " + KeyText(key) + ";";
        cmd.ExecuteNonQuery();
    }

    private SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        GiveKey(conn, Key);
        using var cmd = conn.CreateCommand();
        // Both settings last only for this connection, so they are applied again on every open.
        // foreign_keys makes the ON DELETE CASCADE clauses in the schema take effect.
        // secure_delete makes SQLite overwrite deleted content with zeros instead of leaving it in
        // free pages.
        cmd.CommandText = "PRAGMA foreign_keys = ON; PRAGMA secure_delete = ON;";
        cmd.ExecuteNonQuery();
        // The caller owns the returned connection and must dispose it; every method here does so
        // with using var.
        return conn;
    }

    /// <summary>
    /// Returns true only when the file exists and its first 16 bytes equal PlainStart. A missing
    /// file, a file shorter than the header, or a different header all give false.
    /// </summary>
    public static bool IsPlainFile(string file)
    {
        if (!File.Exists(file)) return false;
        // ReadWrite sharing lets the check run while another handle still has the file open.
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var head = new byte[PlainStart.Length];
        return stream.Read(head, 0, head.Length) == head.Length && head.AsSpan().SequenceEqual(PlainStart);
    }

    /// <summary>
    /// Converts a plain database file into an encrypted one through a checked copy, so the original
    /// stays untouched until the copy is verified. The steps are: copy, rekey the copy, reopen it
    /// with the key and check it, then swap it in and wipe the plain original and any side files.
    /// </summary>
    public static void EncryptFile(string file, byte[] key)
    {
        // Clears pooled connections so that no pooled handle still holds the file during the copy,
        // moves and wipes below.
        ReleaseFiles();
        string temp = file + EncryptingSuffix;
        string old = file + OldSuffix;
        // A temp copy left by an earlier attempt is overwritten.
        File.Copy(file, temp, true);

        int version;
        // Pooling is off for both temp connections, so each handle closes at the end of its using
        // block and the file can be moved afterwards.
        using (var conn = new SqliteConnection(
                   new SqliteConnectionStringBuilder { DataSource = temp, Pooling = false }.ToString()))
        {
            conn.Open();
            using var cmd = Command(conn, "PRAGMA user_version;");
            // The plain copy's schema version is noted here so the encrypted copy can be compared
            // against it below.
            version = Convert.ToInt32(cmd.ExecuteScalar());
            // Issues rekey with the new key on the copy, which was opened without a key. The
            // checks in the next block decide whether the copy came out encrypted.
            Run(conn, "PRAGMA rekey = " + KeyText(key) + ";");
        }

        using (var conn = new SqliteConnection(
                   new SqliteConnectionStringBuilder { DataSource = temp, Pooling = false }.ToString()))
        {
            conn.Open();
            // The copy is reopened with the key, the same way a later Open would read it.
            GiveKey(conn, key);
            using var check = Command(conn, "PRAGMA integrity_check;");
            using var versionCmd = Command(conn, "PRAGMA user_version;");
            // The copy is accepted only if three things hold: integrity_check returns ok,
            // user_version matches the value read before the rekey, and the file no longer starts
            // with the plain header. Any failure throws before the original is touched, and the
            // temp copy stays on disk for RecoverInterruptedEncryption to delete.
            if (check.ExecuteScalar() as string != "ok"
                || Convert.ToInt32(versionCmd.ExecuteScalar()) != version
                || IsPlainFile(temp))
                throw new IOException("The encrypted copy of the records did not pass its check. Nothing was changed.");
        }

        // The original is moved aside before the copy takes its name. At every point, either the
        // database name or the parked file holds the data, and RecoverInterruptedEncryption relies
        // on that. The true flag overwrites a parked file left by an earlier run.
        File.Move(file, old, true);
        File.Move(temp, file);
        // The plain original is overwritten with zeros before it is deleted.
        Wipe(old);
        // Any write-ahead log, shared-memory or rollback journal file beside the database name
        // belonged to the plain database, so each one found is wiped as well.
        foreach (var suffix in new[] { "-wal", "-shm", "-journal" })
            if (File.Exists(file + suffix))
                Wipe(file + suffix);
    }

    /// <summary>
    /// Repairs the side files a conversion may have left behind. If the database name is missing
    /// but the parked original exists, the swap stopped between its two moves, and the original is
    /// restored. If both exist, the swap finished, and the parked plain copy is wiped. With none of
    /// the side files present, nothing happens.
    /// </summary>
    public static void RecoverInterruptedEncryption(string file)
    {
        string temp = file + EncryptingSuffix;
        string old = file + OldSuffix;
        if (!File.Exists(file) && File.Exists(old))
            File.Move(old, file);
        else if (File.Exists(old))
            Wipe(old);
        // Whatever state the swap reached, the temp copy is not needed any more: either it was
        // already moved into place, or the restored original replaces it.
        if (File.Exists(temp))
            File.Delete(temp);
    }

    /// <summary>
    /// Overwrites the whole length of a file with zeros, forces the write to disk, then deletes the
    /// file. I/O and access errors during the overwrite are swallowed, so the delete is still
    /// attempted; the delete itself can still throw.
    /// </summary>
    public static void Wipe(string file)
    {
        try
        {
            // The length is taken before opening. For a missing file this throws
            // FileNotFoundException, an IOException that is caught, and File.Delete on a missing
            // path then does nothing.
            long length = new FileInfo(file).Length;
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Write, FileShare.None);
            var zeros = new byte[81920];
            // Writes in 80 KiB blocks with a shorter last block, so the file does not grow. For a
            // 200,000-byte file the writes are 81,920, 81,920 and 36,160 bytes.
            for (long done = 0; done < length; done += zeros.Length)
                stream.Write(zeros, 0, (int)Math.Min(zeros.Length, length - done));
            // Flush(true) asks the OS to push the zeros through to the disk, not only to its
            // cache, before the delete.
            stream.Flush(true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
        File.Delete(file);
    }

    /// <summary>
    /// VACUUM rebuilds the file, so free pages that held deleted rows are dropped instead of
    /// remaining in the file.
    /// </summary>
    public void Scrub()
    {
        using var conn = Open();
        Execute(conn, "VACUUM;");
    }

    /// <summary>
    /// Builds a command with named parameters, and the caller must dispose it. Every statement in
    /// the text sees the same parameter set.
    /// </summary>
    private static SqliteCommand Command(SqliteConnection conn, string sql, params (string Name, object? Value)[] args)
    {
        var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        // A C# null is bound as DBNull.Value, so nullable properties become SQL NULL.
        foreach (var (name, value) in args)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return cmd;
    }

    /// <summary>
    /// Migrates the file step by step. The stored user_version is read once, and each block whose
    /// number is above it runs. A new file at version 0 runs all fourteen steps; a file at version
    /// 9 runs steps 10 to 14. Each step's last statement stamps its own number, so a file that
    /// stopped after a step resumes from the next step on a later open.
    /// </summary>
    private void EnsureSchema()
    {
        using var conn = Open();
        using var cmd = Command(conn, "PRAGMA user_version;");
        int version = Convert.ToInt32(cmd.ExecuteScalar());
        // Step 1 creates Company, where CHECK Id = 1 allows only row 1, the employees table, and
        // pay rates, which cascade away with their employee when foreign keys are on.
        if (version < 1)
            Run(conn, """
                CREATE TABLE Company (
                    Id INTEGER PRIMARY KEY CHECK (Id = 1),
                    Name TEXT NOT NULL, Address1 TEXT, Address2 TEXT,
                    City TEXT, State TEXT, Zip TEXT, Phone TEXT
                );
                CREATE TABLE Employee (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    EmployeeNumber TEXT, FirstName TEXT NOT NULL, MiddleName TEXT, LastName TEXT NOT NULL,
                    PreferredName TEXT, DateOfBirth TEXT,
                    Address1 TEXT, Address2 TEXT, City TEXT, State TEXT, Zip TEXT, Phone TEXT, Email TEXT,
                    Emergency1Name TEXT, Emergency1Relationship TEXT, Emergency1Phone TEXT,
                    Emergency2Name TEXT, Emergency2Relationship TEXT, Emergency2Phone TEXT,
                    Position TEXT, Department TEXT, HireDate TEXT,
                    Status TEXT, EmploymentType TEXT, Classification TEXT
                );
                CREATE INDEX IX_Employee_Name ON Employee (LastName, FirstName);
                CREATE TABLE PayRate (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    EmployeeId INTEGER NOT NULL REFERENCES Employee (Id) ON DELETE CASCADE,
                    EffectiveDate TEXT NOT NULL, Amount TEXT NOT NULL, PayType TEXT, Note TEXT
                );
                CREATE INDEX IX_PayRate_Employee ON PayRate (EmployeeId);
                PRAGMA user_version = 1;
                """);
        // Step 2 creates checklist items and documents, which both cascade with their employee. A
        // document row holds only a stored path and descriptive text.
        if (version < 2)
            Run(conn, """
                CREATE TABLE ChecklistItem (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    EmployeeId INTEGER NOT NULL REFERENCES Employee (Id) ON DELETE CASCADE,
                    Name TEXT NOT NULL, IsStandard INTEGER NOT NULL DEFAULT 0,
                    DateCompleted TEXT, Note TEXT
                );
                CREATE INDEX IX_ChecklistItem_Employee ON ChecklistItem (EmployeeId);
                CREATE TABLE Document (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    EmployeeId INTEGER NOT NULL REFERENCES Employee (Id) ON DELETE CASCADE,
                    Section TEXT NOT NULL, Category TEXT, Title TEXT NOT NULL,
                    StoredPath TEXT NOT NULL, OriginalName TEXT, DateAdded TEXT NOT NULL, Note TEXT
                );
                CREATE INDEX IX_Document_Employee ON Document (EmployeeId, Section);
                PRAGMA user_version = 2;
                """);
        // Step 3 adds HR contact columns to Company. Existing rows get NULL there, which Str reads
        // back as an empty string.
        if (version < 3)
            Run(conn, """
                ALTER TABLE Company ADD COLUMN HrContact TEXT;
                ALTER TABLE Company ADD COLUMN HrEmail TEXT;
                PRAGMA user_version = 3;
                """);
        // Step 4 keys Agreement by OwnerId alone, with no link to Employee, so owner 0 can hold
        // the standard terms. COLLATE NOCASE makes department names unique regardless of letter
        // case.
        if (version < 4)
            Run(conn, """
                ALTER TABLE Company ADD COLUMN TemplateFile TEXT;
                CREATE TABLE Agreement (
                    OwnerId INTEGER PRIMARY KEY,
                    Pay TEXT, Hours TEXT, Classification TEXT, Probation TEXT, Notice TEXT,
                    NonCompete TEXT, Bonus TEXT, Other TEXT,
                    DocumentId INTEGER, CreatedDate TEXT, SentDate TEXT, SentHash TEXT,
                    ManagerName TEXT, ManagerDate TEXT, HrName TEXT, HrDate TEXT
                );
                CREATE TABLE Department (
                    Name TEXT PRIMARY KEY COLLATE NOCASE, ManagerName TEXT, ManagerEmail TEXT
                );
                CREATE TABLE TemplateField (FieldName TEXT PRIMARY KEY, Tag TEXT);
                PRAGMA user_version = 4;
                """);
        // Step 5 keys benefits by OwnerId with no foreign key, so standard benefits live under
        // owner 0 and an employee's rows stay when the employee is deleted. BenefitStarted marks
        // the employees who already received the standard set.
        if (version < 5)
            Run(conn, """
                CREATE TABLE Benefit (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT, OwnerId INTEGER NOT NULL,
                    Name TEXT NOT NULL, Category TEXT, Status TEXT, EligibilityDate TEXT, EnrollmentDate TEXT,
                    Coverage TEXT, EmployerCost TEXT, EmployeeCost TEXT, CostPer TEXT, WaitingDays INTEGER, Note TEXT
                );
                CREATE INDEX IX_Benefit_Owner ON Benefit (OwnerId);
                CREATE TABLE BenefitStarted (EmployeeId INTEGER PRIMARY KEY);
                PRAGMA user_version = 5;
                """);
        // Step 6 creates settings as name/value pairs, leave plans with one row per owner and
        // leave type, and leave entries. None of these tables references Employee.
        if (version < 6)
            Run(conn, """
                CREATE TABLE Setting (Name TEXT PRIMARY KEY, Value TEXT);
                CREATE TABLE LeavePlan (
                    OwnerId INTEGER NOT NULL, LeaveType TEXT NOT NULL, YearlyAmount TEXT, Method TEXT,
                    PRIMARY KEY (OwnerId, LeaveType)
                );
                CREATE TABLE LeaveEntry (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT, EmployeeId INTEGER NOT NULL,
                    LeaveType TEXT NOT NULL, Kind TEXT NOT NULL, StartDate TEXT NOT NULL, EndDate TEXT,
                    Amount TEXT NOT NULL, CountsAsFmla INTEGER NOT NULL DEFAULT 0, Note TEXT
                );
                CREATE INDEX IX_LeaveEntry_Employee ON LeaveEntry (EmployeeId);
                PRAGMA user_version = 6;
                """);
        // Step 7 creates HR records and one separation row per employee, again without foreign
        // keys, which is why DeleteRecordsOf removes them explicitly.
        if (version < 7)
            Run(conn, """
                CREATE TABLE HrRecord (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT, EmployeeId INTEGER NOT NULL, Kind TEXT NOT NULL,
                    Date TEXT, Date2 TEXT, Title TEXT, Category TEXT, Person TEXT, Reference TEXT, Detail TEXT
                );
                CREATE INDEX IX_HrRecord_Employee ON HrRecord (EmployeeId);
                CREATE TABLE Separation (
                    EmployeeId INTEGER PRIMARY KEY, SeparationDate TEXT NOT NULL, Type TEXT, Reason TEXT,
                    NoticeDate TEXT, LastDayWorked TEXT, Rehire TEXT, FinalPayDate TEXT, ExitInterviewDate TEXT, Note TEXT
                );
                PRAGMA user_version = 7;
                """);
        // Step 8 creates the new-hire package files and one PackageSent row per employee.
        if (version < 8)
            Run(conn, """
                CREATE TABLE PackageFile (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT, Kind TEXT NOT NULL, Position TEXT, FileName TEXT NOT NULL
                );
                CREATE TABLE PackageSent (EmployeeId INTEGER PRIMARY KEY, SentDate TEXT NOT NULL, Files TEXT);
                PRAGMA user_version = 8;
                """);
        // Step 9 creates contractors with their checklist items and documents. The child tables
        // carry ContractorId without a foreign key, so DeleteContractor clears them itself.
        if (version < 9)
            Run(conn, """
                CREATE TABLE Contractor (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, Business TEXT, Email TEXT, Phone TEXT,
                    Address1 TEXT, Address2 TEXT, City TEXT, State TEXT, Zip TEXT,
                    Services TEXT, Department TEXT, StartDate TEXT, EndDate TEXT, Status TEXT, Rate TEXT, Note TEXT
                );
                CREATE TABLE ContractorItem (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT, ContractorId INTEGER NOT NULL,
                    Name TEXT NOT NULL, IsStandard INTEGER NOT NULL DEFAULT 0, DateCompleted TEXT
                );
                CREATE INDEX IX_ContractorItem_Contractor ON ContractorItem (ContractorId);
                CREATE TABLE ContractorDocument (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT, ContractorId INTEGER NOT NULL,
                    Category TEXT, StoredName TEXT NOT NULL, DateAdded TEXT NOT NULL
                );
                CREATE INDEX IX_ContractorDocument_Contractor ON ContractorDocument (ContractorId);
                PRAGMA user_version = 9;
                """);
        // Step 10 adds weekly hours to employees and a minimum-hours column to benefits, both
        // stored as text and parsed with Money. It also creates the hours history table, which
        // cascades with its employee.
        if (version < 10)
            Run(conn, """
                ALTER TABLE Employee ADD COLUMN HoursPerWeek TEXT;
                ALTER TABLE Benefit ADD COLUMN MinHours TEXT;
                CREATE TABLE HoursHistory (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    EmployeeId INTEGER NOT NULL REFERENCES Employee (Id) ON DELETE CASCADE,
                    EffectiveDate TEXT NOT NULL, EmploymentType TEXT, Hours TEXT, Note TEXT
                );
                CREATE INDEX IX_HoursHistory_Employee ON HoursHistory (EmployeeId);
                PRAGMA user_version = 10;
                """);
        // Step 11 creates custom field definitions and one value per employee and field. A value
        // row is removed along with either its employee or its field.
        if (version < 11)
            Run(conn, """
                CREATE TABLE CustomField (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Name TEXT NOT NULL, Type TEXT NOT NULL, Choices TEXT, SortOrder INTEGER NOT NULL DEFAULT 0
                );
                CREATE TABLE CustomValue (
                    EmployeeId INTEGER NOT NULL REFERENCES Employee (Id) ON DELETE CASCADE,
                    FieldId INTEGER NOT NULL REFERENCES CustomField (Id) ON DELETE CASCADE,
                    Value TEXT NOT NULL,
                    PRIMARY KEY (EmployeeId, FieldId)
                );
                PRAGMA user_version = 11;
                """);
        // Step 12 creates attendance entries, which cascade with their employee.
        if (version < 12)
            Run(conn, """
                CREATE TABLE Attendance (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    EmployeeId INTEGER NOT NULL REFERENCES Employee (Id) ON DELETE CASCADE,
                    Date TEXT NOT NULL, Kind TEXT NOT NULL, Note TEXT
                );
                CREATE INDEX IX_Attendance_Employee ON Attendance (EmployeeId);
                PRAGMA user_version = 12;
                """);
        // Step 13 adds JobCategory to employees and creates injuries. Injury.EmployeeId may be
        // NULL and has no foreign key, so a case can name a person who is not in the Employee
        // table.
        if (version < 13)
            Run(conn, """
                ALTER TABLE Employee ADD COLUMN JobCategory TEXT;
                CREATE TABLE Injury (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    EmployeeId INTEGER, CaseNumber TEXT, PersonName TEXT, JobTitle TEXT, InjuryDate TEXT NOT NULL,
                    Location TEXT, Description TEXT, BodyPart TEXT, Outcome TEXT, DaysAway INTEGER, DaysRestricted INTEGER, Note TEXT
                );
                PRAGMA user_version = 13;
                """);
        // Step 14 creates openings and applicants. Applicant.EmployeeId is a plain nullable column
        // with no foreign key. This block is guarded by SchemaVersion but stamps 14 literally.
        if (version < SchemaVersion)
            Run(conn, """
                CREATE TABLE Opening (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Title TEXT NOT NULL, Department TEXT, Status TEXT NOT NULL, DateOpened TEXT, DateClosed TEXT, Note TEXT
                );
                CREATE TABLE Applicant (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    OpeningId INTEGER NOT NULL REFERENCES Opening (Id) ON DELETE CASCADE,
                    FirstName TEXT, LastName TEXT, Email TEXT, Phone TEXT, Address1 TEXT, Address2 TEXT, City TEXT, State TEXT, Zip TEXT,
                    Source TEXT, DateApplied TEXT, Stage TEXT, Note TEXT, EmployeeId INTEGER
                );
                CREATE INDEX IX_Applicant_Opening ON Applicant (OpeningId);
                PRAGMA user_version = 14;
                """);
    }

    // ---- openings and applicants ----

    public List<Opening> GetOpenings()
    {
        // Newest openings come first. Rows with a NULL DateOpened sort last, because SQLite orders
        // NULL lowest and this sort is descending. Unparseable dates come back as null.
        var list = new List<Opening>();
        using var conn = Open();
        using var cmd = Command(conn, "SELECT Id, Title, Department, Status, DateOpened, DateClosed, Note FROM Opening ORDER BY DateOpened DESC, Id DESC;");
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new Opening
            {
                Id = r.GetInt64(0), Title = Str(r, 1), Department = Str(r, 2), Status = Str(r, 3),
                DateOpened = Date(r, 4), DateClosed = Date(r, 5), Note = Str(r, 6),
            });
        return list;
    }

    public void SaveOpening(Opening o)
    {
        var args = new (string, object?)[]
        {
            ("@title", o.Title), ("@dept", o.Department), ("@status", o.Status),
            ("@opened", DateValue(o.DateOpened)), ("@closed", DateValue(o.DateClosed)),
            ("@note", o.Note), ("@id", o.Id),
        };
        using var conn = Open();
        if (o.Id == 0)
        {
            // last_insert_rowid is per connection, and this connection was opened only for this
            // call, so it returns this insert's id.
            using var cmd = Command(conn, "INSERT INTO Opening (Title, Department, Status, DateOpened, DateClosed, Note) VALUES (@title, @dept, @status, @opened, @closed, @note); SELECT last_insert_rowid();", args);
            o.Id = Convert.ToInt64(cmd.ExecuteScalar());
            return;
        }
        Execute(conn, "UPDATE Opening SET Title = @title, Department = @dept, Status = @status, DateOpened = @opened, DateClosed = @closed, Note = @note WHERE Id = @id;", args);
    }

    public void DeleteOpening(long id)
    {
        using var conn = Open();
        Execute(conn, "DELETE FROM Applicant WHERE OpeningId = @id; DELETE FROM Opening WHERE Id = @id;", ("@id", id));
    }

    public List<Applicant> GetApplicants()
    {
        // Sorted by last name, then first name, ignoring case, with Id breaking ties so equal
        // names keep a stable order. EmployeeId is null for applicants not linked to an employee.
        var list = new List<Applicant>();
        using var conn = Open();
        using var cmd = Command(conn, "SELECT Id, OpeningId, FirstName, LastName, Email, Phone, Address1, Address2, City, State, Zip, Source, DateApplied, Stage, Note, EmployeeId FROM Applicant ORDER BY LastName COLLATE NOCASE, FirstName COLLATE NOCASE, Id;");
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new Applicant
            {
                Id = r.GetInt64(0), OpeningId = r.GetInt64(1), FirstName = Str(r, 2), LastName = Str(r, 3),
                Email = Str(r, 4), Phone = Str(r, 5), Address1 = Str(r, 6), Address2 = Str(r, 7),
                City = Str(r, 8), State = Str(r, 9), Zip = Str(r, 10), Source = Str(r, 11),
                DateApplied = Date(r, 12), Stage = Str(r, 13), Note = Str(r, 14),
                EmployeeId = r.IsDBNull(15) ? null : r.GetInt64(15),
            });
        return list;
    }

    /// <summary>
    /// Follows the same insert-or-update rule on Id as SaveOpening. The update leaves OpeningId
    /// unchanged, so an applicant stays under the opening it was created for.
    /// </summary>
    public void SaveApplicant(Applicant a)
    {
        var args = new (string, object?)[]
        {
            ("@opening", a.OpeningId), ("@first", a.FirstName), ("@last", a.LastName), ("@email", a.Email),
            ("@phone", a.Phone), ("@a1", a.Address1), ("@a2", a.Address2), ("@city", a.City),
            ("@state", a.State), ("@zip", a.Zip), ("@source", a.Source), ("@applied", DateValue(a.DateApplied)),
            ("@stage", a.Stage), ("@note", a.Note), ("@emp", a.EmployeeId), ("@id", a.Id),
        };
        using var conn = Open();
        if (a.Id == 0)
        {
            using var cmd = Command(conn, "INSERT INTO Applicant (OpeningId, FirstName, LastName, Email, Phone, Address1, Address2, City, State, Zip, Source, DateApplied, Stage, Note, EmployeeId) VALUES (@opening, @first, @last, @email, @phone, @a1, @a2, @city, @state, @zip, @source, @applied, @stage, @note, @emp); SELECT last_insert_rowid();", args);
            a.Id = Convert.ToInt64(cmd.ExecuteScalar());
            return;
        }
        Execute(conn, "UPDATE Applicant SET FirstName = @first, LastName = @last, Email = @email, Phone = @phone, Address1 = @a1, Address2 = @a2, City = @city, State = @state, Zip = @zip, Source = @source, DateApplied = @applied, Stage = @stage, Note = @note, EmployeeId = @emp WHERE Id = @id;", args);
    }

    public void DeleteApplicant(long id)
    {
        using var conn = Open();
        Execute(conn, "DELETE FROM Applicant WHERE Id = @id;", ("@id", id));
    }

    // ---- injuries ----

    public List<Injury> GetInjuries()
    {
        // Oldest first by the text dates. A missing or unparseable InjuryDate reads as today's
        // date, so saving that object back writes today into the row. Day counts stay null when
        // blank.
        var list = new List<Injury>();
        using var conn = Open();
        using var cmd = Command(conn, "SELECT Id, EmployeeId, CaseNumber, PersonName, JobTitle, InjuryDate, Location, Description, BodyPart, Outcome, DaysAway, DaysRestricted, Note FROM Injury ORDER BY InjuryDate, Id;");
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new Injury
            {
                Id = r.GetInt64(0),
                EmployeeId = r.IsDBNull(1) ? null : r.GetInt64(1),
                CaseNumber = Str(r, 2),
                PersonName = Str(r, 3),
                JobTitle = Str(r, 4),
                InjuryDate = Date(r, 5) ?? DateTime.Today,
                Location = Str(r, 6),
                Description = Str(r, 7),
                BodyPart = Str(r, 8),
                Outcome = Str(r, 9),
                DaysAway = r.IsDBNull(10) ? null : r.GetInt32(10),
                DaysRestricted = r.IsDBNull(11) ? null : r.GetInt32(11),
                Note = Str(r, 12),
            });
        return list;
    }

    /// <summary>
    /// Unlike most update methods here, this update also rewrites EmployeeId, so an injury can be
    /// linked to an employee, or unlinked, after it is created.
    /// </summary>
    public void SaveInjury(Injury x)
    {
        var args = new (string, object?)[]
        {
            ("@emp", x.EmployeeId), ("@case", x.CaseNumber), ("@person", x.PersonName), ("@job", x.JobTitle),
            ("@date", DateValue(x.InjuryDate)), ("@loc", x.Location), ("@desc", x.Description),
            ("@body", x.BodyPart), ("@out", x.Outcome), ("@away", x.DaysAway),
            ("@restricted", x.DaysRestricted), ("@note", x.Note), ("@id", x.Id),
        };
        using var conn = Open();
        if (x.Id == 0)
        {
            using var cmd = Command(conn, "INSERT INTO Injury (EmployeeId, CaseNumber, PersonName, JobTitle, InjuryDate, Location, Description, BodyPart, Outcome, DaysAway, DaysRestricted, Note) VALUES (@emp, @case, @person, @job, @date, @loc, @desc, @body, @out, @away, @restricted, @note); SELECT last_insert_rowid();", args);
            x.Id = Convert.ToInt64(cmd.ExecuteScalar());
            return;
        }
        Execute(conn, "UPDATE Injury SET EmployeeId = @emp, CaseNumber = @case, PersonName = @person, JobTitle = @job, InjuryDate = @date, Location = @loc, Description = @desc, BodyPart = @body, Outcome = @out, DaysAway = @away, DaysRestricted = @restricted, Note = @note WHERE Id = @id;", args);
    }

    public void DeleteInjury(long id)
    {
        using var conn = Open();
        Execute(conn, "DELETE FROM Injury WHERE Id = @id;", ("@id", id));
    }

    // ---- attendance ----

    private static List<AttendanceEntry> ReadAttendance(SqliteCommand cmd)
    {
        // Shared by the per-employee and whole-table queries, which select the same five columns
        // in the same order; a column change must be made in both. A bad date reads as today.
        var list = new List<AttendanceEntry>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new AttendanceEntry
            {
                Id = r.GetInt64(0),
                EmployeeId = r.GetInt64(1),
                Date = Date(r, 2) ?? DateTime.Today,
                Kind = Str(r, 3),
                Note = Str(r, 4),
            });
        return list;
    }

    public List<AttendanceEntry> GetAttendance(long employeeId)
    {
        using var conn = Open();
        // Newest first, with Id descending as the tie-break, so entries on the same day show the
        // most recently added first.
        using var cmd = Command(conn, "SELECT Id, EmployeeId, Date, Kind, Note FROM Attendance WHERE EmployeeId = @emp ORDER BY Date DESC, Id DESC;", ("@emp", employeeId));
        return ReadAttendance(cmd);
    }

    public List<AttendanceEntry> GetAllAttendance()
    {
        using var conn = Open();
        // There is no ORDER BY, so rows come back in whatever order SQLite returns them.
        using var cmd = Command(conn, "SELECT Id, EmployeeId, Date, Kind, Note FROM Attendance;");
        return ReadAttendance(cmd);
    }

    /// <summary>
    /// The update leaves EmployeeId unchanged, so an entry stays with the employee it was created
    /// for.
    /// </summary>
    public void SaveAttendance(AttendanceEntry x)
    {
        using var conn = Open();
        if (x.Id == 0)
        {
            using var cmd = Command(conn, "INSERT INTO Attendance (EmployeeId, Date, Kind, Note) VALUES (@emp, @date, @kind, @note); SELECT last_insert_rowid();",
                ("@emp", x.EmployeeId), ("@date", DateValue(x.Date)), ("@kind", x.Kind), ("@note", x.Note));
            x.Id = Convert.ToInt64(cmd.ExecuteScalar());
            return;
        }
        Execute(conn, "UPDATE Attendance SET Date = @date, Kind = @kind, Note = @note WHERE Id = @id;",
            ("@date", DateValue(x.Date)), ("@kind", x.Kind), ("@note", x.Note), ("@id", x.Id));
    }

    public void DeleteAttendance(long id)
    {
        using var conn = Open();
        Execute(conn, "DELETE FROM Attendance WHERE Id = @id;", ("@id", id));
    }

    // ---- custom fields ----

    public List<CustomField> GetCustomFields()
    {
        var list = new List<CustomField>();
        using var conn = Open();
        // Ordered by SortOrder, with Id breaking ties between fields that share a position.
        using var cmd = Command(conn, "SELECT Id, Name, Type, Choices, SortOrder FROM CustomField ORDER BY SortOrder, Id;");
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new CustomField
            {
                Id = r.GetInt64(0), Name = Str(r, 1), Type = Str(r, 2), Choices = Str(r, 3), SortOrder = r.GetInt32(4),
            });
        return list;
    }

    public void SaveCustomField(CustomField f)
    {
        using var conn = Open();
        if (f.Id == 0)
        {
            // A new field goes to the end: its SortOrder is one more than the current maximum. In
            // an empty table COALESCE turns the NULL maximum into 0, so the first field gets 1.
            // With fields at 1, 2 and 5, the new one gets 6.
            using var cmd = Command(conn, "INSERT INTO CustomField (Name, Type, Choices, SortOrder) VALUES (@name, @type, @choices, (SELECT COALESCE(MAX(SortOrder), 0) + 1 FROM CustomField)); SELECT last_insert_rowid();",
                ("@name", f.Name), ("@type", f.Type), ("@choices", f.Choices));
            f.Id = Convert.ToInt64(cmd.ExecuteScalar());
            return;
        }
        // Updates never change SortOrder; SetCustomFieldOrder does that.
        Execute(conn, "UPDATE CustomField SET Name = @name, Type = @type, Choices = @choices WHERE Id = @id;",
            ("@name", f.Name), ("@type", f.Type), ("@choices", f.Choices), ("@id", f.Id));
    }

    public void DeleteCustomField(long id)
    {
        using var conn = Open();
        // Values are removed before the field in the same command, so no CustomValue rows point at
        // the deleted id.
        Execute(conn, "DELETE FROM CustomValue WHERE FieldId = @id; DELETE FROM CustomField WHERE Id = @id;", ("@id", id));
    }

    /// <summary>
    /// Renumbers from 1 in the order given, all in one transaction: ids 7, 3 and 9 get positions 1,
    /// 2 and 3. Fields not listed keep their old SortOrder and can then share a number with a
    /// listed one. An id that matches no row changes nothing.
    /// </summary>
    public void SetCustomFieldOrder(IEnumerable<long> ids)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        int order = 1;
        foreach (var id in ids)
        {
            using var cmd = Command(conn, "UPDATE CustomField SET SortOrder = @order WHERE Id = @id;", ("@order", order++), ("@id", id));
            // Each command is enlisted in the transaction explicitly.
            cmd.Transaction = tx;
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Counts the stored values for a field. Blank values are never stored, because
    /// WriteCustomValues deletes the row rather than keep an empty string.
    /// </summary>
    public int CountCustomValues(long fieldId)
    {
        using var conn = Open();
        using var cmd = Command(conn, "SELECT COUNT(*) FROM CustomValue WHERE FieldId = @id;", ("@id", fieldId));
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Keyed by field id. A field with no stored value for this employee is absent from the
    /// dictionary, not present as an empty string.
    /// </summary>
    public Dictionary<long, string> GetCustomValues(long employeeId)
    {
        var values = new Dictionary<long, string>();
        using var conn = Open();
        using var cmd = Command(conn, "SELECT FieldId, Value FROM CustomValue WHERE EmployeeId = @emp;", ("@emp", employeeId));
        using var r = cmd.ExecuteReader();
        while (r.Read())
            values[r.GetInt64(0)] = Str(r, 1);
        return values;
    }

    /// <summary>
    /// The outer key is the employee id and the inner key is the field id. Employees with no values
    /// have no entry.
    /// </summary>
    public Dictionary<long, Dictionary<long, string>> GetAllCustomValues()
    {
        var all = new Dictionary<long, Dictionary<long, string>>();
        using var conn = Open();
        using var cmd = Command(conn, "SELECT EmployeeId, FieldId, Value FROM CustomValue;");
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            if (!all.TryGetValue(r.GetInt64(0), out var values))
                all[r.GetInt64(0)] = values = new Dictionary<long, string>();
            values[r.GetInt64(1)] = Str(r, 2);
        }
        return all;
    }

    /// <summary>
    /// Applies the whole dictionary in one transaction. Fields that are not in the dictionary are
    /// left as they are.
    /// </summary>
    public void SaveCustomValues(long employeeId, IReadOnlyDictionary<long, string> values)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        WriteCustomValues(conn, tx, employeeId, values);
        tx.Commit();
    }

    /// <summary>
    /// The caller supplies the open transaction, so SaveCustomValues and AddEmployees both fold
    /// these writes into their own. An empty string deletes the field's value for the employee. Any
    /// other string is inserted, or, if a row already exists for that employee and field,
    /// overwrites its Value through the primary-key conflict clause.
    /// </summary>
    private static void WriteCustomValues(SqliteConnection conn, SqliteTransaction tx, long employeeId, IReadOnlyDictionary<long, string> values)
    {
        foreach (var (fieldId, value) in values)
        {
            using var cmd = value.Length == 0
                ? Command(conn, "DELETE FROM CustomValue WHERE EmployeeId = @emp AND FieldId = @field;",
                    ("@emp", employeeId), ("@field", fieldId))
                : Command(conn, "INSERT INTO CustomValue (EmployeeId, FieldId, Value) VALUES (@emp, @field, @value) ON CONFLICT (EmployeeId, FieldId) DO UPDATE SET Value = @value;",
                    ("@emp", employeeId), ("@field", fieldId), ("@value", value));
            cmd.Transaction = tx;
            cmd.ExecuteNonQuery();
        }
    }

    // ---- helpers ----

    private static void Run(SqliteConnection conn, string sql)
    {
        // Used for statements without parameters, mainly the schema scripts. Statements separated
        // by semicolons run in order.
        using var cmd = Command(conn, sql);
        cmd.ExecuteNonQuery();
    }

    private static void Execute(SqliteConnection conn, string sql, params (string Name, object? Value)[] args)
    {
        // Runs the statement with parameters. Every statement in the text sees the same parameter
        // set, which is how one @id serves several DELETE statements.
        using var cmd = Command(conn, sql, args);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// NULL becomes an empty string, so string properties are never null after a read.
    /// </summary>
    private static string Str(SqliteDataReader r, int i) => r.IsDBNull(i) ? "" : r.GetString(i);

    private static DateTime? Date(SqliteDataReader r, int i)
    {
        // Accepts only text in exactly the yyyy-MM-dd pattern. NULL, or any other text, including
        // a date with a time part, yields null.
        if (r.IsDBNull(i) || !DateTime.TryParseExact(r.GetString(i), DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return null;
        return d;
    }

    /// <summary>
    /// Null stays null and becomes SQL NULL through Command. Any time of day is dropped by the
    /// format.
    /// </summary>
    private static object? DateValue(DateTime? d) => d?.ToString(DateFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// Parses invariant-culture text with NumberStyles.Number, which allows a sign, a decimal point
    /// and thousands separators, so 1,234.50 reads as 1234.50. Empty, NULL or unparseable text
    /// yields null.
    /// </summary>
    private static decimal? Money(SqliteDataReader r, int i)
        => decimal.TryParse(Str(r, i), NumberStyles.Number, CultureInfo.InvariantCulture, out var m) ? m : null;

    // ---- company ----

    public Company GetCompany()
    {
        using var conn = Open();
        // Reads the only possible row, Id 1. Before SaveCompany has run there is no row, and an
        // empty Company is returned.
        using var cmd = Command(conn, "SELECT Name, Address1, Address2, City, State, Zip, Phone, HrContact, HrEmail, TemplateFile FROM Company WHERE Id = 1;");
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return new Company();
        return new Company
        {
            Name = Str(r, 0), Address1 = Str(r, 1), Address2 = Str(r, 2), City = Str(r, 3), State = Str(r, 4),
            Zip = Str(r, 5), Phone = Str(r, 6), HrContact = Str(r, 7), HrEmail = Str(r, 8), TemplateFile = Str(r, 9),
        };
    }

    public void SaveCompany(Company c)
    {
        using var conn = Open();
        // Upserts row 1, so the first save inserts and later saves update. TemplateFile is left
        // out of both branches, so saving company details never clears it.
        using var cmd = Command(conn, """
            INSERT INTO Company (Id, Name, Address1, Address2, City, State, Zip, Phone, HrContact, HrEmail)
            VALUES (1, @name, @a1, @a2, @city, @state, @zip, @phone, @hrc, @hre)
            ON CONFLICT (Id) DO UPDATE SET Name = @name, Address1 = @a1, Address2 = @a2,
                City = @city, State = @state, Zip = @zip, Phone = @phone, HrContact = @hrc, HrEmail = @hre;
            """,
            ("@name", c.Name), ("@a1", c.Address1), ("@a2", c.Address2), ("@city", c.City), ("@state", c.State),
            ("@zip", c.Zip), ("@phone", c.Phone), ("@hrc", c.HrContact), ("@hre", c.HrEmail));
        cmd.ExecuteNonQuery();
    }

    // ---- employees ----

    private static object?[] EmployeeValues(Employee e) => new object?[]
    {
        e.EmployeeNumber, e.FirstName, e.MiddleName, e.LastName, e.PreferredName, DateValue(e.DateOfBirth),
        e.Address1, e.Address2, e.City, e.State, e.Zip, e.Phone, e.Email,
        e.Emergency1Name, e.Emergency1Relationship, e.Emergency1Phone,
        e.Emergency2Name, e.Emergency2Relationship, e.Emergency2Phone,
        e.Position, e.Department, DateValue(e.HireDate), e.Status, e.EmploymentType, e.Classification,
        e.HoursPerWeek?.ToString(CultureInfo.InvariantCulture), e.JobCategory,
    };

    public List<Employee> GetEmployees()
    {
        var list = new List<Employee>();
        using var conn = Open();
        // Ordered by last name, then first name, ignoring case.
        using var cmd = Command(conn, "SELECT Id, " + string.Join(", ", EmployeeColumns) + " FROM Employee ORDER BY LastName COLLATE NOCASE, FirstName COLLATE NOCASE;");
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // The index i advances once per property, starting with Id at 0, so the property order
            // below must follow EmployeeColumns. HoursPerWeek is parsed with Money, so non-numeric
            // text reads as null.
            int i = 0;
            list.Add(new Employee
            {
                Id = r.GetInt64(i++),
                EmployeeNumber = Str(r, i++),
                FirstName = Str(r, i++),
                MiddleName = Str(r, i++),
                LastName = Str(r, i++),
                PreferredName = Str(r, i++),
                DateOfBirth = Date(r, i++),
                Address1 = Str(r, i++),
                Address2 = Str(r, i++),
                City = Str(r, i++),
                State = Str(r, i++),
                Zip = Str(r, i++),
                Phone = Str(r, i++),
                Email = Str(r, i++),
                Emergency1Name = Str(r, i++),
                Emergency1Relationship = Str(r, i++),
                Emergency1Phone = Str(r, i++),
                Emergency2Name = Str(r, i++),
                Emergency2Relationship = Str(r, i++),
                Emergency2Phone = Str(r, i++),
                Position = Str(r, i++),
                Department = Str(r, i++),
                HireDate = Date(r, i++),
                Status = Str(r, i++),
                EmploymentType = Str(r, i++),
                Classification = Str(r, i++),
                HoursPerWeek = Money(r, i++),
                JobCategory = Str(r, i++),
            });
        }
        return list;
    }

    public void SaveEmployee(Employee e)
    {
        object?[] values = EmployeeValues(e);
        var args = EmployeeColumns.Select((col, i) => ($"@p{i}", values[i])).ToList();
        using var conn = Open();
        if (e.Id == 0)
        {
            string sql = $"INSERT INTO Employee ({string.Join(", ", EmployeeColumns)}) "
                + $"VALUES ({string.Join(", ", args.Select(a => a.Item1))}); SELECT last_insert_rowid();";
            using var insert = Command(conn, sql, args.ToArray());
            e.Id = Convert.ToInt64(insert.ExecuteScalar());
            return;
        }
        // Builds the SET clause, such as EmployeeNumber = @p0, FirstName = @p1 and so on, from the
        // same list, so the clause stays in line with the bound values.
        string sets = string.Join(", ", EmployeeColumns.Select((col, i) => $"{col} = @p{i}"));
        // @id is appended after the 27 column parameters; only the update uses it.
        args.Add(("@id", e.Id));
        using var update = Command(conn, "UPDATE Employee SET " + sets + " WHERE Id = @id;", args.ToArray());
        update.ExecuteNonQuery();
    }

    /// <summary>
    /// Imports many employees in one transaction, each with an optional opening pay rate. Each
    /// Employee's Id, and each rate's EmployeeId, is set as its row is written.
    /// </summary>
    public void AddEmployees(IReadOnlyList<(Employee Employee, PayRate? Rate)> rows)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        foreach (var (e, rate) in rows)
        {
            object?[] values = EmployeeValues(e);
            var args = EmployeeColumns.Select((col, i) => ($"@p{i}", values[i])).ToArray();
            using (var insert = Command(conn,
                       $"INSERT INTO Employee ({string.Join(", ", EmployeeColumns)}) "
                       + $"VALUES ({string.Join(", ", args.Select(a => a.Item1))}); SELECT last_insert_rowid();", args))
            {
                insert.Transaction = tx;
                e.Id = Convert.ToInt64(insert.ExecuteScalar());
            }

            // An opening hours line is written only when the row has an employment type or weekly
            // hours. It is dated from the hire date, or from today when there is none.
            if (e.EmploymentType.Length > 0 || e.HoursPerWeek.HasValue)
            {
                using var hours = Command(conn, "INSERT INTO HoursHistory (EmployeeId, EffectiveDate, EmploymentType, Hours, Note) VALUES (@emp, @date, @type, @hours, '');",
                    ("@emp", e.Id),
                    ("@date", DateValue(e.HireDate ?? DateTime.Today)),
                    ("@type", e.EmploymentType),
                    ("@hours", e.HoursPerWeek?.ToString(CultureInfo.InvariantCulture)));
                hours.Transaction = tx;
                hours.ExecuteNonQuery();
            }

            // Custom values are written in the same transaction. An empty string in the dictionary
            // deletes nothing here, because the employee has just been created.
            if (e.CustomValues.Count > 0)
                WriteCustomValues(conn, tx, e.Id, e.CustomValues);

            if (rate is not null)
            {
                // The rate is tied to the new employee before it is inserted.
                rate.EmployeeId = e.Id;
                using var pay = Command(conn, "INSERT INTO PayRate (EmployeeId, EffectiveDate, Amount, PayType, Note) VALUES (@emp, @date, @amount, @type, @note);",
                    ("@emp", rate.EmployeeId), ("@date", DateValue(rate.EffectiveDate)),
                    ("@amount", rate.Amount.ToString(CultureInfo.InvariantCulture)),
                    ("@type", rate.PayType), ("@note", rate.Note));
                pay.Transaction = tx;
                pay.ExecuteNonQuery();
            }
        }
        // Nothing is kept unless the loop finishes. If an exception escapes, tx is disposed
        // uncommitted and the inserts are rolled back, but Ids already assigned to the Employee
        // and PayRate objects stay set.
        tx.Commit();
    }

    /// <summary>
    /// With foreign_keys on, the delete cascades to pay rates, checklist items, document rows,
    /// hours history, custom values and attendance. Benefits, benefit marks, leave, HR records,
    /// separations, agreements, package marks, injuries and applicants have no foreign key to
    /// Employee and are left in place.
    /// </summary>
    public void DeleteEmployee(long id)
    {
        using var conn = Open();
        using var cmd = Command(conn, "DELETE FROM Employee WHERE Id = @id;", ("@id", id));
        cmd.ExecuteNonQuery();
    }

    // ---- pay rates ----

    private static List<PayRate> ReadPayRates(SqliteCommand cmd)
    {
        // Shared by the two pay-rate queries. An unparseable amount reads as 0, and a bad
        // effective date reads as today.
        var list = new List<PayRate>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new PayRate
            {
                Id = r.GetInt64(0),
                EmployeeId = r.GetInt64(1),
                EffectiveDate = Date(r, 2) ?? DateTime.Today,
                Amount = decimal.TryParse(Str(r, 3), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) ? amount : 0m,
                PayType = Str(r, 4),
                Note = Str(r, 5),
            });
        return list;
    }

    public List<PayRate> GetAllPayRates()
    {
        using var conn = Open();
        // Unordered, unlike GetPayRates.
        using var cmd = Command(conn, "SELECT Id, EmployeeId, EffectiveDate, Amount, PayType, Note FROM PayRate;");
        return ReadPayRates(cmd);
    }

    public List<PayRate> GetPayRates(long employeeId)
    {
        using var conn = Open();
        // Newest effective date first, so the first element is the latest rate.
        using var cmd = Command(conn, "SELECT Id, EmployeeId, EffectiveDate, Amount, PayType, Note FROM PayRate WHERE EmployeeId = @emp ORDER BY EffectiveDate DESC, Id DESC;", ("@emp", employeeId));
        return ReadPayRates(cmd);
    }

    public void SavePayRate(PayRate p)
    {
        // The amount is stored as invariant text, so 18.75 is stored as 18.75 whatever the
        // machine's culture. The update keeps EmployeeId.
        var args = new (string, object?)[]
        {
            ("@emp", p.EmployeeId), ("@date", DateValue(p.EffectiveDate)),
            ("@amount", p.Amount.ToString(CultureInfo.InvariantCulture)),
            ("@type", p.PayType), ("@note", p.Note), ("@id", p.Id),
        };
        using var conn = Open();
        if (p.Id == 0)
        {
            using var insert = Command(conn, "INSERT INTO PayRate (EmployeeId, EffectiveDate, Amount, PayType, Note) VALUES (@emp, @date, @amount, @type, @note); SELECT last_insert_rowid();", args);
            p.Id = Convert.ToInt64(insert.ExecuteScalar());
            return;
        }
        using var update = Command(conn, "UPDATE PayRate SET EffectiveDate = @date, Amount = @amount, PayType = @type, Note = @note WHERE Id = @id;", args);
        update.ExecuteNonQuery();
    }

    public void DeletePayRate(long id)
    {
        using var conn = Open();
        using var cmd = Command(conn, "DELETE FROM PayRate WHERE Id = @id;", ("@id", id));
        cmd.ExecuteNonQuery();
    }

    // ---- hours history ----

    private static HoursChange ReadHoursChange(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0),
        EmployeeId = r.GetInt64(1),
        EffectiveDate = Date(r, 2) ?? DateTime.Today,
        EmploymentType = Str(r, 3),
        Hours = Money(r, 4),
        Note = Str(r, 5),
    };

    public List<HoursChange> GetHoursHistory(long employeeId)
    {
        var list = new List<HoursChange>();
        using var conn = Open();
        // Newest first. RecordHoursChange relies on this order, because it treats element 0 as the
        // latest line.
        using var cmd = Command(conn, "SELECT Id, EmployeeId, EffectiveDate, EmploymentType, Hours, Note FROM HoursHistory WHERE EmployeeId = @emp ORDER BY EffectiveDate DESC, Id DESC;", ("@emp", employeeId));
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(ReadHoursChange(r));
        return list;
    }

    public List<HoursChange> GetAllHoursHistory()
    {
        var list = new List<HoursChange>();
        using var conn = Open();
        // Unordered, covering every employee.
        using var cmd = Command(conn, "SELECT Id, EmployeeId, EffectiveDate, EmploymentType, Hours, Note FROM HoursHistory;");
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(ReadHoursChange(r));
        return list;
    }

    public void SaveHoursChange(HoursChange c)
    {
        // Null hours are stored as NULL. The same insert-or-update rule on Id applies, and the
        // update keeps EmployeeId.
        var args = new (string, object?)[]
        {
            ("@emp", c.EmployeeId), ("@date", DateValue(c.EffectiveDate)), ("@type", c.EmploymentType),
            ("@hours", c.Hours?.ToString(CultureInfo.InvariantCulture)), ("@note", c.Note), ("@id", c.Id),
        };
        using var conn = Open();
        if (c.Id == 0)
        {
            using var insert = Command(conn, "INSERT INTO HoursHistory (EmployeeId, EffectiveDate, EmploymentType, Hours, Note) VALUES (@emp, @date, @type, @hours, @note); SELECT last_insert_rowid();", args);
            c.Id = Convert.ToInt64(insert.ExecuteScalar());
            return;
        }
        using var update = Command(conn, "UPDATE HoursHistory SET EffectiveDate = @date, EmploymentType = @type, Hours = @hours, Note = @note WHERE Id = @id;", args);
        update.ExecuteNonQuery();
    }

    public void DeleteHoursChange(long id)
    {
        using var conn = Open();
        using var cmd = Command(conn, "DELETE FROM HoursHistory WHERE Id = @id;", ("@id", id));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Keeps HoursHistory in step after an employee save; the caller passes the type and hours from
    /// before the edit. With no history yet: if an existing employee had values before, they
    /// changed, and the hire date is before today, two lines are written, the old values from the
    /// hire date and the new ones from today. Otherwise a single line with the current values is
    /// written from the hire date, or from today, but only when a type or hours are set.
    /// </summary>
    public void RecordHoursChange(Employee e, string oldType, decimal? oldHours, bool wasNew, DateTime today)
    {
        HoursChange Line(DateTime date, string type, decimal? hours)
            => new() { EmployeeId = e.Id, EffectiveDate = date, EmploymentType = type, Hours = hours };

        // The time of day is dropped so that comparisons with stored dates, which are read as
        // midnight, work by whole days.
        today = today.Date;
        var history = GetHoursHistory(e.Id);
        // Comparing decimal? values treats null and a number as different, so clearing the hours
        // counts as a change, and a new employee always counts as changed.
        bool changed = wasNew || oldType != e.EmploymentType || oldHours != e.HoursPerWeek;
        bool hasNow = e.EmploymentType.Length > 0 || e.HoursPerWeek.HasValue;
        // A new employee never has earlier values, whatever is passed in.
        bool hadBefore = !wasNew && (oldType.Length > 0 || oldHours.HasValue);
        DateTime start = e.HireDate?.Date ?? today;

        if (history.Count == 0)
        {
            if (hadBefore && changed && start < today)
            {
                SaveHoursChange(Line(start, oldType, oldHours));
                SaveHoursChange(Line(today, e.EmploymentType, e.HoursPerWeek));
                return;
            }
            if (hasNow)
                SaveHoursChange(Line(start, e.EmploymentType, e.HoursPerWeek));
            return;
        }

        // Once history exists, nothing is written unless a value changed.
        if (!changed) return;
        var latest = history[0];
        // A latest line dated today or later is overwritten in place, so several edits on one day
        // leave a single line. Otherwise a new line dated today is added. For example, someone
        // hired earlier as part-time at 20 hours, with no history, then saved as full-time at 40,
        // gets two lines: the hire date with part-time and 20, and today with full-time and 40.
        if (latest.EffectiveDate >= today)
        {
            latest.EmploymentType = e.EmploymentType;
            latest.Hours = e.HoursPerWeek;
            SaveHoursChange(latest);
            return;
        }
        SaveHoursChange(Line(today, e.EmploymentType, e.HoursPerWeek));
    }

    // ---- checklist ----

    public List<ChecklistItem> GetChecklist(long employeeId)
    {
        using var conn = Open();
        using (var count = Command(conn, "SELECT COUNT(*) FROM ChecklistItem WHERE EmployeeId = @emp;", ("@emp", employeeId)))
        {
            // The first read for an employee with no checklist rows seeds the standard items from
            // Choices.StandardChecklist, flagged IsStandard. Deleting every item therefore brings
            // the standard set back on the next read.
            if (Convert.ToInt64(count.ExecuteScalar()) == 0)
                foreach (var name in Choices.StandardChecklist)
                    Execute(conn, "INSERT INTO ChecklistItem (EmployeeId, Name, IsStandard) VALUES (@emp, @name, 1);",
                        ("@emp", employeeId), ("@name", name));
        }

        var list = new List<ChecklistItem>();
        // Standard items come first, then the others in creation order.
        using var cmd = Command(conn, "SELECT Id, EmployeeId, Name, IsStandard, DateCompleted, Note FROM ChecklistItem WHERE EmployeeId = @emp ORDER BY IsStandard DESC, Id;", ("@emp", employeeId));
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new ChecklistItem
            {
                Id = r.GetInt64(0), EmployeeId = r.GetInt64(1), Name = Str(r, 2),
                IsStandard = r.GetInt64(3) != 0, DateCompleted = Date(r, 4), Note = Str(r, 5),
            });
        return list;
    }

    /// <summary>
    /// The update changes only the name, completion date and note. EmployeeId and IsStandard keep
    /// the values they were inserted with.
    /// </summary>
    public void SaveChecklistItem(ChecklistItem item)
    {
        var args = new (string, object?)[]
        {
            ("@emp", item.EmployeeId), ("@name", item.Name), ("@std", item.IsStandard ? 1 : 0),
            ("@date", DateValue(item.DateCompleted)), ("@note", item.Note), ("@id", item.Id),
        };
        using var conn = Open();
        if (item.Id == 0)
        {
            using var cmd = Command(conn, "INSERT INTO ChecklistItem (EmployeeId, Name, IsStandard, DateCompleted, Note) VALUES (@emp, @name, @std, @date, @note); SELECT last_insert_rowid();", args);
            item.Id = Convert.ToInt64(cmd.ExecuteScalar());
            return;
        }
        Execute(conn, "UPDATE ChecklistItem SET Name = @name, DateCompleted = @date, Note = @note WHERE Id = @id;", args);
    }

    public void DeleteChecklistItem(long id)
    {
        using var conn = Open();
        Execute(conn, "DELETE FROM ChecklistItem WHERE Id = @id;", ("@id", id));
    }

    // ---- documents ----

    public List<EmployeeDocument> GetDocuments(long employeeId, string section)
    {
        using var conn = Open();
        // Section narrows the result to one group of an employee's documents, newest first.
        using var cmd = Command(conn, "SELECT Id, EmployeeId, Section, Category, Title, StoredPath, OriginalName, DateAdded, Note FROM Document WHERE EmployeeId = @emp AND Section = @section ORDER BY DateAdded DESC, Id DESC;",
            ("@emp", employeeId), ("@section", section));
        return ReadDocuments(cmd);
    }

    public List<EmployeeDocument> GetDocumentsInSection(string section)
    {
        using var conn = Open();
        // Every employee's documents in one section, in creation order.
        using var cmd = Command(conn, "SELECT Id, EmployeeId, Section, Category, Title, StoredPath, OriginalName, DateAdded, Note FROM Document WHERE Section = @section ORDER BY Id;",
            ("@section", section));
        return ReadDocuments(cmd);
    }

    /// <summary>
    /// Unlike the update in SaveDocument, this one rewrites StoredPath and OriginalName as well as
    /// Title and Note. Category and Section stay as they are.
    /// </summary>
    public void UpdateDocumentStorage(EmployeeDocument d)
    {
        using var conn = Open();
        Execute(conn, "UPDATE Document SET StoredPath = @path, OriginalName = @orig, Title = @title, Note = @note WHERE Id = @id;",
            ("@path", d.StoredPath), ("@orig", d.OriginalName), ("@title", d.Title), ("@note", d.Note), ("@id", d.Id));
    }

    /// <summary>
    /// Each employee id appears once, whatever the number of documents.
    /// </summary>
    public HashSet<long> GetEmployeeIdsWithDocuments()
    {
        var ids = new HashSet<long>();
        using var conn = Open();
        using var cmd = Command(conn, "SELECT DISTINCT EmployeeId FROM Document;");
        using var r = cmd.ExecuteReader();
        while (r.Read())
            ids.Add(r.GetInt64(0));
        return ids;
    }

    public EmployeeDocument? GetDocument(long id)
    {
        using var conn = Open();
        using var cmd = Command(conn, "SELECT Id, EmployeeId, Section, Category, Title, StoredPath, OriginalName, DateAdded, Note FROM Document WHERE Id = @id;", ("@id", id));
        // Returns null when no row has the id.
        return ReadDocuments(cmd).FirstOrDefault();
    }

    private static List<EmployeeDocument> ReadDocuments(SqliteCommand cmd)
    {
        var list = new List<EmployeeDocument>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new EmployeeDocument
            {
                Id = r.GetInt64(0),
                EmployeeId = r.GetInt64(1),
                Section = Str(r, 2),
                Category = Str(r, 3),
                Title = Str(r, 4),
                StoredPath = Str(r, 5),
                OriginalName = Str(r, 6),
                DateAdded = Date(r, 7) ?? DateTime.Today,
                Note = Str(r, 8),
            });
        return list;
    }

    /// <summary>
    /// Same insert-or-update rule on Id. The update leaves EmployeeId, Section, StoredPath,
    /// OriginalName and DateAdded as inserted.
    /// </summary>
    public void SaveDocument(EmployeeDocument d)
    {
        var args = new (string, object?)[]
        {
            ("@emp", d.EmployeeId), ("@section", d.Section), ("@cat", d.Category), ("@title", d.Title),
            ("@path", d.StoredPath), ("@orig", d.OriginalName), ("@date", DateValue(d.DateAdded)),
            ("@note", d.Note), ("@id", d.Id),
        };
        using var conn = Open();
        if (d.Id == 0)
        {
            using var cmd = Command(conn, "INSERT INTO Document (EmployeeId, Section, Category, Title, StoredPath, OriginalName, DateAdded, Note) VALUES (@emp, @section, @cat, @title, @path, @orig, @date, @note); SELECT last_insert_rowid();", args);
            d.Id = Convert.ToInt64(cmd.ExecuteScalar());
            return;
        }
        Execute(conn, "UPDATE Document SET Category = @cat, Title = @title, Note = @note WHERE Id = @id;", args);
    }

    public void DeleteDocument(long id)
    {
        using var conn = Open();
        Execute(conn, "DELETE FROM Document WHERE Id = @id;", ("@id", id));
    }

    /// <summary>
    /// This is a plain UPDATE of row 1, so it affects nothing until SaveCompany has created that
    /// row.
    /// </summary>
    public void SetTemplateFile(string fileName)
    {
        using var conn = Open();
        Execute(conn, "UPDATE Company SET TemplateFile = @file WHERE Id = 1;", ("@file", fileName));
    }

    // ---- agreements ----

    public Agreement? GetAgreement(long ownerId)
    {
        // Returns null when the owner has no row; owner 0 holds the standard terms. DocumentId
        // stays null when it is unset.
        using var conn = Open();
        using var cmd = Command(conn, "SELECT Pay, Hours, Classification, Probation, Notice, NonCompete, Bonus, Other, DocumentId, CreatedDate, SentDate, SentHash, ManagerName, ManagerDate, HrName, HrDate FROM Agreement WHERE OwnerId = @id;", ("@id", ownerId));
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        return new Agreement
        {
            Pay = Str(r, 0),
            Hours = Str(r, 1),
            Classification = Str(r, 2),
            Probation = Str(r, 3),
            Notice = Str(r, 4),
            NonCompete = Str(r, 5),
            Bonus = Str(r, 6),
            Other = Str(r, 7),
            DocumentId = r.IsDBNull(8) ? null : r.GetInt64(8),
            CreatedDate = Date(r, 9),
            SentDate = Date(r, 10),
            SentHash = Str(r, 11),
            ManagerName = Str(r, 12),
            ManagerDate = Date(r, 13),
            HrName = Str(r, 14),
            HrDate = Date(r, 15),
        };
    }

    public Agreement GetAgreementOrStandard(long employeeId)
    {
        // Employee 0 skips the per-employee lookup. The fallbacks are owner 0's row passed through
        // TermsOnly, then a new empty Agreement, so the result is never null.
        var agreement = employeeId != 0 ? GetAgreement(employeeId) : null;
        return agreement ?? GetAgreement(0)?.TermsOnly() ?? new Agreement();
    }

    public void SaveAgreement(long ownerId, Agreement a)
    {
        using var conn = Open();
        // INSERT OR REPLACE rewrites the owner's whole row, so every column takes its value from a
        // and nothing from the old row survives.
        Execute(conn, """
            INSERT OR REPLACE INTO Agreement (OwnerId, Pay, Hours, Classification, Probation, Notice, NonCompete, Bonus, Other,
                DocumentId, CreatedDate, SentDate, SentHash, ManagerName, ManagerDate, HrName, HrDate)
            VALUES (@id, @pay, @hours, @class, @prob, @notice, @nc, @bonus, @other,
                @doc, @created, @sent, @hash, @mgr, @mgrDate, @hr, @hrDate);
            """,
            ("@id", ownerId), ("@pay", a.Pay), ("@hours", a.Hours), ("@class", a.Classification),
            ("@prob", a.Probation), ("@notice", a.Notice), ("@nc", a.NonCompete), ("@bonus", a.Bonus),
            ("@other", a.Other), ("@doc", a.DocumentId), ("@created", DateValue(a.CreatedDate)),
            ("@sent", DateValue(a.SentDate)), ("@hash", a.SentHash), ("@mgr", a.ManagerName),
            ("@mgrDate", DateValue(a.ManagerDate)), ("@hr", a.HrName), ("@hrDate", DateValue(a.HrDate)));
    }

    public void DeleteAgreement(long ownerId)
    {
        using var conn = Open();
        Execute(conn, "DELETE FROM Agreement WHERE OwnerId = @id;", ("@id", ownerId));
    }

    // ---- benefits ----

    private static (string, object?)[] BenefitArgs(Benefit b) => new (string, object?)[]
    {
        ("@id", b.Id),
        ("@owner", b.OwnerId),
        ("@name", b.Name),
        ("@cat", b.Category),
        ("@status", b.Status),
        ("@elig", DateValue(b.EligibilityDate)),
        ("@enrol", DateValue(b.EnrollmentDate)),
        ("@cov", b.Coverage),
        ("@er", b.EmployerCost?.ToString(CultureInfo.InvariantCulture)),
        ("@ee", b.EmployeeCost?.ToString(CultureInfo.InvariantCulture)),
        ("@per", b.CostPer),
        ("@wait", b.WaitingDays),
        ("@note", b.Note),
        ("@minh", b.MinHours?.ToString(CultureInfo.InvariantCulture)),
    };

    /// <summary>
    /// Returns the category's position in Choices.BenefitCategories. Unknown or empty categories
    /// get 99, so they sort after every listed category.
    /// </summary>
    private static int CategoryOrder(string category)
    {
        int i = Array.IndexOf(Choices.BenefitCategories, category);
        return i >= 0 ? i : 99;
    }

    private static Benefit ReadBenefit(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0),
        OwnerId = r.GetInt64(1),
        Name = Str(r, 2),
        Category = Str(r, 3),
        Status = Str(r, 4),
        EligibilityDate = Date(r, 5),
        EnrollmentDate = Date(r, 6),
        Coverage = Str(r, 7),
        EmployerCost = Money(r, 8),
        EmployeeCost = Money(r, 9),
        CostPer = Str(r, 10),
        WaitingDays = r.IsDBNull(11) ? null : r.GetInt32(11),
        Note = Str(r, 12),
        MinHours = Money(r, 13),
    };

    /// <summary>
    /// Sorting is done in memory because the category order comes from the list in code, not from
    /// the table. Within a category, names sort ignoring case.
    /// </summary>
    private static List<Benefit> ReadBenefits(SqliteConnection conn, long ownerId)
    {
        var list = new List<Benefit>();
        using var cmd = Command(conn, "SELECT " + BenefitColumns + " FROM Benefit WHERE OwnerId = @owner;", ("@owner", ownerId));
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(ReadBenefit(r));
        return list
            .OrderBy(b => CategoryOrder(b.Category))
            .ThenBy(b => b.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Writes b as a new row whatever its current Id, then replaces b.Id with the new rowid.
    /// </summary>
    private static void InsertBenefit(SqliteConnection conn, Benefit b)
    {
        using var cmd = Command(conn, "INSERT INTO Benefit (OwnerId, Name, Category, Status, EligibilityDate, EnrollmentDate, Coverage, EmployerCost, EmployeeCost, CostPer, WaitingDays, Note, MinHours) VALUES (@owner, @name, @cat, @status, @elig, @enrol, @cov, @er, @ee, @per, @wait, @note, @minh); SELECT last_insert_rowid();", BenefitArgs(b));
        b.Id = Convert.ToInt64(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Owner 0, the default, returns the standard set that StartBenefits and
    /// AddMissingStandardBenefits copy from.
    /// </summary>
    public List<Benefit> GetBenefits(long ownerId = 0)
    {
        using var conn = Open();
        return ReadBenefits(conn, ownerId);
    }

    public void SaveBenefit(Benefit b)
    {
        using var conn = Open();
        if (b.Id == 0)
        {
            InsertBenefit(conn, b);
            return;
        }
        // The WHERE clause also checks OwnerId, so an update lands only on a row still owned by
        // b.OwnerId. OwnerId itself is never changed.
        Execute(conn, "UPDATE Benefit SET Name = @name, Category = @cat, Status = @status, EligibilityDate = @elig, EnrollmentDate = @enrol, Coverage = @cov, EmployerCost = @er, EmployeeCost = @ee, CostPer = @per, WaitingDays = @wait, Note = @note, MinHours = @minh WHERE Id = @id AND OwnerId = @owner;", BenefitArgs(b));
    }

    public void DeleteBenefit(long id)
    {
        using var conn = Open();
        Execute(conn, "DELETE FROM Benefit WHERE Id = @id;", ("@id", id));
    }

    /// <summary>
    /// Clears an employee's benefits and their started mark, so a later StartBenefits gives them
    /// the standard set again.
    /// </summary>
    public void DeleteBenefitsOf(long employeeId)
    {
        using var conn = Open();
        Execute(conn, "DELETE FROM Benefit WHERE OwnerId = @id; DELETE FROM BenefitStarted WHERE EmployeeId = @id;", ("@id", employeeId));
    }

    /// <summary>
    /// Copies the standard set (owner 0) to every saved employee who is not yet marked in
    /// BenefitStarted, marks each one, and returns how many employees were started. With no
    /// standard benefits it returns 0 and marks nobody. For example, given three employees, one
    /// unsaved with Id 0 and one already marked, only the third receives copies and the result is
    /// 1.
    /// </summary>
    public int StartBenefits(IEnumerable<Employee> employees)
    {
        using var conn = Open();
        var standard = ReadBenefits(conn, 0);
        if (standard.Count == 0) return 0;

        var started = new HashSet<long>();
        // The marked ids are read into memory before any writes begin.
        using (var cmd = Command(conn, "SELECT EmployeeId FROM BenefitStarted;"))
        using (var r = cmd.ExecuteReader())
        {
            while (r.Read())
                started.Add(r.GetInt64(0));
        }

        int count = 0;
        using var tx = conn.BeginTransaction();
        foreach (var emp in employees.Where(e => e.Id != 0 && !started.Contains(e.Id)))
        {
            foreach (var b in standard)
                InsertBenefit(conn, b.ForEmployee(emp));
            // OR IGNORE keeps the insert from failing if the mark already exists.
            Execute(conn, "INSERT OR IGNORE INTO BenefitStarted (EmployeeId) VALUES (@id);", ("@id", emp.Id));
            count++;
        }
        tx.Commit();
        return count;
    }

    /// <summary>
    /// Adds to one employee each standard benefit whose name, compared ignoring case, they do not
    /// yet have. It marks them as started even when nothing was missing, and returns the number of
    /// benefits added.
    /// </summary>
    public int AddMissingStandardBenefits(Employee emp)
    {
        using var conn = Open();
        var have = new HashSet<string>(ReadBenefits(conn, emp.Id).Select(b => b.Name), StringComparer.OrdinalIgnoreCase);
        var missing = ReadBenefits(conn, 0).Where(b => !have.Contains(b.Name)).ToList();
        using var tx = conn.BeginTransaction();
        foreach (var b in missing)
            InsertBenefit(conn, b.ForEmployee(emp));
        Execute(conn, "INSERT OR IGNORE INTO BenefitStarted (EmployeeId) VALUES (@id);", ("@id", emp.Id));
        tx.Commit();
        return missing.Count;
    }

    // ---- settings ----

    public string GetSetting(string name, string fallback = "")
    {
        using var conn = Open();
        using var cmd = Command(conn, "SELECT Value FROM Setting WHERE Name = @n;", ("@n", name));
        // A missing row and a NULL value both give the fallback.
        return cmd.ExecuteScalar() as string ?? fallback;
    }

    public void SetSetting(string name, string value)
    {
        using var conn = Open();
        // Replaces any existing value stored under the same name.
        Execute(conn, "INSERT OR REPLACE INTO Setting (Name, Value) VALUES (@n, @v);", ("@n", name), ("@v", value));
    }

    // ---- leave ----

    public List<LeavePlan> GetLeavePlans(long ownerId)
    {
        var list = new List<LeavePlan>();
        using var conn = Open();
        // Owner 0 holds the default plans. YearlyAmount is null when blank or not a number.
        using var cmd = Command(conn, "SELECT LeaveType, YearlyAmount, Method FROM LeavePlan WHERE OwnerId = @o;", ("@o", ownerId));
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new LeavePlan { OwnerId = ownerId, LeaveType = Str(r, 0), YearlyAmount = Money(r, 1), Method = Str(r, 2) });
        return list;
    }

    public Dictionary<string, LeavePlan> GetLeavePlansInForce(long employeeId)
    {
        // Starts from the default plans, keyed by leave type, and lets the employee's own plans
        // replace them type by type. With defaults for Vacation and Sick and an employee plan for
        // Vacation, the result holds the employee's Vacation and the default Sick. The (OwnerId,
        // LeaveType) key means ToDictionary never sees a duplicate type.
        var plans = GetLeavePlans(0).ToDictionary(p => p.LeaveType);
        foreach (var p in GetLeavePlans(employeeId))
            plans[p.LeaveType] = p;
        return plans;
    }

    public void SaveLeavePlan(LeavePlan p)
    {
        using var conn = Open();
        // Keyed by owner and leave type, so saving replaces that pair's row.
        Execute(conn, "INSERT OR REPLACE INTO LeavePlan (OwnerId, LeaveType, YearlyAmount, Method) VALUES (@o, @t, @a, @m);",
            ("@o", p.OwnerId), ("@t", p.LeaveType),
            ("@a", p.YearlyAmount?.ToString(CultureInfo.InvariantCulture)), ("@m", p.Method));
    }

    public void DeleteLeavePlan(long ownerId, string leaveType)
    {
        using var conn = Open();
        Execute(conn, "DELETE FROM LeavePlan WHERE OwnerId = @o AND LeaveType = @t;", ("@o", ownerId), ("@t", leaveType));
    }

    public List<LeaveEntry> GetLeaveEntries(long employeeId)
    {
        var list = new List<LeaveEntry>();
        using var conn = Open();
        // Newest start date first. A bad or missing amount reads as 0, and a bad start date reads
        // as today.
        using var cmd = Command(conn, "SELECT Id, LeaveType, Kind, StartDate, EndDate, Amount, CountsAsFmla, Note FROM LeaveEntry WHERE EmployeeId = @e ORDER BY StartDate DESC, Id DESC;", ("@e", employeeId));
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new LeaveEntry
            {
                Id = r.GetInt64(0),
                EmployeeId = employeeId,
                LeaveType = Str(r, 1),
                Kind = Str(r, 2),
                StartDate = Date(r, 3) ?? DateTime.Today,
                EndDate = Date(r, 4),
                Amount = Money(r, 5).GetValueOrDefault(),
                CountsAsFmla = r.GetInt64(6) != 0,
                Note = Str(r, 7),
            });
        return list;
    }

    public void SaveLeaveEntry(LeaveEntry e)
    {
        // Same insert-or-update rule on Id. The update keeps EmployeeId.
        var args = new (string, object?)[]
        {
            ("@id", e.Id), ("@emp", e.EmployeeId), ("@type", e.LeaveType), ("@kind", e.Kind),
            ("@start", DateValue(e.StartDate)), ("@end", DateValue(e.EndDate)),
            ("@amount", e.Amount.ToString(CultureInfo.InvariantCulture)),
            ("@fmla", e.CountsAsFmla ? 1 : 0), ("@note", e.Note),
        };
        using var conn = Open();
        if (e.Id == 0)
        {
            using var cmd = Command(conn, "INSERT INTO LeaveEntry (EmployeeId, LeaveType, Kind, StartDate, EndDate, Amount, CountsAsFmla, Note) VALUES (@emp, @type, @kind, @start, @end, @amount, @fmla, @note); SELECT last_insert_rowid();", args);
            e.Id = Convert.ToInt64(cmd.ExecuteScalar());
            return;
        }
        Execute(conn, "UPDATE LeaveEntry SET LeaveType = @type, Kind = @kind, StartDate = @start, EndDate = @end, Amount = @amount, CountsAsFmla = @fmla, Note = @note WHERE Id = @id;", args);
    }

    public void DeleteLeaveEntry(long id)
    {
        using var conn = Open();
        Execute(conn, "DELETE FROM LeaveEntry WHERE Id = @id;", ("@id", id));
    }

    public void DeleteLeaveOf(long employeeId)
    {
        using var conn = Open();
        // Leave rows have no foreign key to Employee, so this removes an employee's entries and
        // their own plans by id.
        Execute(conn, "DELETE FROM LeaveEntry WHERE EmployeeId = @id; DELETE FROM LeavePlan WHERE OwnerId = @id;", ("@id", employeeId));
    }

    // ---- HR records and separations ----

    public List<HrRecord> GetRecords(long employeeId)
    {
        var list = new List<HrRecord>();
        using var conn = Open();
        // Dated records come first, newest first: Date IS NULL is 0 for dated rows and 1 for
        // undated ones, so undated records go to the end.
        using var cmd = Command(conn, "SELECT Id, Kind, Date, Date2, Title, Category, Person, Reference, Detail FROM HrRecord WHERE EmployeeId = @e ORDER BY Date IS NULL, Date DESC, Id DESC;", ("@e", employeeId));
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new HrRecord
            {
                Id = r.GetInt64(0), EmployeeId = employeeId, Kind = Str(r, 1), Date = Date(r, 2), Date2 = Date(r, 3),
                Title = Str(r, 4), Category = Str(r, 5), Person = Str(r, 6), Reference = Str(r, 7), Detail = Str(r, 8),
            });
        return list;
    }

    public void SaveRecord(HrRecord x)
    {
        // Same insert-or-update rule on Id. The update leaves Kind and EmployeeId as inserted.
        var args = new (string, object?)[]
        {
            ("@id", x.Id), ("@emp", x.EmployeeId), ("@kind", x.Kind), ("@date", DateValue(x.Date)),
            ("@date2", DateValue(x.Date2)), ("@title", x.Title), ("@cat", x.Category),
            ("@person", x.Person), ("@ref", x.Reference), ("@detail", x.Detail),
        };
        using var conn = Open();
        if (x.Id == 0)
        {
            using var cmd = Command(conn, "INSERT INTO HrRecord (EmployeeId, Kind, Date, Date2, Title, Category, Person, Reference, Detail) VALUES (@emp, @kind, @date, @date2, @title, @cat, @person, @ref, @detail); SELECT last_insert_rowid();", args);
            x.Id = Convert.ToInt64(cmd.ExecuteScalar());
            return;
        }
        Execute(conn, "UPDATE HrRecord SET Date = @date, Date2 = @date2, Title = @title, Category = @cat, Person = @person, Reference = @ref, Detail = @detail WHERE Id = @id;", args);
    }

    public void DeleteRecord(long id)
    {
        using var conn = Open();
        Execute(conn, "DELETE FROM HrRecord WHERE Id = @id;", ("@id", id));
    }

    public List<string> GetRecordCategories(string kind)
    {
        var list = new List<string>();
        using var conn = Open();
        // Returns the distinct non-empty categories for one kind, sorted. The <> '' test also
        // drops NULLs, because a comparison with NULL is never true.
        using var cmd = Command(conn, "SELECT DISTINCT Category FROM HrRecord WHERE Kind = @k AND Category <> '' ORDER BY Category;", ("@k", kind));
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(Str(r, 0));
        return list;
    }

    public Separation? GetSeparation(long employeeId)
    {
        using var conn = Open();
        using var cmd = Command(conn, "SELECT SeparationDate, Type, Reason, NoticeDate, LastDayWorked, Rehire, FinalPayDate, ExitInterviewDate, Note FROM Separation WHERE EmployeeId = @e;", ("@e", employeeId));
        using var r = cmd.ExecuteReader();
        // Returns null when the employee has no separation row. A bad separation date reads as
        // today.
        if (!r.Read()) return null;
        return new Separation
        {
            EmployeeId = employeeId,
            SeparationDate = Date(r, 0) ?? DateTime.Today,
            Type = Str(r, 1),
            Reason = Str(r, 2),
            NoticeDate = Date(r, 3),
            LastDayWorked = Date(r, 4),
            Rehire = Str(r, 5),
            FinalPayDate = Date(r, 6),
            ExitInterviewDate = Date(r, 7),
            Note = Str(r, 8),
        };
    }

    public void SaveSeparation(Separation s)
    {
        using var conn = Open();
        // There is one row per employee, so saving replaces it.
        Execute(conn, "INSERT OR REPLACE INTO Separation (EmployeeId, SeparationDate, Type, Reason, NoticeDate, LastDayWorked, Rehire, FinalPayDate, ExitInterviewDate, Note) VALUES (@e, @d, @t, @r, @n, @l, @h, @f, @x, @note);",
            ("@e", s.EmployeeId), ("@d", DateValue(s.SeparationDate)), ("@t", s.Type), ("@r", s.Reason),
            ("@n", DateValue(s.NoticeDate)), ("@l", DateValue(s.LastDayWorked)), ("@h", s.Rehire),
            ("@f", DateValue(s.FinalPayDate)), ("@x", DateValue(s.ExitInterviewDate)), ("@note", s.Note));
    }

    public void DeleteSeparation(long employeeId)
    {
        using var conn = Open();
        Execute(conn, "DELETE FROM Separation WHERE EmployeeId = @e;", ("@e", employeeId));
    }

    public void DeleteRecordsOf(long employeeId)
    {
        using var conn = Open();
        // Removes an employee's HR records, separation row and package-sent mark; none of these
        // tables has a foreign key to Employee.
        Execute(conn, "DELETE FROM HrRecord WHERE EmployeeId = @id; DELETE FROM Separation WHERE EmployeeId = @id; DELETE FROM PackageSent WHERE EmployeeId = @id;", ("@id", employeeId));
    }

    // ---- contractors ----

    public List<Contractor> GetContractors()
    {
        var list = new List<Contractor>();
        using var conn = Open();
        using var cmd = Command(conn, "SELECT " + ContractorColumns + " FROM Contractor;");
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new Contractor
            {
                Id = r.GetInt64(0), Name = Str(r, 1), Business = Str(r, 2), Email = Str(r, 3), Phone = Str(r, 4),
                Address1 = Str(r, 5), Address2 = Str(r, 6), City = Str(r, 7), State = Str(r, 8), Zip = Str(r, 9),
                Services = Str(r, 10), Department = Str(r, 11), StartDate = Date(r, 12), EndDate = Date(r, 13),
                Status = Str(r, 14), Rate = Str(r, 15), Note = Str(r, 16),
            });
        // Sorted in memory by DisplayName, ignoring case.
        return list.OrderBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public void SaveContractor(Contractor c)
    {
        var args = new (string, object?)[]
        {
            ("@id", c.Id), ("@name", c.Name), ("@biz", c.Business), ("@email", c.Email), ("@phone", c.Phone),
            ("@a1", c.Address1), ("@a2", c.Address2), ("@city", c.City), ("@state", c.State), ("@zip", c.Zip),
            ("@svc", c.Services), ("@dept", c.Department), ("@start", DateValue(c.StartDate)),
            ("@end", DateValue(c.EndDate)), ("@status", c.Status), ("@rate", c.Rate), ("@note", c.Note),
        };
        using var conn = Open();
        if (c.Id == 0)
        {
            using var cmd = Command(conn, "INSERT INTO Contractor (Name, Business, Email, Phone, Address1, Address2, City, State, Zip, Services, Department, StartDate, EndDate, Status, Rate, Note) VALUES (@name, @biz, @email, @phone, @a1, @a2, @city, @state, @zip, @svc, @dept, @start, @end, @status, @rate, @note); SELECT last_insert_rowid();", args);
            c.Id = Convert.ToInt64(cmd.ExecuteScalar());
            return;
        }
        Execute(conn, "UPDATE Contractor SET Name = @name, Business = @biz, Email = @email, Phone = @phone, Address1 = @a1, Address2 = @a2, City = @city, State = @state, Zip = @zip, Services = @svc, Department = @dept, StartDate = @start, EndDate = @end, Status = @status, Rate = @rate, Note = @note WHERE Id = @id;", args);
    }

    public void DeleteContractor(long id)
    {
        using var conn = Open();
        // Deletes the child rows first, then the contractor, all in one command sharing @id.
        Execute(conn, "DELETE FROM ContractorItem WHERE ContractorId = @id; DELETE FROM ContractorDocument WHERE ContractorId = @id; DELETE FROM Contractor WHERE Id = @id;", ("@id", id));
    }

    public List<ContractorItem> GetContractorItems(long contractorId)
    {
        using var conn = Open();
        using (var count = Command(conn, "SELECT COUNT(*) FROM ContractorItem WHERE ContractorId = @c;", ("@c", contractorId)))
        {
            // The first read for a contractor with no items seeds the standard items from
            // Contractors.StandardChecklist, flagged IsStandard, as GetChecklist does for
            // employees.
            if (Convert.ToInt64(count.ExecuteScalar()) == 0)
                foreach (var name in Contractors.StandardChecklist)
                    Execute(conn, "INSERT INTO ContractorItem (ContractorId, Name, IsStandard) VALUES (@c, @n, 1);",
                        ("@c", contractorId), ("@n", name));
        }
        return ReadContractorItems(conn, "WHERE ContractorId = @c", ("@c", contractorId));
    }

    public List<ContractorItem> GetAllContractorItems()
    {
        using var conn = Open();
        // An empty where clause reads every contractor's items.
        return ReadContractorItems(conn, "");
    }

    /// <summary>
    /// where is spliced into the SQL as text, with its values passed through args. Standard items
    /// come first, then the others in creation order.
    /// </summary>
    private static List<ContractorItem> ReadContractorItems(SqliteConnection conn, string where, params (string Name, object? Value)[] args)
    {
        var list = new List<ContractorItem>();
        using var cmd = Command(conn, "SELECT Id, ContractorId, Name, IsStandard, DateCompleted FROM ContractorItem " + where + " ORDER BY IsStandard DESC, Id;", args);
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new ContractorItem
            {
                Id = r.GetInt64(0), ContractorId = r.GetInt64(1), Name = Str(r, 2),
                IsStandard = r.GetInt64(3) != 0, DateCompleted = Date(r, 4),
            });
        return list;
    }

    public void SaveContractorItem(ContractorItem item)
    {
        using var conn = Open();
        if (item.Id == 0)
        {
            using var cmd = Command(conn, "INSERT INTO ContractorItem (ContractorId, Name, IsStandard, DateCompleted) VALUES (@c, @n, @s, @d); SELECT last_insert_rowid();",
                ("@c", item.ContractorId), ("@n", item.Name), ("@s", item.IsStandard ? 1 : 0), ("@d", DateValue(item.DateCompleted)));
            item.Id = Convert.ToInt64(cmd.ExecuteScalar());
            return;
        }
        // The update keeps ContractorId and IsStandard.
        Execute(conn, "UPDATE ContractorItem SET Name = @n, DateCompleted = @d WHERE Id = @id;",
            ("@id", item.Id), ("@n", item.Name), ("@d", DateValue(item.DateCompleted)));
    }

    public void DeleteContractorItem(long id)
    {
        using var conn = Open();
        Execute(conn, "DELETE FROM ContractorItem WHERE Id = @id;", ("@id", id));
    }

    public List<ContractorDocument> GetContractorDocuments(long contractorId)
    {
        var list = new List<ContractorDocument>();
        using var conn = Open();
        // Newest first. ContractorId is filled in from the argument, not read from the row.
        using var cmd = Command(conn, "SELECT Id, Category, StoredName, DateAdded FROM ContractorDocument WHERE ContractorId = @c ORDER BY DateAdded DESC, Id DESC;", ("@c", contractorId));
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new ContractorDocument
            {
                Id = r.GetInt64(0),
                ContractorId = contractorId,
                Category = Str(r, 1),
                StoredName = Str(r, 2),
                DateAdded = Date(r, 3) ?? DateTime.Today,
            });
        return list;
    }

    public List<ContractorDocument> GetAllContractorDocuments()
    {
        var list = new List<ContractorDocument>();
        using var conn = Open();
        using var cmd = Command(conn, "SELECT Id, ContractorId, Category, StoredName, DateAdded FROM ContractorDocument ORDER BY Id;");
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new ContractorDocument
            {
                Id = r.GetInt64(0),
                ContractorId = r.GetInt64(1),
                Category = Str(r, 2),
                StoredName = Str(r, 3),
                DateAdded = Date(r, 4) ?? DateTime.Today,
            });
        return list;
    }

    /// <summary>
    /// Insert only; the new rowid is written back into d.Id.
    /// </summary>
    public void AddContractorDocument(ContractorDocument d)
    {
        using var conn = Open();
        using var cmd = Command(conn, "INSERT INTO ContractorDocument (ContractorId, Category, StoredName, DateAdded) VALUES (@c, @cat, @n, @d); SELECT last_insert_rowid();",
            ("@c", d.ContractorId), ("@cat", d.Category), ("@n", d.StoredName), ("@d", DateValue(d.DateAdded)));
        d.Id = Convert.ToInt64(cmd.ExecuteScalar());
    }

    public void DeleteContractorDocument(long id)
    {
        using var conn = Open();
        Execute(conn, "DELETE FROM ContractorDocument WHERE Id = @id;", ("@id", id));
    }

    // ---- new-hire packages ----

    public List<PackageFile> GetPackageFiles()
    {
        var list = new List<PackageFile>();
        using var conn = Open();
        using var cmd = Command(conn, "SELECT Id, Kind, Position, FileName FROM PackageFile ORDER BY Id;");
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new PackageFile { Id = r.GetInt64(0), Kind = Str(r, 1), Position = Str(r, 2), FileName = Str(r, 3) });
        return list;
    }

    /// <summary>
    /// Insert only; the new rowid is written back into f.Id.
    /// </summary>
    public void AddPackageFile(PackageFile f)
    {
        using var conn = Open();
        using var cmd = Command(conn, "INSERT INTO PackageFile (Kind, Position, FileName) VALUES (@k, @p, @f); SELECT last_insert_rowid();",
            ("@k", f.Kind), ("@p", f.Position), ("@f", f.FileName));
        f.Id = Convert.ToInt64(cmd.ExecuteScalar());
    }

    public void DeletePackageFile(long id)
    {
        using var conn = Open();
        Execute(conn, "DELETE FROM PackageFile WHERE Id = @id;", ("@id", id));
    }

    public (DateTime Date, string Files)? GetPackageSent(long employeeId)
    {
        using var conn = Open();
        using var cmd = Command(conn, "SELECT SentDate, Files FROM PackageSent WHERE EmployeeId = @e;", ("@e", employeeId));
        using var r = cmd.ExecuteReader();
        // Returns null when no row exists or its SentDate is not a valid date; otherwise returns
        // the date and the stored Files text.
        if (r.Read() && Date(r, 0) is { } date)
            return (date, Str(r, 1));
        return null;
    }

    public void SetPackageSent(long employeeId, DateTime date, string files)
    {
        using var conn = Open();
        // Replaces any earlier record for the employee.
        Execute(conn, "INSERT OR REPLACE INTO PackageSent (EmployeeId, SentDate, Files) VALUES (@e, @d, @f);",
            ("@e", employeeId), ("@d", DateValue(date)), ("@f", files));
    }

    // ---- whole-database reads ----

    public List<LeaveEntry> GetAllLeaveEntries()
    {
        var list = new List<LeaveEntry>();
        using var conn = Open();
        // Same mapping as GetLeaveEntries, but EmployeeId is read from each row and no order is
        // applied.
        using var cmd = Command(conn, "SELECT Id, EmployeeId, LeaveType, Kind, StartDate, EndDate, Amount, CountsAsFmla, Note FROM LeaveEntry;");
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new LeaveEntry
            {
                Id = r.GetInt64(0),
                EmployeeId = r.GetInt64(1),
                LeaveType = Str(r, 2),
                Kind = Str(r, 3),
                StartDate = Date(r, 4) ?? DateTime.Today,
                EndDate = Date(r, 5),
                Amount = Money(r, 6).GetValueOrDefault(),
                CountsAsFmla = r.GetInt64(7) != 0,
                Note = Str(r, 8),
            });
        return list;
    }

    public List<LeavePlan> GetAllLeavePlans()
    {
        var list = new List<LeavePlan>();
        using var conn = Open();
        using var cmd = Command(conn, "SELECT OwnerId, LeaveType, YearlyAmount, Method FROM LeavePlan;");
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new LeavePlan { OwnerId = r.GetInt64(0), LeaveType = Str(r, 1), YearlyAmount = Money(r, 2), Method = Str(r, 3) });
        return list;
    }

    public Dictionary<long, DateTime> GetAllSeparationDates()
    {
        var dates = new Dictionary<long, DateTime>();
        using var conn = Open();
        using var cmd = Command(conn, "SELECT EmployeeId, SeparationDate FROM Separation;");
        using var r = cmd.ExecuteReader();
        while (r.Read())
            if (Date(r, 1) is { } date)
                dates[r.GetInt64(0)] = date;
        return dates;
    }

    /// <summary>
    /// Reads the whole table and filters by kind in memory, with case-sensitive matching. Calling
    /// it with no kinds returns an empty list.
    /// </summary>
    public List<HrRecord> GetAllRecords(params string[] kinds)
    {
        var list = new List<HrRecord>();
        using var conn = Open();
        using var cmd = Command(conn, "SELECT Id, EmployeeId, Kind, Date, Date2, Title, Category, Person, Reference, Detail FROM HrRecord;");
        using var r = cmd.ExecuteReader();
        while (r.Read())
            if (kinds.Contains(Str(r, 2)))
                list.Add(new HrRecord
                {
                    Id = r.GetInt64(0), EmployeeId = r.GetInt64(1), Kind = Str(r, 2), Date = Date(r, 3), Date2 = Date(r, 4),
                    Title = Str(r, 5), Category = Str(r, 6), Person = Str(r, 7), Reference = Str(r, 8), Detail = Str(r, 9),
                });
        return list;
    }

    public List<Benefit> GetAllEmployeeBenefits()
    {
        var list = new List<Benefit>();
        using var conn = Open();
        // Owner 0 rows, the standard set, are excluded, and no sorting is applied, unlike
        // ReadBenefits.
        using var cmd = Command(conn, "SELECT " + BenefitColumns + " FROM Benefit WHERE OwnerId <> 0;");
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(ReadBenefit(r));
        return list;
    }

    public List<ChecklistItem> GetAllChecklistItems()
    {
        var list = new List<ChecklistItem>();
        using var conn = Open();
        // Standard items first, then the others by Id, across all employees.
        using var cmd = Command(conn, "SELECT Id, EmployeeId, Name, IsStandard, DateCompleted, Note FROM ChecklistItem ORDER BY IsStandard DESC, Id;");
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new ChecklistItem
            {
                Id = r.GetInt64(0), EmployeeId = r.GetInt64(1), Name = Str(r, 2),
                IsStandard = r.GetInt64(3) != 0, DateCompleted = Date(r, 4), Note = Str(r, 5),
            });
        return list;
    }

    // ---- backup and files ----

    public void BackupTo(string targetFile)
    {
        // Copies this database into targetFile with SQLite's online backup. The target connection
        // receives the same key first, and pooling is off, so the target's handle closes when the
        // method returns.
        using var conn = Open();
        using var target = new SqliteConnection(
            new SqliteConnectionStringBuilder { DataSource = targetFile, Pooling = false }.ToString());
        target.Open();
        GiveKey(target, Key);
        conn.BackupDatabase(target);
    }

    /// <summary>
    /// Reads a file's schema version without constructing a Database, so no migration runs.
    /// Read-only mode also means a missing file fails to open instead of being created.
    /// </summary>
    public static int ReadSchemaVersion(string file, byte[]? key = null)
    {
        using var conn = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = file,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        }.ToString());
        conn.Open();
        GiveKey(conn, key);
        using var cmd = Command(conn, "PRAGMA user_version;");
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    /// <summary>
    /// Closes pooled connections so their file handles are released. EncryptFile calls this before
    /// it copies and moves files.
    /// </summary>
    public static void ReleaseFiles() => SqliteConnection.ClearAllPools();

    // ---- departments and template fields ----

    public List<string> DepartmentChoices(IEnumerable<string> alsoUsed)
        => GetDepartments().Select(d => d.Name)
            .Concat(alsoUsed)
            .Select(d => d.Trim())
            .Where(d => d.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(d => d, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Supplies the saved names that DepartmentChoices, just above, merges with other names in use.
    /// DepartmentChoices trims them, drops blanks, removes duplicates that differ only in case (the
    /// first spelling wins, and saved names come first), then sorts ignoring case.
    /// </summary>
    public List<DepartmentInfo> GetDepartments()
    {
        var list = new List<DepartmentInfo>();
        using var conn = Open();
        using var cmd = Command(conn, "SELECT Name, ManagerName, ManagerEmail FROM Department ORDER BY Name;");
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new DepartmentInfo { Name = Str(r, 0), ManagerName = Str(r, 1), ManagerEmail = Str(r, 2) });
        return list;
    }

    /// <summary>
    /// Replaces the whole table: all rows are deleted, then each department given is inserted. Name
    /// is NOCASE, so names that differ only in case collapse into one row, and the later one wins.
    /// </summary>
    public void SaveDepartments(IEnumerable<DepartmentInfo> departments)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        Execute(conn, "DELETE FROM Department;");
        foreach (var d in departments)
            Execute(conn, "INSERT OR REPLACE INTO Department (Name, ManagerName, ManagerEmail) VALUES (@n, @m, @e);",
                ("@n", d.Name), ("@m", d.ManagerName), ("@e", d.ManagerEmail));
        tx.Commit();
    }

    public List<TemplateFieldMap> GetTemplateFields()
    {
        var list = new List<TemplateFieldMap>();
        using var conn = Open();
        using var cmd = Command(conn, "SELECT FieldName, Tag FROM TemplateField;");
        using var r = cmd.ExecuteReader();
        while (r.Read())
            list.Add(new TemplateFieldMap { FieldName = Str(r, 0), Tag = Str(r, 1) });
        return list;
    }

    /// <summary>
    /// Replaces all field mappings: the table is emptied, then each pair is inserted. If a
    /// FieldName repeats, the last tag given is the one kept.
    /// </summary>
    public void SaveTemplateFields(IEnumerable<TemplateFieldMap> fields)
    {
        using var conn = Open();
        using var tx = conn.BeginTransaction();
        Execute(conn, "DELETE FROM TemplateField;");
        foreach (var f in fields)
            Execute(conn, "INSERT OR REPLACE INTO TemplateField (FieldName, Tag) VALUES (@f, @t);",
                ("@f", f.FieldName), ("@t", f.Tag));
        tx.Commit();
    }
}
