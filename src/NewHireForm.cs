using System.Text.RegularExpressions;


namespace StaffFolio;

/// <summary>
/// The blank packet HR emails to a new hire: one fillable PDF holding everything Staff
/// Folio needs to start somebody's file. The new hire opens it in their own PDF reader
/// (Adobe Acrobat, Microsoft Edge, Firefox), types in the boxes, saves it, and emails
/// the saved file back.
///
/// The packet carries one hidden field, <see cref="MarkerField"/>, set to a fixed value.
/// That is how Staff Folio knows an attached PDF is one of its packets and not somebody's
/// resume, even though both arrive as plain attachments.
/// </summary>
public static class NewHireForm
{
    /// <summary>The hidden field that marks a packet as a packet.</summary>
    private const string MarkerField = "sf_form";

    /// <summary>
    /// Read returns null unless this matches exactly, so changing it stops packets already sent
    /// from being recognised.
    /// </summary>
    private const string MarkerValue = "StaffFolio New-Hire Form 1";

    /// <summary>What a packet says when the new hire left a box empty.</summary>
    public const string NotFilledIn = "Not filled in.";

    /// <summary>
    /// What HR should look at before they trust what a new hire typed. A packet is a PDF
    /// the new hire edits themselves, so it cannot be trusted the way an employee typed it
    /// in Staff Folio can. HR remains the reviewer.
    /// </summary>
    public static List<Flag> Flags(Employee e, string birthTyped, DateTime today)
    {
        // Every problem goes into one list, in the order the boxes appear on the packet.
        var flags = new List<Flag>();

        void Empty(string box, string label, string value)
        {
            // A box holding only spaces counts as not filled in.
            if (value.Trim().Length == 0) flags.Add(new Flag(box, label, NotFilledIn));
        }
        void Phone(string box, string label, string value)
        {
            // An empty phone is left to Empty, so one box never gets two flags.
            if (value.Trim().Length == 0) return;
            // Digits are counted wherever they sit. "(555) 123-4567" has 10 and passes; "123-4567"
            // has 7 and is flagged.
            int digits = value.Count(char.IsDigit);
            if (digits < 10)
                flags.Add(new Flag(box, label, $"\"{value.Trim()}\" has fewer than 10 digits."));
        }

        Empty("FirstName", "First name", e.FirstName);
        Empty("LastName", "Last name", e.LastName);

        // Three outcomes: left blank, typed but unreadable (DateOfBirth is null), or read but out
        // of range. Only birthTyped can tell blank from unreadable.
        if (birthTyped.Trim().Length == 0)
            flags.Add(new Flag("DateOfBirth", "Date of birth", NotFilledIn));
        else if (e.DateOfBirth == null)
            // A typed date that Staff Folio could not read would otherwise be dropped
            // quietly. Say so, naming the box and what was typed there.
            flags.Add(new Flag("DateOfBirth", "Date of birth",
                $"Typed as \"{birthTyped.Trim()}\", which is not a date Staff Folio can read. Enter it yourself."));
        else if (e.DateOfBirth > today || e.DateOfBirth < today.AddYears(-100))
            flags.Add(new Flag("DateOfBirth", "Date of birth",
                $"{e.DateOfBirth:MM/dd/yyyy}: check the year."));

        Empty("Phone", "Phone", e.Phone);
        Phone("Phone", "Phone", e.Phone);

        Empty("Email", "Personal email", e.Email);
        // Checked only when something was typed, so an empty email is flagged once, by Empty.
        if (e.Email.Trim().Length > 0 && !IncomingForms.LooksLikeEmail(e.Email))
            flags.Add(new Flag("Email", "Personal email",
                $"\"{e.Email.Trim()}\" does not look like an email address."));

        Empty("Address1", "Address line 1", e.Address1);
        Empty("City", "City", e.City);
        Empty("State", "State", e.State);
        Empty("Zip", "ZIP", e.Zip);

        // Accepts "12345", "123456789" and "12345-6789".
        if (e.Zip.Trim().Length > 0 && !Regex.IsMatch(e.Zip.Trim(), @"^\d{5}(-?\d{4})?$"))
            flags.Add(new Flag("Zip", "ZIP", $"\"{e.Zip.Trim()}\" is not 5 digits (or 5 and 4)."));

        Empty("Emergency1Name", "First emergency contact: name", e.Emergency1Name);
        Empty("Emergency1Relationship", "First emergency contact: relationship", e.Emergency1Relationship);
        Empty("Emergency1Phone", "First emergency contact: phone", e.Emergency1Phone);
        Phone("Emergency1Phone", "First emergency contact: phone", e.Emergency1Phone);
        // The second contact's phone is checked only when one was typed.
        Phone("Emergency2Phone", "Second emergency contact: phone", e.Emergency2Phone);

        return flags;
    }

    /// <summary>
    /// Write the packet. The caller has already decided where it goes.
    /// <paramref name="values"/>, when given, prefills the boxes.
    /// </summary>
    public static void Create(string path, Company company, IReadOnlyDictionary<string, string>? values = null)
    {
        var form = new FormPdf();

        // The colour is a PDF fill-colour operator: three RGB parts from 0 to 1, then rg.
        form.Line("New-Hire Information Form", bold: true, size: 20, space: 20, color: "0.12 0.23 0.37 rg");
        form.Line(company.Name, size: 12, space: 24);
        form.Line("Please fill in the boxes below, then save this form.", size: 10.5, space: 14);

        if (company.HrEmail.Length > 0)
        {
            // The address is clickable: the employee's normal way of sending a file
            // is to email it, so sending the packet back should need little more
            // than one click and Attach in their mail app.
            string who = company.HrContact.Length > 0 ? $"{company.HrContact}, {company.HrEmail}" : company.HrEmail;
            form.Line($"Email the saved form to: {who}", bold: true, size: 10.5, space: 14);
            // Must come right after the Line it belongs to, because the link is placed on the last
            // line written.
            form.EmailLinkOnLastLine(company.HrEmail, 14);
        }
        else
        {
            string who = company.HrContact.Length > 0 ? company.HrContact : "your HR representative";
            form.Line($"Return the saved form to {who}.", size: 10.5, space: 14);
        }

        form.Rule();

        form.Section("Your details");
        // These field names are the keys Read looks up, so renaming one here without changing Read
        // leaves that answer empty.
        form.Row(("sf_first_name", "First name"), ("sf_middle_name", "Middle name"));
        form.Row(("sf_last_name", "Last name"), ("sf_preferred_name", "Preferred name"));
        form.Row(("sf_date_of_birth", "Date of birth (MM/DD/YYYY)"), ("sf_phone", "Phone"));
        form.Row(("sf_email", "Personal email"), ("sf_address1", "Address line 1"));
        form.Row(("sf_address2", "Address line 2"), ("sf_city", "City"));
        form.Row(("sf_state", "State"), ("sf_zip", "ZIP"));

        form.Section("Emergency contact 1");
        form.Row(("sf_ec1_name", "Name"), ("sf_ec1_relationship", "Relationship to you"));
        form.Row(("sf_ec1_phone", "Phone"));

        form.Section("Emergency contact 2");
        form.Row(("sf_ec2_name", "Name"), ("sf_ec2_relationship", "Relationship to you"));
        form.Row(("sf_ec2_phone", "Phone"));

        // The marker that says this is a Staff Folio packet and nothing else.
        form.Hidden(MarkerField, MarkerValue);

        form.Footer("Staff Folio new-hire form");

        // Values are keyed by the same field names used in the rows above.
        form.Save(path, values);
    }

    /// <summary>
    /// Read a packet the new hire has filled in. Null when the file is a PDF but not a
    /// packet: a resume, a W-4, somebody's handbook. The caller reports that.
    /// </summary>
    public static ReadResult? Read(string path)
    {
        Dictionary<string, string> answers = FormPdf.ReadAnswers(path);
        // A missing field reads as an empty string, so no Employee field set below is null.
        string Get(string name) => answers.TryGetValue(name, out string v) ? v : "";

        // A PDF without the marker, or with a different value, is treated as not a packet.
        if (answers is null || !answers.TryGetValue(MarkerField, out string mark) || mark != MarkerValue)
            return null;

        var warnings = new List<string>();
        var emp = new Employee
        {
            FirstName = Get("sf_first_name"),
            MiddleName = Get("sf_middle_name"),
            LastName = Get("sf_last_name"),
            PreferredName = Get("sf_preferred_name"),
            Phone = Get("sf_phone"),
            Email = Get("sf_email"),
            Address1 = Get("sf_address1"),
            Address2 = Get("sf_address2"),
            City = Get("sf_city"),
            State = Get("sf_state"),
            Zip = Get("sf_zip"),
            Emergency1Name = Get("sf_ec1_name"),
            Emergency1Relationship = Get("sf_ec1_relationship"),
            Emergency1Phone = Get("sf_ec1_phone"),
            Emergency2Name = Get("sf_ec2_name"),
            Emergency2Relationship = Get("sf_ec2_relationship"),
            Emergency2Phone = Get("sf_ec2_phone"),
        };

        string birthText = Get("sf_date_of_birth");
        // A blank date leaves DateOfBirth unset. Flags still reports it from birthText.
        if (birthText.Length > 0)
        {
            emp.DateOfBirth = FormPdf.ParseDate(birthText);
            if (emp.DateOfBirth == null)
                warnings.Add($"The date of birth was typed as \"{birthText}\", which is not a date " +
                             "Staff Folio can read. Please enter it yourself.");
        }

        // Flags gets the raw typed date so it can name what was typed when parsing failed.
        return new ReadResult(emp, warnings, Flags(emp, birthText, DateTime.Today));
    }

    public record ReadResult(Employee Employee, List<string> Warnings, List<Flag> Flags);

    /// <summary>
    /// One answer HR should look at before trusting it. Box names the employee detail
    /// the answer belongs to.
    /// </summary>
    public record Flag(string Box, string Label, string Problem);
}
