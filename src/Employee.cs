/*
 * Plain record types for an employee and their pay rates, benefits, checklist items and documents,
 * plus the fixed choice lists they draw from. Child records point back to their employee by id:
 * PayRate, ChecklistItem and EmployeeDocument through EmployeeId, and Benefit through OwnerId. The
 * read-only Text properties format dates, money and periods for display, and most of them give ""
 * when the value is missing. Benefit.ForEmployee turns a plan into a per-employee copy, using
 * Choices.BenefitStatuses for its starting status.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace StaffFolio;

public class Employee
{
    public long Id { get; set; }
    public string EmployeeNumber { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string MiddleName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string PreferredName { get; set; } = "";
    public string Address1 { get; set; } = "";
    public string Address2 { get; set; } = "";
    public string City { get; set; } = "";
    public string State { get; set; } = "";
    public string Zip { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Email { get; set; } = "";
    public DateTime? DateOfBirth { get; set; }
    public string Emergency1Name { get; set; } = "";
    public string Emergency1Relationship { get; set; } = "";
    public string Emergency1Phone { get; set; } = "";
    public string Emergency2Name { get; set; } = "";
    public string Emergency2Relationship { get; set; } = "";
    public string Emergency2Phone { get; set; } = "";
    public string Position { get; set; } = "";
    public string Department { get; set; } = "";
    /// <summary>
    /// Defaults to "Active", the same spelling as Choices.Statuses[0] and the one status that
    /// Subtitle leaves out.
    /// </summary>
    public string Status { get; set; } = "Active";
    public DateTime? HireDate { get; set; }
    public string EmploymentType { get; set; } = "";
    public string Classification { get; set; } = "";
    public string JobCategory { get; set; } = "";
    /// <summary>
    /// When this is null, Benefit.ForEmployee never marks a plan "Not eligible" on hours, even if
    /// the plan has a minimum.
    /// </summary>
    public decimal? HoursPerWeek { get; set; }

    /// <summary>
    /// Only a getter, so the dictionary itself is never replaced; callers add, change and remove
    /// entries in place.
    /// </summary>
    public Dictionary<long, string> CustomValues { get; } = new();

    /// <summary>
    /// Last name first, so "Lee" and "Ana" give "Lee, Ana"; with both names empty it is just ", ".
    /// </summary>
    public string DisplayName => LastName + ", " + FirstName;
    /// <summary>
    /// Empty position or department is dropped, and Status is appended only when it isn't "Active".
    /// For example, Position "Clerk", Department "" and Status "On Leave" give "Clerk  ·  On
    /// Leave", while an active employee with neither field set gives "".
    /// </summary>
    public string Subtitle => string.Join("  ·  ",
        new[] { Position, Department }.Where(s => s.Length > 0)
        .Concat(Status != "Active" ? new[] { Status } : Array.Empty<string>()));
    /// <summary>
    /// One space-separated string of the name, number, position and department fields, so a single
    /// text match covers them all; empty fields leave extra spaces.
    /// </summary>
    public string SearchText =>
        $"{FirstName} {LastName} {PreferredName} {EmployeeNumber} {Position} {Department}";
}

public class PayRate
{
    public long Id { get; set; }
    public long EmployeeId { get; set; }
    /// <summary>
    /// Set to today's date when the object is created, not when it is saved.
    /// </summary>
    public DateTime EffectiveDate { get; set; } = DateTime.Today;
    public decimal Amount { get; set; }
    /// <summary>
    /// Matches Choices.PayTypes[0].
    /// </summary>
    public string PayType { get; set; } = "Hourly";
    public string Note { get; set; } = "";

    public string EffectiveDateText => EffectiveDate.ToShortDateString();
    /// <summary>
    /// "C2" uses the current culture's currency format with two decimals, so 12.5 shows as "$12.50"
    /// under en-US.
    /// </summary>
    public string AmountText => Amount.ToString("C2");
}

public class Benefit
{
    public long Id { get; set; }
    public long OwnerId { get; set; }
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public string Status { get; set; } = "";
    public DateTime? EligibilityDate { get; set; }
    public DateTime? EnrollmentDate { get; set; }
    public string Coverage { get; set; } = "";
    public decimal? EmployerCost { get; set; }
    public decimal? EmployeeCost { get; set; }
    public string CostPer { get; set; } = "";
    /// <summary>
    /// Number of days after the hire date; ForEmployee adds it to HireDate to get EligibilityDate.
    /// </summary>
    public int? WaitingDays { get; set; }
    /// <summary>
    /// Compared with Employee.HoursPerWeek; only a value below this makes ForEmployee set "Not
    /// eligible".
    /// </summary>
    public decimal? MinHours { get; set; }
    public string Note { get; set; } = "";

    /// <summary>
    /// Empty when no minimum is set; otherwise the number is formatted by Leave.Number.
    /// </summary>
    public string MinHoursText => MinHours is { } m ? Leave.Number(m) : "";
    public string EligibilityDateText => EligibilityDate?.ToShortDateString() ?? "";
    public string EnrollmentDateText => EnrollmentDate?.ToShortDateString() ?? "";
    public string EmployerCostText => CostText(EmployerCost);
    public string EmployeeCostText => CostText(EmployeeCost);
    /// <summary>
    /// 0 and 1 get their own wording; any other value is spelled out, so 30 gives "30 days after
    /// hire".
    /// </summary>
    public string WaitingText => WaitingDays switch
    {
        null => "",
        0 => "From hire date",
        1 => "1 day after hire",
        var d => $"{d} days after hire",
    };

    /// <summary>
    /// The period is appended only when one is set, so 25 with "per month" gives "$25.00 per month"
    /// under en-US. A null cost gives "" even when CostPer is filled.
    /// </summary>
    private string CostText(decimal? cost) => cost is { } c
        ? c.ToString("C2") + (CostPer.Length > 0 ? " " + CostPer : "") : "";

    /// <summary>A copy of this plan for an employee — eligibility is worked out from their
    /// hours and hire date.</summary>
    public Benefit ForEmployee(Employee emp) => new()
    {
        OwnerId = emp.Id,
        Name = Name,
        Category = Category,
        // A plan with a minimum-hours rule they don't meet is "not eligible" outright.
        Status = MinHours is { } min && emp.HoursPerWeek is { } hrs && hrs < min
            ? "Not eligible" : Choices.BenefitStatuses[0],
        // The waiting period dates from the hire date.
        EligibilityDate = WaitingDays is { } w && emp.HireDate is { } hired ? hired.AddDays(w) : null,
        Coverage = Coverage,
        EmployerCost = EmployerCost,
        EmployeeCost = EmployeeCost,
        CostPer = CostPer,
        Note = Note,
    };
}

public class ChecklistItem
{
    public long Id { get; set; }
    public long EmployeeId { get; set; }
    public string Name { get; set; } = "";
    public bool IsStandard { get; set; }
    /// <summary>Null ⇒ not done.</summary>
    public DateTime? DateCompleted { get; set; }
    public string Note { get; set; } = "";

    /// <summary>
    /// Depends only on whether DateCompleted has a value.
    /// </summary>
    public string StatusText => DateCompleted.HasValue ? "Completed" : "Not done";
    public string DateCompletedText => DateCompleted?.ToShortDateString() ?? "";
}

public class EmployeeDocument
{
    public long Id { get; set; }
    public long EmployeeId { get; set; }
    /// <summary>General or Confidential.</summary>
    public string Section { get; set; } = General;
    public string Category { get; set; } = "";
    public string Title { get; set; } = "";
    public string StoredPath { get; set; } = "";
    public string OriginalName { get; set; } = "";
    /// <summary>
    /// Defaults to today's date when the object is created.
    /// </summary>
    public DateTime DateAdded { get; set; } = DateTime.Today;
    public string Note { get; set; } = "";

    /// <summary>
    /// Section holds one of these two values and starts as General; the category lists
    /// GeneralDocumentTypes and ConfidentialDocumentTypes match these two sections.
    /// </summary>
    public const string General = "General";
    public const string Confidential = "Confidential";

    public string DateAddedText => DateAdded.ToShortDateString();
}

public static class Choices
{
    /// <summary>
    /// Shared constants so that the document type lists and other code use the exact same spelling.
    /// </summary>
    public const string AgreementType = "Employment agreement";
    /// <summary>What the agreement approval record itself shows under.</summary>
    public const string ApprovalFormType = "Agreement approval";
    /// <summary>Title of the saved start-of-employment form for a new hire.</summary>
    public const string NewHireFormType = "New-hire form";
    public static readonly string[] StandardChecklist =
        { "Form I-9", "Form W-4", "Offer letter", "Handbook acknowledgment" };
    public static readonly string[] GeneralDocumentTypes =
    {
        "Offer letter", AgreementType, "Form W-4", "Handbook acknowledgment",
        NewHireFormType, ApprovalFormType, "Other",
    };
    public static readonly string[] ConfidentialDocumentTypes =
        { "Form I-9", "Medical record", "Other confidential" };
    public static readonly string[] BenefitCategories =
        { "Insurance", "Retirement and ownership", "Spending accounts", "Paid time off", "Other" };
    /// <summary>
    /// Order matters: ForEmployee uses index 0, "Not enrolled", as the starting status, and "Not
    /// eligible" must match the literal used there.
    /// </summary>
    public static readonly string[] BenefitStatuses =
        { "Not enrolled", "Enrolled", "Waived", "Not eligible" };
    /// <summary>
    /// Period words that Benefit.CostText appends after a cost.
    /// </summary>
    public static readonly string[] CostPeriods = { "per month", "per pay period", "per year" };
    /// <summary>Common plans, each with its category.</summary>
    public static readonly (string Name, string Category)[] CommonBenefits =
    {
        ("Health insurance", "Insurance"),
        ("Dental insurance", "Insurance"),
        ("Vision insurance", "Insurance"),
        ("Life insurance", "Insurance"),
        ("Accidental death insurance", "Insurance"),
        ("Short-term disability", "Insurance"),
        ("Long-term disability", "Insurance"),
        ("401(k)", "Retirement and ownership"),
        ("Pension", "Retirement and ownership"),
        ("Other retirement plan", "Retirement and ownership"),
        ("Employee stock option plan", "Retirement and ownership"),
        ("Profit sharing", "Retirement and ownership"),
        ("Health savings account (HSA)", "Spending accounts"),
        ("Flexible spending account (FSA)", "Spending accounts"),
        ("Commuter or parking", "Spending accounts"),
        ("Paid time off (PTO)", "Paid time off"),
        ("Vacation", "Paid time off"),
        ("Sick leave", "Paid time off"),
        ("Paid holidays", "Paid time off"),
        ("Parental leave", "Paid time off"),
        ("Bereavement leave", "Paid time off"),
        ("Tuition reimbursement", "Other"),
        ("Employee assistance program", "Other"),
        ("Wellness", "Other"),
        ("Phone allowance", "Other"),
        ("Vehicle or mileage allowance", "Other"),
        ("Relocation", "Other"),
    };
    /// <summary>
    /// The first entry matches Employee.Status's default.
    /// </summary>
    public static readonly string[] Statuses = { "Active", "On Leave", "Terminated" };
    /// <summary>
    /// The leading "" stands for "not set" and matches Employee's empty default; Classifications
    /// follows the same pattern.
    /// </summary>
    public static readonly string[] EmploymentTypes = { "", "Full-time", "Part-time", "Temporary", "Seasonal" };
    public static readonly string[] Classifications = { "", "Exempt", "Non-exempt" };
    /// <summary>
    /// The first entry matches PayRate.PayType's default.
    /// </summary>
    public static readonly string[] PayTypes = { "Hourly", "Salary (per year)" };
}
