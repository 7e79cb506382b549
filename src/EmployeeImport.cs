namespace StaffFolio;

/// <summary>
/// Reads a .csv or .xlsx file of new hires into employees. Every company's file lays these
/// out differently, so each column is matched to a field, guessed from its heading first.
/// </summary>
public static class EmployeeImport
{
    /// <summary>
    /// Each heading matched to a spreadsheet field or a custom field, or "" where none fits,
    /// and every field used only once.
    /// </summary>
    public static string[] GuessColumns(string[] headings, IReadOnlyList<CustomField> customFields)
    {
        var keys = new string[headings.Length];
        var used = new HashSet<string>();
        var fields = ImportFields.All.Where(f => f.Spreadsheet).ToList();
        for (var i = 0; i < headings.Length; i++)
        {
            var heading = ImportFields.Simplify(headings[i]);
            // Blank headings are never matched.
            if (heading.Length == 0)
            {
                keys[i] = "";
                continue;
            }
            // A standard field comes before a custom field of the same name.
            var key = fields.FirstOrDefault(f => !used.Contains(f.Key)
                    && (ImportFields.Simplify(f.Name) == heading || f.Labels.Any(l => ImportFields.Simplify(l) == heading)))?.Key
                ?? customFields.Select(CustomFields.ImportKey).FirstOrDefault(k => !used.Contains(k)
                    && ImportFields.Simplify(CustomFields.FromImportKey(k, customFields)!.Name) == heading)
                ?? "";
            keys[i] = key;
            if (key.Length > 0)
            {
                used.Add(key);
            }
        }
        return keys;
    }

    /// <summary>
    /// What the file would add, so it can be shown before anything is changed. A person already
    /// on file under the same first and last name is left out rather than added twice.
    /// </summary>
    public static Plan Build(List<string[]> rows, IReadOnlyList<string> keys, IEnumerable<Employee> existing,
        IReadOnlyList<CustomField> customFields)
    {
        var plan = new Plan();
        var names = new HashSet<string>(existing.Select(e => NameKey(e.FirstName, e.LastName)), StringComparer.OrdinalIgnoreCase);
        // Messages number rows from 1 in the list given, blank rows included.
        var line = 0;
        foreach (var row in rows)
        {
            line++;
            string Cell(string key)
            {
                // The first column matched to the key is used. A missing column or a short row
                // gives "".
                var index = keys.ToList().IndexOf(key);
                return index < 0 || index >= row.Length ? "" : row[index].Trim();
            }

            // Blank rows are skipped without a message.
            if (row.All(c => c.Trim().Length == 0))
            {
                continue;
            }
            var employee = new Employee
            {
                FirstName = Cell("FirstName"),
                MiddleName = Cell("MiddleName"),
                LastName = Cell("LastName"),
            };
            // Parts in columns of their own win over those split from the whole name.
            var full = Cell("FullName");
            if (full.Length > 0)
            {
                var (first, middle, last) = ImportFields.SplitName(full);
                if (employee.FirstName.Length == 0) employee.FirstName = first;
                if (employee.MiddleName.Length == 0) employee.MiddleName = middle;
                if (employee.LastName.Length == 0) employee.LastName = last;
            }
            if (employee.FirstName.Length == 0 && employee.LastName.Length == 0)
            {
                plan.Skipped.Add($"Line {line}: no name.");
                continue;
            }
            var name = (employee.FirstName + " " + employee.LastName).Trim();
            // Names added from this file join the set, so a person repeated within the file is
            // skipped too, ignoring case.
            if (!names.Add(NameKey(employee.FirstName, employee.LastName)))
            {
                plan.Skipped.Add($"Line {line}: {name} is already on file.");
                continue;
            }

            employee.PreferredName = Cell("PreferredName");
            employee.EmployeeNumber = Cell("EmployeeNumber");
            employee.Phone = Cell("Phone");
            employee.Email = Cell("Email");
            employee.Address1 = Cell("Address1");
            employee.Address2 = Cell("Address2");
            employee.City = Cell("City");
            employee.State = Cell("State");
            employee.Zip = Cell("Zip");
            employee.Emergency1Name = Cell("Emergency1Name");
            employee.Emergency1Relationship = Cell("Emergency1Relationship");
            employee.Emergency1Phone = Cell("Emergency1Phone");
            employee.Emergency2Name = Cell("Emergency2Name");
            employee.Emergency2Relationship = Cell("Emergency2Relationship");
            employee.Emergency2Phone = Cell("Emergency2Phone");
            employee.Position = Cell("Position");
            employee.Department = Cell("Department");

            var place = Cell("CityStateZip");
            if (place.Length > 0)
            {
                // Parts in columns of their own win over those split from the whole line.
                if (ImportFields.SplitCityStateZip(place) is { } split)
                {
                    if (employee.City.Length == 0) employee.City = split.City;
                    if (employee.State.Length == 0) employee.State = split.State;
                    if (employee.Zip.Length == 0) employee.Zip = split.Zip;
                }
                else
                {
                    plan.Notes.Add($"{name}: \"{place}\" could not be split into city, state and zip, so it was left out.");
                }
            }

            employee.DateOfBirth = Date(Cell("DateOfBirth"), name, "date of birth", plan);
            employee.HireDate = Date(Cell("HireDate"), name, "hire date", plan);

            var status = Cell("Status");
            if (status.Length > 0)
            {
                employee.Status = ImportFields.TidyStatus(status);
                if (CustomFields.MatchChoice(Choices.Statuses, status) is null)
                {
                    plan.Notes.Add($"{name}: the status \"{status}\" is not one of Staff Folio's, so \"{employee.Status}\" was used.");
                }
            }
            var type = Cell("EmploymentType");
            if (type.Length > 0)
            {
                employee.EmploymentType = ImportFields.TidyEmploymentType(type);
                if (employee.EmploymentType.Length == 0)
                {
                    plan.Notes.Add($"{name}: the employment type \"{type}\" is not one of Staff Folio's choices and was left empty.");
                }
            }
            var classification = Cell("Classification");
            if (classification.Length > 0)
            {
                employee.Classification = ImportFields.TidyClassification(classification);
                if (employee.Classification.Length == 0)
                {
                    plan.Notes.Add($"{name}: the classification \"{classification}\" is not Exempt or Non-exempt and was left empty.");
                }
            }

            var hoursText = Cell("HoursPerWeek");
            if (hoursText.Length > 0)
            {
                var hours = ImportFields.ParseAmount(hoursText);
                // A week has 168 hours, and 0 is not accepted.
                if (hours != null && hours > 0 && hours <= PartTime.MostHoursInAWeek)
                {
                    employee.HoursPerWeek = hours;
                }
                else
                {
                    plan.Notes.Add($"{name}: the hours per week \"{hoursText}\" could not be read and were left empty.");
                }
            }

            foreach (var key in keys.Where(k => k.Length > 0).Distinct())
            {
                var field = CustomFields.FromImportKey(key, customFields);
                if (field is null)
                {
                    continue;
                }
                var typed = Cell(key);
                var stored = CustomFields.ToStored(field, typed);
                if (stored is null)
                {
                    plan.Notes.Add($"{name}: \"{typed}\" could not be stored as {field.Name} and was left empty.");
                }
                else if (stored.Length > 0)
                {
                    employee.CustomValues[field.Id] = stored;
                }
            }

            PayRate? rate = null;
            var payText = Cell("PayRate");
            if (payText.Length > 0)
            {
                var amount = ImportFields.ParseAmount(payText);
                if (amount > 0)
                {
                    rate = new PayRate
                    {
                        EffectiveDate = employee.HireDate ?? DateTime.Today,
                        Amount = amount.Value,
                        PayType = CustomFields.MatchChoice(Choices.PayTypes, Cell("PayType")) ?? "Hourly",
                    };
                }
                else
                {
                    plan.Notes.Add($"{name}: the pay rate \"{payText}\" could not be read and was left out.");
                }
            }
            plan.ToAdd.Add((employee, rate));
        }
        return plan;
    }

    /// <summary>First and last name together, as a duplicate is found.</summary>
    private static string NameKey(string first, string last) => first.Trim() + "|" + last.Trim();

    /// <summary>A date cell read as a date, or null with a note when it is filled in but cannot be read.</summary>
    private static DateTime? Date(string text, string name, string what, Plan plan)
    {
        // An empty cell gives no date and no note.
        if (text.Length == 0)
        {
            return null;
        }
        var value = ImportFields.ParseDate(text);
        if (value == null)
        {
            plan.Notes.Add($"{name}: the {what} \"{text}\" could not be read as a date and was left empty.");
        }
        return value;
    }

    /// <summary>Who would be added, with any first pay rate, what was skipped, and notes on what was read differently.</summary>
    public class Plan
    {
        public List<(Employee Employee, PayRate? Rate)> ToAdd { get; } = [];
        public List<string> Skipped { get; } = [];
        public List<string> Notes { get; } = [];
    }
}
