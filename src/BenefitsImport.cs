namespace StaffFolio;

/// <summary>
/// Reads a .csv or .xlsx file into the company's benefit package. Every company's file
/// lays these out differently, so the heading row and each column are worked out.
/// </summary>
public static class BenefitsImport
{
    /// <summary>
    /// A benefit name starting with this marks the template's example line, which the
    /// importer leaves out.
    /// </summary>
    public const string ExampleMark = "Example:";

    /// <summary>A file with the standard benefit package already filled in, and how to use it.</summary>
    public static Report Template()
    {
        var report = new Report
        {
            Title = "Staff Folio standard benefits package",
            Subtitle = "Fill in one line for each benefit below the headings. Delete the example line. Leave a box empty if it does not apply. Then in Staff Folio click Company Settings, Benefits Package, Import Benefits from a Spreadsheet.",
            Columns = Fields.Select(f => f.Name).ToArray(),
        };
        // The example row starts with ExampleMark so Build skips it. Its nine cells follow the
        // order of Fields.
        report.Rows.Add(["Example: Health insurance", "Insurance", "30", "30", "Employee only", "400", "150", "per month",
            "This is an example. Delete this line."]);
        // The benefit column lets a name be typed that is not on the list, as its prompt says. The
        // category column does not.
        report.DropDowns.Add(new Report.DropDown(0, Choices.CommonBenefits.Select(b => b.Name).ToArray(), true,
            "Choose a benefit from the list, or type your own."));
        report.DropDowns.Add(new Report.DropDown(1, Choices.BenefitCategories, false, "Choose a category from the list."));
        return report;
    }

    /// <summary>
    /// One column of the standard package. The first entry in <see cref="Labels"/> is the
    /// name the downloaded template uses, so a company that fills the template in needs no
    /// matching by hand. The others are the plainer names other companies use for the same
    /// thing.
    /// </summary>
    public record Field(string Key, string Name, params string[] Labels);

    /// <summary>
    /// Order matters: the template's columns follow it, and GuessColumns takes the first unused
    /// field whose label matches.
    /// </summary>
    public static readonly Field[] Fields =
    [
        new("Name", "Benefit", "benefit", "benefit name", "plan", "plan name", "benefit or plan"),
        new("Category", "Category", "category", "type", "benefit type"),
        new("WaitingDays", "Eligible how many days after the hire date",
            "eligible how many days after the hire date", "waiting days", "waiting period", "waiting period days",
            "days after hire", "eligible after days", "eligibility days"),
        new("MinHours", "Fewest hours a week to be eligible",
            "fewest hours a week to be eligible", "fewest hours a week", "minimum hours", "min hours", "minimum hours a week",
            "minimum weekly hours", "hours required"),
        new("Coverage", "Coverage level or amount",
            "coverage level or amount", "coverage", "coverage level", "tier", "coverage tier", "amount", "employer match",
            "match"),
        new("EmployerCost", "Employer cost", "employer cost", "employer pays", "employer contribution", "company cost",
            "company pays", "er cost"),
        new("EmployeeCost", "Employee cost", "employee cost", "employee pays", "employee contribution", "ee cost"),
        new("CostPer", "Costs are (per month, per pay period or per year)",
            "costs are per month per pay period or per year", "costs are", "cost per", "per", "frequency",
            "cost period", "billing period"),
        new("Note", "Note", "note", "notes", "comment", "comments", "plan number", "policy number"),
    ];

    /// <summary>
    /// The heading row is the first of the top twelve rows whose headings match the benefit
    /// name and at least one other column, or failing that the first with two cells filled in.
    /// </summary>
    public static int FindHeadingRow(List<string[]> rows)
    {
        // Only the top 12 rows are searched. With none suitable, row 0 is used.
        for (var i = 0; i < Math.Min(rows.Count, 12); i++)
        {
            var found = GuessColumns(rows[i]);
            // The benefit name plus at least one other matched column.
            if (found.Contains("Name") && found.Count(k => k.Length > 0) >= 2)
            {
                return i;
            }
        }
        for (var i = 0; i < Math.Min(rows.Count, 12); i++)
        {
            if (rows[i].Count(c => c.Trim().Length > 0) >= 2)
            {
                return i;
            }
        }
        return 0;
    }

    /// <summary>Each heading matched to a column, or "" where none fits, and every column used only once.</summary>
    public static string[] GuessColumns(string[] headings)
    {
        var keys = new string[headings.Length];
        // A field already taken is not matched again, so with two "Notes" headings the second is
        // left unused.
        var used = new HashSet<string>();
        for (var i = 0; i < headings.Length; i++)
        {
            var heading = ImportFields.Simplify(headings[i]);
            // Blank headings are never matched.
            var field = heading.Length == 0
                ? null
                : Fields.FirstOrDefault(f => !used.Contains(f.Key) && f.Labels.Any(l => ImportFields.Simplify(l) == heading));
            keys[i] = field?.Key ?? "";
            if (field != null)
            {
                used.Add(field.Key);
            }
        }
        return keys;
    }

    /// <summary>True when every standard column's heading is in the file, as in the downloaded template.</summary>
    public static bool IsOwnTemplate(string[] headings)
    {
        // Extra columns and any column order still count as the template.
        var got = headings.Select(ImportFields.Simplify).ToHashSet();
        return Fields.All(f => got.Contains(ImportFields.Simplify(f.Name)));
    }

    /// <summary>
    /// The category a standard benefit is normally in, by its name, or null where the name is
    /// not one Staff Folio knows, in which case the person has to say which category it is in.
    /// </summary>
    public static string? CategoryFor(string name) =>
        Choices.CommonBenefits.FirstOrDefault(b => b.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase)).Category;

    /// <summary>
    /// The label for a benefit's coverage box, with examples that suit its name or category.
    /// </summary>
    public static string CoverageLabelFor(string name, string category)
    {
        name = name.Trim();
        // Any name containing "401" gets the match wording, whatever its category.
        if (name.Equals("401(k)", StringComparison.OrdinalIgnoreCase) || name.Contains("401", StringComparison.OrdinalIgnoreCase))
        {
            return "Employer match  (for example: 4% match, or 50% of the first 6%)";
        }
        return category switch
        {
            "Retirement and ownership" => "Employer contribution or amount  (for example: 3% of pay, 500 shares)",
            "Paid time off" => "Amount  (for example: 15 days per year, 80 hours per year)",
            "Spending accounts" => "Amount  (for example: $50 per month, $1,000 per year)",
            "Insurance" => "Coverage level or amount  (for example: Employee + family, $50,000)",
            _ => "Coverage level or amount  (for example: $25 per month, up to $2,000 per year)",
        };
    }

    /// <summary>
    /// What the file would add, so it can be shown before anything is changed. A benefit whose
    /// name is already in the package is left out rather than added twice, because the same
    /// file is often brought in after the package has already been started.
    /// </summary>
    public static Plan Build(List<string[]> rows, IReadOnlyList<string> keys, IEnumerable<string> existingNames)
    {
        var plan = new Plan();
        var existing = new HashSet<string>(existingNames, StringComparer.OrdinalIgnoreCase);
        // Messages number rows from 1 in the list given, blank and example rows included.
        var line = 0;
        foreach (var row in rows)
        {
            line++;
            string Cell(string key)
            {
                // The first column matched to the key is used. A missing column or a short row
                // gives "".
                var index = -1;
                for (var i = 0; i < keys.Count; i++)
                {
                    if (keys[i] == key)
                    {
                        index = i;
                        break;
                    }
                }
                return index < 0 || index >= row.Length ? "" : row[index].Trim();
            }

            // Blank rows are skipped without a message.
            if (row.All(c => c.Trim().Length == 0))
            {
                continue;
            }
            var name = Cell("Name");
            if (name.Length == 0)
            {
                plan.Skipped.Add($"Line {line}: no benefit name.");
                continue;
            }
            if (name.StartsWith(ExampleMark, StringComparison.OrdinalIgnoreCase))
            {
                // The template's example line is not a benefit.
                continue;
            }
            // The standard names are kept as they are spelled in the standard list.
            var common = Choices.CommonBenefits.FirstOrDefault(b => b.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            // A default entry with a null name means the benefit is not a standard one.
            if (common.Name != null)
            {
                name = common.Name;
            }
            // Names added from this file join the set, so a name repeated within the file is
            // skipped too, ignoring case.
            if (!existing.Add(name))
            {
                plan.Skipped.Add($"{name}: already in the package.");
                continue;
            }

            var benefit = new Benefit
            {
                OwnerId = 0,
                Name = name,
                Coverage = Cell("Coverage"),
                Note = Cell("Note"),
            };
            var category = Cell("Category");
            // The file's category wins when it is a standard one, in the standard spelling.
            // Otherwise the standard benefit's category is used, else "Other".
            benefit.Category = Choices.BenefitCategories.FirstOrDefault(c => c.Equals(category, StringComparison.OrdinalIgnoreCase)) ?? common.Category ?? "Other";
            // An empty category falls back silently; only a filled-in unknown one is noted.
            if (category.Length > 0 && !Choices.BenefitCategories.Contains(category, StringComparer.OrdinalIgnoreCase))
            {
                plan.Notes.Add($"{name}: the category \"{category}\" is not one of Staff Folio's, so \"{benefit.Category}\" was used.");
            }

            // The days must read as a whole number of at most 3650; anything else is noted
            // and left empty.
            var waiting = Cell("WaitingDays");
            if (waiting.Length > 0)
            {
                var days = ImportFields.ParseAmount(waiting);
                // "30" gives 30; "30.5" and "4000" are noted and left empty.
                if (days != null && days == Math.Floor(days.Value) && days <= 3650)
                {
                    benefit.WaitingDays = (int)days.Value;
                }
                else
                {
                    plan.Notes.Add($"{name}: the days after hire \"{waiting}\" could not be read and was left empty.");
                }
            }
            var minHours = Cell("MinHours");
            if (minHours.Length > 0)
            {
                var hours = ImportFields.ParseAmount(minHours);
                // A week has 168 hours, and 0 is not accepted.
                if (hours != null && hours > 0 && hours <= PartTime.MostHoursInAWeek)
                {
                    benefit.MinHours = hours;
                }
                else
                {
                    plan.Notes.Add($"{name}: the fewest hours a week \"{minHours}\" could not be read and was left empty.");
                }
            }

            benefit.EmployerCost = Cost(Cell("EmployerCost"), name, "employer cost", plan);
            benefit.EmployeeCost = Cost(Cell("EmployeeCost"), name, "employee cost", plan);
            // The cost period is only set when at least one cost was read.
            if (benefit.EmployerCost != null || benefit.EmployeeCost != null)
            {
                var frequency = Cell("CostPer").ToLowerInvariant();
                // Pay period is checked before year, so "per pay period or per year" reads as per
                // pay period. An empty cell means per month.
                benefit.CostPer = frequency.Contains("pay") || frequency.Contains("check") ? "per pay period"
                    : frequency.Contains("year") || frequency.Contains("annual") ? "per year"
                    : "per month";
                // "monthly" gives per month with no note. "biweekly" gives per month with a note.
                if (frequency.Length > 0 && !frequency.Contains("month") && benefit.CostPer == "per month")
                {
                    plan.Notes.Add($"{name}: \"{Cell("CostPer")}\" was not understood, so the costs were taken as per month.");
                }
            }
            plan.ToAdd.Add(benefit);
        }
        return plan;
    }

    /// <summary>A cost cell read as an amount, or null with a note when it is filled in but cannot be read.</summary>
    private static decimal? Cost(string text, string name, string what, Plan plan)
    {
        // An empty cell gives no cost and no note.
        if (text.Length == 0)
        {
            return null;
        }
        var value = ImportFields.ParseAmount(text);
        if (value == null)
        {
            plan.Notes.Add($"{name}: the {what} \"{text}\" could not be read and was left empty.");
        }
        return value;
    }

    /// <summary>What would be added to the package, what was skipped, and notes on what was read differently.</summary>
    public class Plan
    {
        public List<Benefit> ToAdd { get; } = [];
        public List<string> Skipped { get; } = [];
        public List<string> Notes { get; } = [];
    }
}
