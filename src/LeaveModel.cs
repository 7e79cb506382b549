namespace StaffFolio;

// One kind of leave an employee is owed, and how much the year gives.
public class LeavePlan
{
    public long OwnerId { get; set; }
    public string LeaveType { get; set; } = "";
    /// <summary>
    /// A new plan starts with the first method in Leave.Methods.
    /// </summary>
    public string Method { get; set; } = Leave.Methods[0];
    public decimal? YearlyAmount { get; set; }
}

// One line of leave: a day off, or a correction to the balance in either direction.
public class LeaveEntry
{
    public const string Taken = "Taken";
    public const string Adjustment = "Adjustment";

    public long Id { get; set; }
    public long EmployeeId { get; set; }
    public string LeaveType { get; set; } = "";
    public string Kind { get; set; } = Taken;            // Taken, or Adjustment.
    public DateTime StartDate { get; set; } = DateTime.Today;
    public DateTime? EndDate { get; set; }               // Null for one day.
    public decimal Amount { get; set; }                  // Amount used, or a signed adjustment.
    public bool CountsAsFmla { get; set; }
    public string Note { get; set; } = "";

    /// <summary>
    /// An end date equal to the start date shows as a single date.
    /// </summary>
    public string DatesText => EndDate is { } e && e != StartDate
        ? $"{StartDate.ToShortDateString()} to {e.ToShortDateString()}"
        : StartDate.ToShortDateString();

    /// <summary>
    /// Only positive adjustments get a "+". Taken amounts show no sign.
    /// </summary>
    public string AmountText => Kind == Adjustment && Amount > 0 ? "+" + Leave.Number(Amount) : Leave.Number(Amount);

    /// <summary>
    /// The FMLA type itself shows "Unpaid". Other types show "Yes" only when counted toward FMLA.
    /// </summary>
    public string FmlaText => LeaveType == Leave.Fmla ? "Unpaid" : (CountsAsFmla ? "Yes" : "");
}

// Amount used against the amount given, for one kind of leave.
public class LeaveBalance
{
    public string LeaveType { get; set; } = "";
    public string Allowance { get; set; } = "";
    public string Accrued { get; set; } = "";
    public string Adjustments { get; set; } = "";
    public string Used { get; set; } = "";
    public string Remaining { get; set; } = "";
    /// <summary>
    /// The other fields are display text. This is the figure to compute with.
    /// </summary>
    public decimal RemainingAmount { get; set; }
}

// How much protected leave is left.
public record FmlaBalance(decimal Entitlement, decimal Used, decimal PaidAlongside, decimal Remaining, decimal WorkWeek);
