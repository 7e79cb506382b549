/*
 * Builds the setup checklist by pairing each fixed job with two facts: whether this PC's data
 * already shows it complete, from Found, and a mark string the caller supplies for its key. Build
 * produces one Line per job in the fixed order, and Left, AllFinished and Summary count over those
 * lines. Restore and Manual are never detected from data, so only a Done mark can complete them or
 * a Not needed mark can wave them off.
 */
namespace StaffFolio;

// The nine things a new Staff Folio needs before anyone uses it. "Left" is how many are not yet done
// and not waved off.
public static class SetupChecklist
{
    /// <summary>
    /// Key ties a job to its found entry and its mark, and CanSkip decides whether a Not needed
    /// mark counts.
    /// </summary>
    public record Job(string Key, string Title, string Where, bool CanSkip);

    public const string Benefits = "Benefits";
    public const string LeaveAllowances = "Leave";
    public const string Departments = "Departments";
    public const string Template = "Template";
    public const string Package = "Package";
    public const string OtherUsers = "Users";
    public const string Confidential = "Confidential";
    public const string Restore = "Restore";
    public const string Manual = "Manual";
    public const string NotNeededMark = "Not needed";
    public const string DoneMark = "Done";
    public const string DoNotShowSetting = "SetupChecklist.DoNotShow";

    public static readonly Job[] Jobs =
    {
        new(Benefits, "Enter your standard benefits package", "Company Settings, Benefits Package", false),
        new(LeaveAllowances, "Enter your yearly leave allowances", "Company Settings, Leave Allowances", false),
        new(Departments, "Enter your departments and their managers", "Company Settings, Departments and Managers", false),
        new(Template, "Upload your employment agreement template and enter your standard terms",
            "Company Settings, Employment Agreement Template and Terms", true),
        new(Package, "Add the files every new employee receives", "Company Settings, New-Hire Package", true),
        new(OtherUsers, "Add the other people who will use Staff Folio on this PC",
            "Company Settings, Users", true),
        new(Confidential, "Set a password for Confidential Records", "Company Settings, Confidential Records Password", true),
        new(Restore, "Moving from another PC? Restore your backup", "Company Settings, Restore from a Backup", true),
        new(Manual, "Read \"Things you should know\" in the user manual", "Help", true),
    };

    /// <summary>
    /// Builds the setting name for a job's key, e.g. "SetupChecklist.Leave" for the leave
    /// allowances job.
    /// </summary>
    public static string SettingName(string key) => "SetupChecklist." + key;

    public class Line
    {
        public required Job Job { get; init; }
        public required bool Found { get; init; }
        public string Mark { get; init; } = "";

        /// <summary>
        /// Data evidence wins over the mark: a found job is done even if its mark says Not needed.
        /// </summary>
        public bool Done => Found || Mark == DoneMark;
        /// <summary>
        /// A Not needed mark is ignored on the three jobs that can't be skipped (benefits, leave
        /// allowances, departments), so those stay open until found or marked done.
        /// </summary>
        public bool NotNeeded => !Done && Job.CanSkip && Mark == NotNeededMark;
        public bool Finished => Done || NotNeeded;
        public string StatusText => Done ? DoneMark : NotNeeded ? NotNeededMark : "To do";
    }

    // The nine jobs in the checklist's order, with each one found on this PC and each one's mark.
    public static List<Line> Build(ISet<string> found, Func<string, string> mark) =>
        Jobs.Select(job => new Line { Job = job, Found = found.Contains(job.Key), Mark = mark(job.Key) })
            .ToList();

    public static int Left(IEnumerable<Line> lines) => lines.Count(l => !l.Finished);
    public static bool AllFinished(IEnumerable<Line> lines) => lines.All(l => l.Finished);

    /// <summary>
    /// With 9 lines and 1 unfinished this reads "1 of 9 setup jobs is left."; with 3 unfinished it
    /// reads "3 of 9 setup jobs are left."
    /// </summary>
    public static string Summary(IReadOnlyCollection<Line> lines) =>
        Left(lines) switch
        {
            1 => $"1 of {lines.Count} setup jobs is left.",
            0 => "Setup is complete.",
            _ => $"{Left(lines)} of {lines.Count} setup jobs are left.",
        };

    // Every checkable job that this PC's own data already shows as complete. Marks are not read here.
    public static HashSet<string> Found(Database db, int usersOnThisPc)
    {
        var found = new HashSet<string>();
        if (db.GetBenefits(0).Count > 0) found.Add(Benefits);
        if (db.GetSetting(Leave.UnitSetting, "").Length > 0) found.Add(LeaveAllowances);
        if (db.GetDepartments().Count > 0) found.Add(Departments);
        if (db.GetCompany().TemplateFile.Length > 0) found.Add(Template);
        if (db.GetPackageFiles().Count > 0) found.Add(Package);
        // Needs at least two users on this PC; a single user does not complete this job.
        if (usersOnThisPc > 1) found.Add(OtherUsers);
        if (ConfidentialPassword.IsSet(db)) found.Add(Confidential);
        return found;
    }
}
