namespace StaffFolio;

using System.Globalization;
using System.IO;
using System.Text;

/// <summary>
/// The file handed to whoever runs payroll: one row per employee, the rates in effect at the end
/// of the range, and the leave taken in the range. Staff Folio does no payroll arithmetic —
/// it reports what is on file.
/// </summary>
public static class PayrollExport
{
    /// <summary>The people who can be included and what they are called.</summary>
    public static readonly string[] Who =
    [
        "Current employees (not Terminated)",
        "Active employees only",
        "Everyone on file",
    ];

    /// <summary>Everyone whose status is not the last one.</summary>
    public const string Current = "Current employees (not Terminated)";

    /// <summary>The name of the column that carries the pay rate field.</summary>
    public const string PayRate = "Pay rate";

    /// <summary>The name of the column that carries the separation date field.</summary>
    public const string SeparationDate = "Separation date";

    /// <summary>The name of the column that carries the pay type field.</summary>
    public const string PayType = "Pay type";

    /// <summary>The name of the column that carries the pay rate effective date field.</summary>
    public const string PayEffective = "Pay rate effective date";

    /// <summary>The name of the column that carries the leave of one type used.</summary>
    public static string LeaveColumn(string leaveType, string unit) => leaveType + " used (" + unit + ")";

    /// <summary>The whole of it — every field a person can be asked about, and every number Staff Folio keeps for them.</summary>
    public static List<string> AllColumns(ReportData data)
    {
        List<string> columns = Details.Select(d => d.Column).ToList();
        // Separation date goes straight after Hire date, which Details always contains.
        columns.Insert(columns.IndexOf("Hire date") + 1, SeparationDate);
        columns.AddRange([PayRate, PayType, PayEffective]);
        // FMLA is offered here but is not among the usual columns.
        columns.AddRange(Leave.PaidTypes.Append(Leave.Fmla).Select(t => LeaveColumn(t, data.LeaveUnit)));
        // A custom field whose name matches a built-in column, ignoring case, gets " (custom)" so
        // the two never share a header.
        columns.AddRange(data.CustomFields.Select(f => columns.Contains(f.Name, StringComparer.OrdinalIgnoreCase) ? f.Name + " (custom)" : f.Name));
        return columns;
    }

    /// <summary>The habitual set — the ones that tell someone what to do next.</summary>
    public static List<string> UsualColumns(ReportData data) =>
    [
        "Employee number", "First name", "Last name", "Department", "Position", "Status", "Employment type",
        "Classification", "Hours a week", "Hire date", PayRate, PayType, PayEffective,
        .. Leave.PaidTypes.Select(t => LeaveColumn(t, data.LeaveUnit)),
    ];

    /// <summary>Who is to be included, in the order a person would read them.</summary>
    public static List<Employee> Choose(IEnumerable<Employee> employees, string who, string department, string employmentType) =>
        [.. employees
            .Where(e => (who == Everyone || (who == ActiveOnly ? e.Status == Choices.Statuses[0] : e.Status != Choices.Statuses[^1]))
                && (department == Reports.AllDepartments || (department == Reports.NoDepartment ? e.Department.Length == 0 : string.Equals(e.Department, department, StringComparison.OrdinalIgnoreCase)))
                && (employmentType.Length == 0 || e.EmploymentType == employmentType))
            .OrderBy(e => e.LastName, StringComparer.OrdinalIgnoreCase).ThenBy(e => e.FirstName, StringComparer.OrdinalIgnoreCase)];

    /// <summary>Everyone on file, whatever their status.</summary>
    public const string Everyone = "Everyone on file";

    /// <summary>Active employees only.</summary>
    public const string ActiveOnly = "Active employees only";

    /// <summary>The report behind the file: the chosen fields for each person, with the rate that had taken effect by the end of the range and the leave taken in the range.</summary>
    public static Report Build(ReportData data, IReadOnlyList<PayRate> payRates, IEnumerable<Employee> employees,
        IReadOnlyList<string> columns, DateTime from, DateTime to)
    {
        // Times are dropped so both ends of the range count as whole days.
        from = from.Date;
        to = to.Date;
        List<string> available = AllColumns(data);
        // Unknown names are dropped and repeats kept once, in the caller's order.
        List<string> chosen = [.. columns.Where(available.Contains).Distinct()];

        Report report = new()
        {
            Title = "Payroll export",
            Subtitle = $"Leave used from {from.ToShortDateString()} to {to.ToShortDateString()}   ·   pay rates as of {to.ToShortDateString()}",
            Columns = chosen.ToArray(),
            Note = "An export of records only. Staff Folio does not process payroll.",
        };
        // Only the pay rate column is marked as money.
        for (int i = 0; i < chosen.Count; i++) if (chosen[i] == PayRate) report.MoneyColumns.Add(i);

        var rates = payRates.ToLookup(p => p.EmployeeId);
        // Leave counts toward the range by its start date alone, and only entries of kind "Taken".
        var taken = data.LeaveEntries.Where(x => x.Kind == LeaveEntry.Taken && x.StartDate.Date >= from && x.StartDate.Date <= to).ToLookup(x => x.EmployeeId);
        // Custom columns are the last ones AllColumns adds, so they are taken from the end by
        // count.
        List<string> custom = available.Skip(available.Count - data.CustomFields.Count).ToList();
        foreach (Employee e in employees)
        {
            // The rate in effect is the latest one dated on or before the end of the range. Two on
            // the same day go to the higher Id. With none, all three pay columns stay empty.
            PayRate? rate = rates[e.Id].Where(p => p.EffectiveDate.Date <= to).OrderByDescending(p => p.EffectiveDate).ThenByDescending(p => p.Id).FirstOrDefault();
            data.CustomValues.TryGetValue(e.Id, out var values);
            object?[] cells = new object?[chosen.Count];
            for (int c = 0; c < chosen.Count; c++)
            {
                string column = chosen[c];
                int detail = Array.FindIndex(Details, d => d.Column == column), own = custom.IndexOf(column);
                if (detail >= 0) cells[c] = Details[detail].Value(e);
                else if (column == SeparationDate) cells[c] = data.SeparationDates.TryGetValue(e.Id, out var when) ? when : null;
                else if (column == PayRate) cells[c] = rate?.Amount;
                else if (column == PayType) cells[c] = rate?.PayType;
                else if (column == PayEffective) cells[c] = rate?.EffectiveDate;
                else if (own >= 0) cells[c] = CustomFields.ForReport(data.CustomFields[own], values?.GetValueOrDefault(data.CustomFields[own].Id));
                else
                {
                    string? type = Leave.PaidTypes.Append(Leave.Fmla).FirstOrDefault(t => LeaveColumn(t, data.LeaveUnit) == column);
                    // With no leave of a type the sum is 0, so leave columns show 0 rather than
                    // blank.
                    if (type is not null) cells[c] = taken[e.Id].Where(x => x.LeaveType == type).Sum(x => x.Amount);
                }
            }
            report.Rows.Add(report.For(e.Id, cells));
        }
        return report;
    }

    /// <summary>What the file needs to say, in the order a payroll company reads its columns.</summary>
    private static readonly (string Column, Func<Employee, object?> Value)[] Details =
    [
        ("Employee number", e => e.EmployeeNumber),
        ("First name", e => e.FirstName), ("Middle name", e => e.MiddleName), ("Last name", e => e.LastName),
        ("Preferred name", e => e.PreferredName),
        ("Department", e => e.Department), ("Position", e => e.Position), ("Status", e => e.Status),
        ("Employment type", e => e.EmploymentType), ("Classification", e => e.Classification),
        ("Hours a week", e => e.HoursPerWeek), ("Hire date", e => e.HireDate),
        ("Address line 1", e => e.Address1), ("Address line 2", e => e.Address2),
        ("City", e => e.City), ("State", e => e.State), ("ZIP code", e => e.Zip),
        ("Phone", e => e.Phone), ("Email", e => e.Email),
    ];

    /// <summary>Writes the file as plain comma-separated text.</summary>
    public static void WriteCsv(string path, Report report)
    {
        var text = new StringBuilder();
        // Each line ends in CR LF.
        text.Append(string.Join(",", report.Columns.Select(c => Cell(c)))).Append("\r\n");
        foreach (object?[] row in report.Rows)
            text.Append(string.Join(",", row.Select(Cell))).Append("\r\n");
        // The encoding writes a UTF-8 byte order mark at the start of the file.
        File.WriteAllText(path, text.ToString(), new UTF8Encoding(true));
    }

    /// <summary>One value as the file needs to say it.</summary>
    internal static string Cell(object? value)
    {
        // Invariant culture keeps dates and numbers the same on every machine. A decimal loses
        // trailing zeros, so 22.50 is written "22.5".
        string s = value switch
        {
            null => "",
            DateTime d => d.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture),
            decimal m => m.ToString("0.############", CultureInfo.InvariantCulture),
            IFormattable i => i.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? "",
        };
        // A value is quoted when it holds a comma, quote or line break, or has leading or trailing
        // spaces. Quotes inside are doubled, so a"b becomes "a""b".
        return s.IndexOfAny([',', '"', '\r', '\n']) < 0 && s == s.Trim() ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
    }
}
