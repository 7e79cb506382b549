namespace StaffFolio;

/// Things that belong on a person's file: reviews, corrective actions, training,
/// equipment, all four kinds in one record type.
public class HrRecord
{
    /// <summary>
    /// Kind holds one of these four strings; StatusText is empty for Review and Discipline.
    /// </summary>
    public const string Review = "Review";
    public const string Discipline = "Discipline";
    public const string Training = "Training";
    public const string Equipment = "Equipment";

    public long Id { get; set; }
    public long EmployeeId { get; set; }
    public string Kind { get; set; } = Review;
    public string Title { get; set; } = "";
    public DateTime? Date { get; set; }
    /// <summary>
    /// For training this is the expiry date; for equipment the return date, with null meaning not
    /// yet returned.
    /// </summary>
    public DateTime? Date2 { get; set; }
    public string Category { get; set; } = "";
    public string Person { get; set; } = "";
    public string Reference { get; set; } = "";
    public string Detail { get; set; } = "";

    public string DateText => Date?.ToShortDateString() ?? "";
    public string Date2Text => Date2?.ToShortDateString() ?? "";

    /// The column that catches the eye on the list: expiry for training, and
    /// a plain word for equipment.
    public string StatusText => Kind switch
    {
        Training => HrRecords.ExpiryText(Date2, DateTime.Today),
        Equipment => Date2 is null ? "Not returned" : "Returned",
        _ => "",
    };
}
