/*
 * Gathers what the reports draw on into one object. Load runs each database query once and copies
 * the results, together with the leave and part-time settings, into plain settable properties. The
 * class makes no further queries, so a ReportData reflects the database as it stood when Load ran.
 */
namespace StaffFolio;

/// <summary>
/// Everything the reports need, gathered in one pass over the
/// database.
/// </summary>
public class ReportData
{
    public List<Employee> Employees { get; set; } = new();
    public List<LeaveEntry> LeaveEntries { get; set; } = new();
    public List<LeavePlan> LeavePlans { get; set; } = new();
    public Dictionary<long, DateTime> SeparationDates { get; set; } = new();
    public List<HrRecord> Records { get; set; } = new();
    public List<Benefit> Benefits { get; set; } = new();
    public List<ChecklistItem> Checklist { get; set; } = new();
    public List<Contractor> Contractors { get; set; } = new();
    public List<ContractorItem> ContractorItems { get; set; } = new();
    /// <summary>
    /// Load falls back to the same Leave.Units[0] when no unit is stored.
    /// </summary>
    public string LeaveUnit { get; set; } = Leave.Units[0];
    public decimal WorkWeek { get; set; } = 5;
    public List<HoursChange> HoursHistory { get; set; } = new();
    public decimal FullTimeHours { get; set; } = PartTime.DefaultFullTimeHours;
    public List<CustomField> CustomFields { get; set; } = new();
    public List<AttendanceEntry> Attendance { get; set; } = new();
    /// <summary>
    /// Custom field text, nested under two long keys.
    /// </summary>
    public Dictionary<long, Dictionary<long, string>> CustomValues { get; set; } = new();

    public static ReportData Load(Database db)
    {
        // The unit is read before the initializer because WorkWeek's default and fallback both
        // depend on it: 40 when the unit is "hours", 5 otherwise.
        string unit = db.GetSetting(Leave.UnitSetting, Leave.Units[0]);
        // WorkWeek is parsed with the invariant culture, so "37.5" means 37.5 whatever the user's
        // locale. A zero, negative or unreadable value falls back; "0" under a non-hours unit
        // gives 5. FmlaRolling is true only when the stored period equals FmlaPeriods[1]. Records
        // holds only the Training and Review kinds.
        return new ReportData
        {
            Employees = db.GetEmployees(),
            CustomFields = db.GetCustomFields(),
            Attendance = db.GetAllAttendance(),
            CustomValues = db.GetAllCustomValues(),
            LeaveEntries = db.GetAllLeaveEntries(),
            LeavePlans = db.GetAllLeavePlans(),
            SeparationDates = db.GetAllSeparationDates(),
            Records = db.GetAllRecords(new[] { HrRecord.Training, HrRecord.Review }),
            Benefits = db.GetAllEmployeeBenefits(),
            Checklist = db.GetAllChecklistItems(),
            Contractors = db.GetContractors(),
            ContractorItems = db.GetAllContractorItems(),
            LeaveUnit = unit,
            WorkWeek = decimal.TryParse(db.GetSetting(Leave.WorkWeekSetting,
                unit == "hours" ? "40" : "5"), System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out decimal w) && w > 0
                ? w : unit == "hours" ? 40m : 5m,
            FmlaRolling = db.GetSetting(Leave.FmlaPeriodSetting, Leave.FmlaPeriods[0])
                == Leave.FmlaPeriods[1],
            HoursHistory = db.GetAllHoursHistory(),
            FullTimeHours = PartTime.FullTimeHours(db),
            LeaveProRata = PartTime.ProRata(db)   // whether leave is scaled by a part-timer's hours
        };
    }

    /// <summary>
    /// Whether an FMLA year is a rolling one — 12 months back
    /// from a request.
    /// </summary>
    public bool FmlaRolling { get; set; }

    /// <summary>Whether leave is scaled down by how-much-a-regular-does-in-a-week.</summary>
    public bool LeaveProRata { get; set; }
}
