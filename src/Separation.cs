/*
 * One person's separation details. SeparationDate defaults to the day the object is created, and
 * the other dates stay null until set.
 */
namespace StaffFolio;

/// One person's leaving, as kept on their record.
public class Separation
{
    public long EmployeeId { get; set; }
    public DateTime SeparationDate { get; set; } = DateTime.Today;
    public DateTime? NoticeDate { get; set; }
    public DateTime? LastDayWorked { get; set; }
    public DateTime? FinalPayDate { get; set; }
    public string Type { get; set; } = "";
    public string Reason { get; set; } = "";
    public string Rehire { get; set; } = "";
    public string Note { get; set; } = "";
    public DateTime? ExitInterviewDate { get; set; }
}
