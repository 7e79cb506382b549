using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using Path = System.IO.Path;

namespace StaffFolio;

/// <summary>Builds employment agreements: merge tags, the stored template, and the outbox.</summary>
public static class AgreementService
{
    /// <summary>Merge tags the template can contain, for the "you can use" list.</summary>
    public static readonly (string Tag, string Detail)[] Tags =
    {
        ("Employee Name", "first and last name"),
        ("First Name", ""), ("Last Name", ""),
        ("Employee Address", "full address on one line"),
        ("Position", ""), ("Department", ""),
        ("Department Manager", "manager's name from Company Settings, Departments and Managers"),
        ("Start Date", "the hire date"),
        ("Employment Type", "full-time, part-time, ..."),
        ("Classification", ""), ("Pay", ""), ("Hours", ""),
        ("Probation Period", ""), ("Notice Period", ""),
        ("Non-Compete", ""), ("Bonus", ""), ("Other Terms", ""),
        ("Company Name", ""), ("Company Address", "full address on one line"),
        ("Agreement Date", "the day the employment agreement is created"),
    };

    /// <summary>
    /// The tag is normalized first, then compared without regard to case. This matches the
    /// case-insensitive keys in BuildValues.
    /// </summary>
    public static bool IsKnownTag(string tag) =>
        Tags.Any(t => string.Equals(t.Tag, WordTemplate.Normalize(tag), StringComparison.OrdinalIgnoreCase));

    /// <summary>Every tag → its value. Blank when the field is blank.</summary>
    public static Dictionary<string, string> BuildValues(Company company, Employee emp, Agreement terms,
        DepartmentInfo? department, PayRate? latestPay)
    {
        // Empty parts are skipped, so there are no doubled commas. "12 Main St", "",
        // "Springfield", "IL 62701" gives "12 Main St, Springfield, IL 62701".
        string OneLine(params string[] parts) => string.Join(", ", parts.Where(p => p.Length > 0));
        // A null date gives "". Month names follow the current culture.
        string LongDate(DateTime? date) => date?.ToString("MMMM d, yyyy") ?? "";

        // Pay written on the agreement wins. Otherwise the latest rate is used: "25.00" Hourly
        // gives "25.00 per hour", and any other pay type says "per year".
        string pay = terms.Pay;
        if (pay.Length == 0 && latestPay != null)
            pay = latestPay.AmountText + (latestPay.PayType == "Hourly" ? " per hour" : " per year");

        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Employee Name"] = $"{emp.FirstName} {emp.LastName}".Trim(),
            ["First Name"] = emp.FirstName,
            ["Last Name"] = emp.LastName,
            ["Employee Address"] = OneLine(emp.Address1, emp.Address2, emp.City, $"{emp.State} {emp.Zip}".Trim()),
            ["Position"] = emp.Position,
            ["Department"] = emp.Department,
            ["Department Manager"] = department?.ManagerName ?? "",
            ["Start Date"] = LongDate(emp.HireDate),
            ["Employment Type"] = emp.EmploymentType,
            ["Classification"] = terms.Classification.Length > 0 ? terms.Classification : emp.Classification,
            ["Pay"] = pay,
            ["Hours"] = terms.Hours,
            ["Probation Period"] = terms.Probation,
            ["Notice Period"] = terms.Notice,
            ["Non-Compete"] = terms.NonCompete,
            ["Bonus"] = terms.Bonus,
            ["Other Terms"] = terms.Other,
            ["Company Name"] = company.Name,
            ["Company Address"] = OneLine(company.Address1, company.Address2, company.City,
                $"{company.State} {company.Zip}".Trim()),
            ["Agreement Date"] = LongDate(DateTime.Today),
        };
        return values;
    }

    /// <summary>
    /// The templates and outbox folders sit beside the database file.
    /// </summary>
    static string CompanyFolder(Database db) => Path.GetDirectoryName(db.FilePath)!;

    public static string TemplatePath(Database db, string templateFile) =>
        Path.Combine(CompanyFolder(db), "templates", templateFile);

    /// <summary>Copy the chosen template into the company folder, replacing any previous one.</summary>
    public static string StoreTemplate(Database db, string sourcePath)
    {
        string folder = Path.Combine(CompanyFolder(db), "templates");
        Directory.CreateDirectory(folder);

        // The stored name is fixed apart from a lowercased extension, so "Contract.DOCX" becomes
        // "Agreement template.docx". It is stored first, so a failed import leaves the old template.
        string fileName = "Agreement template" + Path.GetExtension(sourcePath).ToLowerInvariant();
        Secure.Import(sourcePath, Path.Combine(folder, fileName), false);

        // Then the other fixed name and the previously recorded name are deleted. This stops an
        // older .docx or .pdf from lingering beside the new template.
        foreach (string ext in new[] { ".docx", ".pdf" })
            if ("Agreement template" + ext != fileName) Secure.Delete(Path.Combine(folder, "Agreement template" + ext));
        string previous = db.GetCompany().TemplateFile;
        if (previous.Length > 0 && !previous.Equals(fileName, StringComparison.OrdinalIgnoreCase)) Secure.Delete(Path.Combine(folder, previous));
        return fileName;
    }

    /// <summary>The outbox folder for this employee, emptied so only the latest agreement is there.</summary>
    public static string OutboxFolder(Database db, Employee emp)
    {
        // Characters not allowed in file names are dropped. Smith, Ann with Id 42 gives the folder
        // "42 Smith, Ann". The Id keeps employees with the same name apart.
        char[] invalid = Path.GetInvalidFileNameChars();
        string name = new string((emp.LastName + ", " + emp.FirstName)
            .Where(c => !invalid.Contains(c)).ToArray()).Trim();
        string folder = Path.Combine(CompanyFolder(db), "outbox", $"{emp.Id} {name}".Trim());
        // The whole existing folder is deleted recursively, including any earlier agreements,
        // before it is recreated empty.
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string Fingerprint(string path) => Secure.Fingerprint(path);

    /// <summary>
    /// <see cref="Fingerprint"/>, but <c>null</c> when the file can't be read.
    /// </summary>
    public static string? TryFingerprint(string path)
    {
        // Only read, access and cryptographic failures become null. Other exceptions still
        // propagate.
        try { return Fingerprint(path); }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (CryptographicException) { return null; }
    }
}
