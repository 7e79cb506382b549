// HR records: a label, choice list and validity rule for each kind of entry.
//
// The add and edit record window labels its fields by the kind of record: the text of each label, the list of suggestions, and whether a field
// is required all depend on the kind. Pure, so the choices are tested.

namespace StaffFolio;

/// <summary>The fields of the add and edit record window for one kind.</summary>
/// <remarks>A null label hides the field.</remarks>
public record RecordLabels(
    string WindowTitle, string Title, bool TitleRequired, string? Category, string? Person, string? Reference, string Date, bool DateRequired,
    string? Date2, string Detail, string[]? Suggestions);

/// <summary>
/// Any kind not matched below, including null or an unknown name, gets the Performance Review
/// labels.
/// </summary>
public static class HrRecords
{
    /// <summary>Days before an expiry date that it is shown as coming up.</summary>
    public const int ExpiryWarningDays = 60;

    /// <summary>The labels and suggestions for one kind.</summary>
    public static RecordLabels For(string kind) => kind switch
    {
        "Discipline" => new("Discipline Record", "Reason *", true, "Type of action  (choose one, or type your own)", "Issued by", null,
            "Date *", true, "Follow-up date", "Details and action taken", ["Verbal warning", "Written warning", "Final written warning", "Suspension", "Other"]),

        "Training" => new("Training or Certification", "Training or certification *", true, null, "Provider", "Certificate or license number",
            "Date completed", false, "Expiration date  (empty if none)", "Note", []),

        "Equipment" => new("Equipment Issued", "Item *", true, null, null, "Serial or asset number", "Date issued *", true, "Date returned", "Note", []),

        _ => new("Performance Review", "Period reviewed  (for example 2026)", false, "Overall rating  (type your own wording)", "Reviewed by", null,
            "Review date *", true, "Next review due", "Summary", [])
    };

    /// <summary>The wording of an expiry date: when it comes up, or that it has passed.</summary>
    public static string ExpiryText(DateTime? expires, DateTime today)
    {
        // With no date the text is empty rather than "Current".
        if (expires is null) return "";
        // Both dates are cut to midnight, so the time of day never changes the count. Something
        // expiring early tomorrow, checked late today, is 1 day away.
        var days = (expires.Value.Date - today.Date).Days;
        // A date exactly ExpiryWarningDays away still reads "Expires in 60 days", and 61 days away
        // reads "Current".
        return days < 0 ? "Expired"
            : days == 0 ? "Expires today"
            : days <= ExpiryWarningDays ? $"Expires in {days} day{(days == 1 ? "" : "s")}"
            : "Current";
    }

    /// <summary>The reasons an employee leaves.</summary>
    public static readonly string[] SeparationTypes = ["Resignation", "Termination", "Layoff", "Retirement", "End of contract", "Other"];

    /// <summary>Whether a departed employee is welcome back, empty when not recorded.</summary>
    public static readonly string[] RehireChoices = ["", "Yes", "No"];
}
