using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace StaffFolio;

/// <summary>
/// The employee details that can be brought in from a spreadsheet's columns or read off a
/// scanned form, and the rules that turn what a clerk typed into what Staff Folio keeps.
/// </summary>
public static class ImportFields
{
    /// <summary>
    /// One detail. Spreadsheet means a spreadsheet column can fill it, Scan means a scanned
    /// form can. The labels are the headings and printed captions it is known by.
    /// </summary>
    public record Field(string Key, string Name, bool Spreadsheet, bool Scan, params string[] Labels);

    /// <summary>
    /// Order matters: a spreadsheet column is guessed as the first unused field whose name or
    /// label matches its heading.
    /// </summary>
    public static readonly Field[] All =
    [
        // "Name" is matched only as a whole word, so it is not found inside "Surname".
        new("FullName", "Full name (first and last together)", true, false,
            "Name", "Full name", "Employee name", "Employee", "Name of employee", "Printed name"),
        new("FirstName", "First name", true, true, "First name", "First", "Given name", "Forename"),
        new("MiddleName", "Middle name", true, true, "Middle name", "Middle", "Middle initial", "MI"),
        new("LastName", "Last name", true, true, "Last name", "Last", "Surname", "Family name"),
        new("PreferredName", "Preferred name", true, true, "Preferred name", "Goes by", "Nickname"),
        new("EmployeeNumber", "Employee number", true, true, "Employee number", "Employee no", "Employee ID", "Emp ID", "ID"),
        new("Phone", "Phone", true, true, "Phone", "Phone #", "Phone number", "Telephone", "Cell", "Cell phone", "Mobile"),
        new("Email", "Email", true, true, "Email", "E-mail", "Email address", "E-mail address"),
        new("Address1", "Address line 1", true, true, "Address", "Street", "Street address", "Address 1", "Address line 1"),
        new("Address2", "Address line 2", true, true, "Address 2", "Address line 2", "Apt", "Suite", "Unit"),
        new("City", "City", true, true, "City", "Town"),
        new("State", "State", true, true, "State", "Province"),
        new("Zip", "Zip", true, true, "Zip", "Zip code", "Postal code", "Postcode"),
        new("CityStateZip", "City, state and zip together", true, false, "City State Zip", "City, State, Zip", "City/State/Zip"),
        new("Emergency1Name", "Emergency contact 1 name", true, true,
            "Emergency contact", "Emergency contact name", "Emergency contact 1", "Emergency name", "In case of emergency contact"),
        new("Emergency1Relationship", "Emergency contact 1 relationship", true, true,
            "Relationship", "Emergency contact relationship", "Emergency relationship"),
        new("Emergency1Phone", "Emergency contact 1 phone", true, true,
            "Emergency phone", "Emergency contact phone", "Emergency contact 1 phone", "Emergency number"),
        new("Emergency2Name", "Emergency contact 2 name", true, true, "Emergency contact 2", "Second emergency contact"),
        new("Emergency2Relationship", "Emergency contact 2 relationship", true, true, "Emergency contact 2 relationship"),
        new("Emergency2Phone", "Emergency contact 2 phone", true, true, "Emergency contact 2 phone", "Second emergency phone"),
        new("Position", "Position", true, true, "Position", "Job title", "Title", "Job", "Role"),
        new("Department", "Department", true, true, "Department", "Dept"),
        new("DateOfBirth", "Date of birth", true, true, "Date of birth", "Birth date", "Birthdate", "DOB", "Birthday"),
        new("HireDate", "Hire date", true, true, "Hire date", "Date of hire", "Start date", "Date hired", "Started"),
        new("Status", "Status", true, false, "Status", "Employment status"),
        new("EmploymentType", "Employment type", true, false, "Employment type", "Full or part time", "FT PT", "Type"),
        new("Classification", "Classification", true, false, "Classification", "Exempt", "FLSA status", "Exempt or non-exempt"),
        new("PayRate", "Pay rate", true, false, "Pay rate", "Rate", "Pay", "Hourly rate", "Salary", "Wage"),
        new("PayType", "Pay type", true, false, "Pay type", "Hourly or salary", "Paid"),
        new("HoursPerWeek", "Hours per week", true, false, "Hours per week", "Hours", "Weekly hours", "Hours a week"),
        // The agreement's terms come only from a scanned agreement.
        new("TermPay", "Agreement: pay", false, true, "Pay rate", "Compensation", "Wage", "Salary"),
        new("TermHours", "Agreement: hours", false, true, "Hours", "Hours of work", "Work schedule", "Schedule"),
        new("TermProbation", "Agreement: probation", false, true, "Probation", "Probationary period", "Introductory period"),
        new("TermNotice", "Agreement: notice", false, true, "Notice", "Notice period", "Termination notice"),
        new("TermNonCompete", "Agreement: non-compete", false, true, "Non-compete", "Non compete", "Restrictive covenant"),
        new("TermBonus", "Agreement: bonus", false, true, "Bonus", "Incentive", "Commission"),
    ];

    /// <summary>The field with this key. A key that is not a field throws.</summary>
    public static Field Get(string key) => All.First(f => f.Key == key);

    /// <summary>
    /// Lower case, with every character that is not a letter or a digit made a space and the
    /// spaces collapsed, so headings and typed words compare however they are written.
    /// </summary>
    public static string Simplify(string text)
    {
        var simple = new StringBuilder();
        foreach (char c in text.ToLowerInvariant())
        {
            simple.Append(char.IsLetterOrDigit(c) ? c : ' ');
        }
        return Regex.Replace(simple.ToString(), @"\s+", " ").Trim();
    }

    /// <summary>A typed date, read month-first as forms are.</summary>
    public static DateTime? ParseDate(string text) => FormPdf.ParseDate(text);

    /// <summary>An amount with any dollar sign and thousands commas, or null for text such as "30 days".</summary>
    public static decimal? ParseAmount(string text) =>
        decimal.TryParse(text.Replace("$", "").Replace(",", "").Trim(), NumberStyles.Number,
            CultureInfo.InvariantCulture, out decimal value)
            ? value
            : null;

    /// <summary>
    /// A whole name as "Last, First Middle" or "First Middle Last". One word is a first name.
    /// Missing parts are "".
    /// </summary>
    public static (string First, string Middle, string Last) SplitName(string text)
    {
        int comma = text.IndexOf(',');
        if (comma >= 0)
        {
            string last = text[..comma].Trim();
            var (first, middle, rest) = SplitName(text[(comma + 1)..]);
            return (first, (middle + " " + rest).Trim(), last);
        }
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return words.Length switch
        {
            0 => ("", "", ""),
            1 => (words[0], "", ""),
            _ => (words[0], string.Join(" ", words[1..^1]), words[^1]),
        };
    }

    /// <summary>"Springfield, IL 62701" (or 62701-1234) as its three parts, or null when it does not read that way.</summary>
    public static (string City, string State, string Zip)? SplitCityStateZip(string text)
    {
        var match = Regex.Match(text.Trim(), @"^(.+?)[\s,]+(\d{5}(?:-\d{4})?)$");
        if (!match.Success)
        {
            return null;
        }
        // The state is what follows the last comma, or without a comma the last word.
        string place = match.Groups[1].Value;
        int split = place.Contains(',') ? place.LastIndexOf(',') : place.LastIndexOf(' ');
        if (split <= 0)
        {
            return null;
        }
        return (place[..split].Trim(' ', ','), place[(split + 1)..].Trim(), match.Groups[2].Value);
    }

    /// <summary>One of the statuses. Text that matches none gives the first, Active.</summary>
    public static string TidyStatus(string text) =>
        CustomFields.MatchChoice(Choices.Statuses, text) ?? Choices.Statuses[0];

    /// <summary>One of the employment types, or "" when the text matches none.</summary>
    public static string TidyEmploymentType(string text) =>
        CustomFields.MatchChoice(Choices.EmploymentTypes, text) ?? "";

    /// <summary>Exempt or Non-exempt, or "" when the text matches neither.</summary>
    public static string TidyClassification(string text) =>
        CustomFields.MatchChoice(Choices.Classifications, text) ?? "";
}
