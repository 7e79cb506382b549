/*
 * Data classes for job openings and their applicants. New records default to today's date, with an
 * opening set to Open and an applicant at the first stage. Computed properties supply the text
 * shown in lists.
 */
namespace StaffFolio;

public class Opening
{
    public long Id { get; set; }
    public string Title { get; set; } = "";
    public string Department { get; set; } = "";
    public string Status { get; set; } = Applicants.Open;
    /// <summary>
    /// DateTime.Today is read when each object is created.
    /// </summary>
    public DateTime? DateOpened { get; set; } = DateTime.Today;
    public DateTime? DateClosed { get; set; }
    public string Note { get; set; } = "";
    public int ApplicantCount { get; set; }

    public string DisplayName => Title;
    /// <summary>
    /// Empty parts are skipped, so with no department, status Open and one applicant this gives
    /// "Open   ·   1 applicant".
    /// </summary>
    public string Subtitle => string.Join("   ·   ",
        new[] { Department, Status, ApplicantCount == 1 ? "1 applicant" : $"{ApplicantCount} applicants" }
            .Where(x => x.Length > 0));
}

public class Applicant
{
    public long Id { get; set; }
    public long OpeningId { get; set; }
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Address1 { get; set; } = "";
    public string Address2 { get; set; } = "";
    public string City { get; set; } = "";
    public string State { get; set; } = "";
    public string Zip { get; set; } = "";
    public string Source { get; set; } = "";
    public DateTime? DateApplied { get; set; } = DateTime.Today;
    public string Stage { get; set; } = Applicants.Stages[0];
    public string Note { get; set; } = "";

    /// <summary>Set when this applicant has been hired and converted to an employee.</summary>
    public long? EmployeeId { get; set; }

    public string Name => LastName + ", " + FirstName;
    public string DateAppliedText => DateApplied?.ToShortDateString() ?? "";
    /// <summary>
    /// Shows "Yes" once EmployeeId is set, and blank otherwise.
    /// </summary>
    public string HiredText => EmployeeId is null ? "" : "Yes";
}
