namespace StaffFolio;

/// <summary>
/// The fillable PDF forms other than the new-hire form: a time-off request, a personal
/// details update and a review acknowledgment. Each is made like the new-hire form, is
/// filled in by the employee in their own PDF reader, and comes back as a plain attachment.
///
/// Each kind carries the hidden field <see cref="MarkerField"/> with a value of its own,
/// which is how a returned file is known as one of these forms, and as which.
/// </summary>
public static class OtherForms
{
    /// <summary>The hidden field that marks a form, as on the new-hire form.</summary>
    private const string MarkerField = "sf_form";

    /// <summary>The kinds of form, as they are shown.</summary>
    public static readonly string[] Kinds = { "Time-off request", "Personal details update", "Review acknowledgment" };

    /// <summary>
    /// One per kind, in the order of Kinds. Read returns null unless the marker matches one
    /// exactly, so changing one stops forms already sent from being recognised.
    /// </summary>
    private static readonly string[] MarkerValues =
        { "StaffFolio Time-off Request 1", "StaffFolio Personal Details Update 1", "StaffFolio Review Acknowledgment 1" };

    /// <summary>The form's title, for its heading and its file name.</summary>
    private static readonly string[] Titles =
        { "Time-Off Request Form", "Personal Details Update Form", "Review Acknowledgment Form" };

    /// <summary>The boxes of a details update, by the employee detail each one changes.</summary>
    private static readonly (string Key, string Box)[] DetailBoxes =
    {
        ("Phone", "sf_phone"), ("Email", "sf_email"), ("Address1", "sf_address1"), ("Address2", "sf_address2"),
        ("City", "sf_city"), ("State", "sf_state"), ("Zip", "sf_zip"),
        ("Emergency1Name", "sf_ec1_name"), ("Emergency1Relationship", "sf_ec1_relationship"), ("Emergency1Phone", "sf_ec1_phone"),
        ("Emergency2Name", "sf_ec2_name"), ("Emergency2Relationship", "sf_ec2_relationship"), ("Emergency2Phone", "sf_ec2_phone"),
    };

    /// <summary>An unknown kind is taken as the review acknowledgment, as the import does.</summary>
    private static int IndexOf(string kind) => Array.IndexOf(Kinds, kind) is var i && i >= 0 ? i : Kinds.Length - 1;

    public static string FileName(string kind) => Titles[IndexOf(kind)];

    /// <summary>The settings name the message for this kind is kept under.</summary>
    public static string MessageSetting(string kind) => Titles[IndexOf(kind)].Replace(" ", "").Replace("-", "") + "Message";

    /// <summary>The message used when none has been written for this kind. Always the same text for a kind.</summary>
    public static string DefaultMessage(string kind, Company company) =>
        "Please fill in the attached " + Kinds[IndexOf(kind)].ToLowerInvariant() + " form on a computer or tablet and save it. " +
        (company.HrEmail.Trim().Length > 0
            ? "Then email the saved form to " + company.HrEmail.Trim() + "."
            : "Then return the saved form to us.");

    public static string Subject(string kind, Company company) =>
        company.Name + ": your " + Kinds[IndexOf(kind)].ToLowerInvariant() + " form";

    /// <summary>The email body, with its greeting and signature, as for the new-hire form.</summary>
    public static string Body(string message, Company company, string firstName) =>
        IncomingForms.Body(message, company, firstName);

    /// <summary>The name boxes filled in, for a form emailed to one employee.</summary>
    public static IReadOnlyDictionary<string, string> NameValues(Employee e) => new Dictionary<string, string>
    {
        ["sf_first_name"] = e.FirstName,
        ["sf_last_name"] = e.LastName,
    };

    /// <summary>
    /// Write a blank form of this kind. The time off is asked for in the company's leave unit.
    /// <paramref name="values"/>, when given, prefills the boxes.
    /// </summary>
    public static void Create(string kind, string path, Company company, string leaveUnit,
        IReadOnlyDictionary<string, string>? values = null)
    {
        int index = IndexOf(kind);
        var form = new FormPdf();

        form.Line(Titles[index], bold: true, size: 20, space: 20, color: FormPdf.Navy);
        form.Line(company.Name, size: 12, space: 24);
        form.Line("Please fill in the boxes below, then save this form.", size: 10.5, space: 14);
        if (company.HrEmail.Length > 0)
        {
            string who = company.HrContact.Length > 0 ? $"{company.HrContact}, {company.HrEmail}" : company.HrEmail;
            form.Line($"Email the saved form to: {who}", bold: true, size: 10.5, space: 14);
            // Must come right after the Line it belongs to.
            form.EmailLinkOnLastLine(company.HrEmail, 14);
        }
        else
        {
            string who = company.HrContact.Length > 0 ? company.HrContact : "your HR representative";
            form.Line($"Return the saved form to {who}.", size: 10.5, space: 14);
        }
        form.Rule();

        form.Section("Your name");
        form.Row(("sf_first_name", "First name"), ("sf_last_name", "Last name"));

        // These field names are the keys the readers below look up.
        switch (index)
        {
            case 0:
                form.Section("The time off");
                form.Row(("sf_leave_type", "Type of leave (" + string.Join(", ", Leave.PaidTypes) + ")"),
                    ("sf_amount", $"How much, in {leaveUnit}"));
                form.Row(("sf_first_day", "First day (MM/DD/YYYY)"), ("sf_last_day", "Last day (MM/DD/YYYY)"));
                form.LargeBox("sf_note", "Reason or note", 60);
                form.Row(("sf_signed_date", "Today's date (MM/DD/YYYY)"));
                break;
            case 1:
                form.Section("Your new details (fill in only what has changed)");
                form.Row(("sf_phone", "Phone"), ("sf_email", "Personal email"));
                form.Row(("sf_address1", "Address line 1"), ("sf_address2", "Address line 2"));
                form.Row(("sf_city", "City"), ("sf_state", "State"));
                form.Row(("sf_zip", "ZIP"), ("sf_signed_date", "Today's date (MM/DD/YYYY)"));
                form.Section("Emergency contact 1");
                form.Row(("sf_ec1_name", "Name"), ("sf_ec1_relationship", "Relationship to you"));
                form.Row(("sf_ec1_phone", "Phone"));
                form.Section("Emergency contact 2");
                form.Row(("sf_ec2_name", "Name"), ("sf_ec2_relationship", "Relationship to you"));
                form.Row(("sf_ec2_phone", "Phone"));
                break;
            default:
                form.Section("Your review");
                form.Line("Typing your name and the date acknowledges that you have received your review.", size: 10.5);
                form.Row(("sf_review_date", "Date of the review (MM/DD/YYYY)"), ("sf_signed_date", "Today's date (MM/DD/YYYY)"));
                form.LargeBox("sf_comments", "Your comments", 100);
                break;
        }

        // The marker that says which Staff Folio form this is.
        form.Hidden(MarkerField, MarkerValues[index]);
        form.Footer("Staff Folio " + Kinds[index].ToLowerInvariant() + " form");
        form.Save(path, values);
    }

    /// <summary>
    /// Read a returned form. Null when the file is not one of these forms, a new-hire form
    /// included. Read errors go to the caller.
    /// </summary>
    public static Answers? Read(string path)
    {
        Dictionary<string, string>? answers = FormPdf.ReadAnswers(path);
        if (answers is null || !answers.TryGetValue(MarkerField, out string? mark)) return null;
        int index = Array.IndexOf(MarkerValues, mark);
        return index < 0 ? null : new Answers(Kinds[index], answers);
    }

    /// <summary>What a returned form says, box by box.</summary>
    public class Answers
    {
        private readonly Dictionary<string, string> _boxes;

        public Answers(string kind, Dictionary<string, string> boxes)
        {
            Kind = kind;
            _boxes = boxes;
        }

        public string Kind { get; }
        public string First => Get("sf_first_name");
        public string Last => Get("sf_last_name");

        /// <summary>A first or a last name is enough.</summary>
        public bool HasName => First.Length > 0 || Last.Length > 0;

        /// <summary>What was typed in a box, or "" for a box that is not there.</summary>
        public string Get(string name) => _boxes.TryGetValue(name, out string? value) ? value : "";
    }

    /// <summary>The employee with exactly the form's first and last name, ignoring case.</summary>
    public static Employee? FindEmployee(Answers answers, IEnumerable<Employee> all) =>
        all.FirstOrDefault(e => string.Equals(e.FirstName.Trim(), answers.First, StringComparison.OrdinalIgnoreCase)
                                && string.Equals(e.LastName.Trim(), answers.Last, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The leave taken that a time-off request asks for. What cannot be read becomes an
    /// issue to check, and the entry keeps a usable value in its place.
    /// </summary>
    public static (LeaveEntry Entry, List<string> Issues) ToLeaveEntry(Answers answers, long employeeId)
    {
        var issues = new List<string>();
        var entry = new LeaveEntry { EmployeeId = employeeId, Kind = LeaveEntry.Taken, Note = answers.Get("sf_note") };

        string type = answers.Get("sf_leave_type");
        string? matched = CustomFields.MatchChoice(Leave.PaidTypes, type);
        entry.LeaveType = matched ?? Leave.PaidTypes[0];
        if (matched is null)
            issues.Add($"Type of leave: \"{type}\" is not one of {string.Join(", ", Leave.PaidTypes)}, so {entry.LeaveType} is shown.");

        string first = answers.Get("sf_first_day");
        if (FormPdf.ParseDate(first) is { } start) entry.StartDate = start.Date;
        else issues.Add($"First day: \"{first}\" is not a date Staff Folio can read, so today is shown.");

        string last = answers.Get("sf_last_day");
        if (last.Length > 0)
        {
            if (FormPdf.ParseDate(last) is { } end && end.Date >= entry.StartDate) entry.EndDate = end.Date;
            else issues.Add($"Last day: \"{last}\" is not a date after the first day, so it is left empty.");
        }

        string amount = answers.Get("sf_amount");
        if (ImportFields.ParseAmount(amount) is { } value && value > 0) entry.Amount = value;
        else issues.Add($"How much: \"{amount}\" is not an amount Staff Folio can read. Please type it.");

        return (entry, issues);
    }

    /// <summary>The details a details update changes, by the employee detail; empty when nothing was filled in.</summary>
    public static Dictionary<string, string> ChangedDetails(Answers answers) =>
        DetailBoxes.Where(d => answers.Get(d.Box).Length > 0).ToDictionary(d => d.Key, d => answers.Get(d.Box));

    /// <summary>
    /// The review the acknowledgment is for: the one dated on the form, else the newest.
    /// Null when the employee has no review.
    /// </summary>
    public static HrRecord? FindReview(Answers answers, IEnumerable<HrRecord> records)
    {
        var reviews = records.Where(r => r.Kind == HrRecord.Review).ToList();
        DateTime? date = FormPdf.ParseDate(answers.Get("sf_review_date"));
        return reviews.FirstOrDefault(r => date is not null && r.Date?.Date == date.Value.Date)
               ?? reviews.OrderByDescending(r => r.Date ?? DateTime.MinValue).FirstOrDefault();
    }

    public static string Comments(Answers answers) => answers.Get("sf_comments");

    /// <summary>The line added to the review: who acknowledged it, when, and any comments.</summary>
    public static string AcknowledgmentLine(Answers answers)
    {
        string signed = answers.Get("sf_signed_date");
        string comments = Comments(answers);
        return $"Acknowledged by {(answers.First + " " + answers.Last).Trim()}" +
               (signed.Length > 0 ? " on " + signed : "") + "." +
               (comments.Length > 0 ? " Comments: " + comments : "");
    }
}
