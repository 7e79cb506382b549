namespace StaffFolio;

/// <summary>
/// The fillable PDF an employee fills in and emails back to approve an agreement:
/// a department manager's approval and an HR approval. Each part is typed as the
/// signer's full name and a date.
///
/// The form carries a small marker, its hash of the agreement file that went out with
/// it and the employee's id, so returning it is all it takes: Staff Folio matches the
/// form to the right employee and the right agreement, rather than asking the employee
/// to find their id.
/// </summary>
public static class ApprovalForm
{
    /// <summary>A hidden marker that tells a returned form from any other PDF.</summary>
    private const string MarkerField = "sf_form";
    /// <summary>
    /// Read compares this text exactly, so changing it makes every form already sent out read back
    /// as null.
    /// </summary>
    private const string MarkerValue = "StaffFolio Agreement Approval 1";

    /// <summary>
    /// Writes the approval form. <paramref name="values"/> holds optional values the
    /// form's fields are filled with.
    /// </summary>
    public static void Create(string path,
        Company company,
        Employee employee,
        string agreementFileName,
        string agreementHash,
        IReadOnlyDictionary<string, string>? values = null)
    {
        var form = new FormPdf();

        form.Line("Employment Agreement Approval", true, 20, 20, "0.12 0.23 0.37 rg");
        form.Line(company.Name, space: 24);
        form.Line("Employee: " + employee.FirstName + " " + employee.LastName, bold: true, space: 16);
        if (employee.Position.Length > 0)
        {
            form.Line("Position: " + employee.Position, size: 10.5);
        }
        if (employee.Department.Length > 0)
        {
            form.Line("Department: " + employee.Department, size: 10.5);
        }
        form.Line("Employment Agreement (sent with this form): " + agreementFileName, size: 10.5);
        form.Line("Sent for approval: " + DateTime.Today.ToString("MMMM d, yyyy"), size: 10.5);
        form.Rule();

        form.Y -= 6;
        form.Line("Please read the employment agreement sent with this form.", size: 10.5);
        form.Line("To approve it, type your full name and today's date in your section below, then save this form.",
            size: 10.5);
        if (company.HrEmail.Length > 0)
        {
            var recipient = company.HrContact.Length > 0
                ? company.HrContact + ", " + company.HrEmail
                : company.HrEmail;
            form.Line("Email the saved form to: " + recipient, bold: true, size: 10.5);
            // Attaches the link to the line written just before, so it must come straight after
            // the recipient line.
            form.EmailLinkOnLastLine(company.HrEmail, 14);
        }
        else
        {
            form.Line("Return the saved form to HR.", size: 10.5);
        }

        form.Section("Department manager approval");
        // These field names are the ones Read looks up; renaming one side alone leaves that answer
        // empty.
        form.Row(("sf_manager_name", "Full name"), ("sf_manager_date", "Date (MM/DD/YYYY)"));

        form.Section("HR approval");
        form.Row(("sf_hr_name", "Full name"), ("sf_hr_date", "Date (MM/DD/YYYY)"));

        // Read returns null unless this field holds exactly MarkerValue.
        form.Hidden(MarkerField, MarkerValue);
        form.Hidden("sf_employee_id", employee.Id.ToString());
        form.Hidden("sf_agreement_hash", agreementHash);

        form.Footer("Staff Folio employment agreement approval form");
        form.Save(path, values);
    }

    /// <summary>The answers read back from a returned approval form.</summary>
    public record ReadResult(
        long EmployeeId,
        string AgreementHash,
        string ManagerName,
        DateTime? ManagerDate,
        string HrName,
        DateTime? HrDate,
        List<string> Warnings);

    /// <summary>
    /// Reads an approval form. If the file is a form from Staff Folio this returns its
    /// answers; otherwise it returns null. A date typed in a way nobody can read never
    /// stops the approval, today's date is used instead, and is reported here.
    /// </summary>
    public static ReadResult? Read(string path)
    {
        var answers = FormPdf.ReadAnswers(path);
        // Null covers both a file FormPdf cannot read answers from and any PDF without the
        // matching marker.
        if (answers == null || !answers.TryGetValue(MarkerField, out var marker) || marker != MarkerValue)
        {
            return null;
        }

        var warnings = new List<string>();
        // A field missing from the file reads the same as one left empty.
        string Get(string name) => answers.TryGetValue(name, out var v) ? v : "";

        DateTime? ApprovalDate(string name, string dateText, string who)
        {
            // No name means that part is not approved, so any typed date is ignored and nothing is
            // warned.
            if (name.Length == 0)
            {
                return null;
            }
            var parsed = FormPdf.ParseDate(dateText);
            if (parsed != null)
            {
                return parsed;
            }
            // Never throw the whole approval out because of a date.
            warnings.Add(dateText.Length == 0
                ? who + " did not type a date, so today's date has been recorded."
                : who + " typed the date as \"" + dateText + "\", which could not be read, "
                  + "so today's date has been recorded.");
            return DateTime.Today;
        }

        // A missing or non-numeric id comes back as 0.
        long.TryParse(Get("sf_employee_id"), out var employeeId);

        var managerName = Get("sf_manager_name");
        var hrName = Get("sf_hr_name");

        // Arguments run left to right, so a manager date warning is always listed before an HR
        // one.
        return new ReadResult(
            employeeId,
            Get("sf_agreement_hash"),
            managerName,
            ApprovalDate(managerName, Get("sf_manager_date"), "The department manager"),
            hrName,
            ApprovalDate(hrName, Get("sf_hr_date"), "HR"),
            warnings);
    }
}
