using System.Globalization;
using System.Text.Json;

namespace StaffFolio;

/// <summary>
/// A saved way of looking at one report: which of its columns are shown,
/// which rows its filters keep, and how the rows are sorted and grouped,
/// kept under the name it was given.
///
/// A layout is only ever used for the report it was saved for. The saved
/// layouts are kept in the settings table.
/// </summary>
public static class ReportLayouts
{
    /// <summary>
    /// What a filter asks of a value, as the words shown to the user.
    /// </summary>
    public const string Is = "is";
    /// <summary>
    /// A filter holds its test as one of these exact phrases, and Problem and Passes match on them
    /// word for word. Rewording a phrase therefore changes which saved filters still match it.
    /// </summary>
    public const string IsNot = "is not";
    public const string Contains = "contains";
    public const string NotContains = "does not contain";
    public const string MoreThan = "is more than (or after)";
    public const string LessThan = "is less than (or before)";
    public const string AtLeast = "is at least (or on or after)";
    public const string AtMost = "is at most (or on or before)";
    public const string Empty = "is empty";
    public const string NotEmpty = "is not empty";

    /// <summary>The word each filter test is shown as, in the same order.</summary>
    public static readonly string[] Tests =
    {
        Is, IsNot, Contains, NotContains, MoreThan, LessThan, AtLeast, AtMost, Empty, NotEmpty
    };

    /// <summary>The row in the settings table the saved layouts are kept under.</summary>
    private const string SettingName = "ReportLayouts";

    /// <summary>
    /// Whether a filter's test is asking a question about a value at all.
    /// Is empty and is not empty need no value to compare with.
    /// </summary>
    public static bool NeedsValue(string test) =>
        test != Empty && test != NotEmpty;

    private static bool IsComparison(string test) =>
        test == MoreThan || test == LessThan || test == AtLeast || test == AtMost;

    /// <summary>The value in a row at a column, or nothing when the row is shorter.</summary>
    private static object? Cell(object[] row, int column) =>
        column < 0 || column >= row.Length ? null : row[column];

    /// <summary>True when a cell holds nothing at all, not even spaces.</summary>
    private static bool IsBlank(object? cell) => cell is null
        || (cell is string text && text.Trim().Length == 0);

    /// <summary>
    /// What kind of value a column holds across the whole report, ignoring
    /// any blank cells. A column that is all dates is a date column; one that
    /// mixes numbers and words reads as words.
    /// </summary>
    public static ColumnKind KindOf(Report source, int column)
    {
        // A row shorter than the column gives null here, so it counts as blank and has no say in
        // the kind.
        List<object?> held = source.Rows
            .Select(r => Cell(r, column))
            .Where(c => !IsBlank(c))
            .ToList();

        // A column with no values at all reads as words, so Problem turns down more-than and
        // less-than filters on it.
        if (held.Count == 0)
        {
            return ColumnKind.Text;
        }
        // Only DateTime values count as dates. A string that merely looks like a date makes the
        // column words.
        if (held.All(c => c is DateTime))
        {
            return ColumnKind.Date;
        }
        // Numbers mixed with dates fail both tests and read as words.
        if (held.All(Report.IsNumber))
        {
            return ColumnKind.Number;
        }
        return ColumnKind.Text;
    }

    /// <summary>
    /// A number as someone would have typed it: 75,000, $75,000 or 75000.
    /// </summary>
    private static decimal? ParseNumber(string text) =>
        decimal.TryParse(text.Replace("$", "").Replace(",", "").Trim(), NumberStyles.Number,
            CultureInfo.InvariantCulture, out decimal value)
            ? value
            : null;

    /// <summary>
    /// Why a filter cannot be applied to this report, or null when it can.
    /// A filter can ask something the column cannot answer: a date that is
    /// not a date, or more than something in a column of words. Those are
    /// left out rather than guessed at.
    /// </summary>
    public static string? Problem(Report source, ReportFilter filter)
    {
        // A column the report does not have is the first thing reported, even for "is empty" and
        // "is not empty".
        int column = Array.IndexOf(source.Columns, filter.Column);
        if (column < 0)
        {
            return $"This report has no column called \"{filter.Column}\".";
        }
        // Tests that need no value are accepted on any kind of column.
        if (!NeedsValue(filter.Test))
        {
            return null;
        }
        // A value of only spaces counts as nothing typed.
        if (filter.Value.Trim().Length == 0)
        {
            return $"Please type what \"{filter.Column}\" is compared with, or choose \"{Empty}\".";
        }
        // Contains works on the cell's text in any kind of column, so the value needs no parsing.
        if (filter.Test is Contains or NotContains)
        {
            return null;
        }

        ColumnKind kind = KindOf(source, column);
        if (kind == ColumnKind.Date && ImportFields.ParseDate(filter.Value) is null)
        {
            return $"\"{filter.Column}\" holds dates. Please type a date, for example 3/15/2026.";
        }
        if (kind == ColumnKind.Number && ParseNumber(filter.Value) is null)
        {
            return $"\"{filter.Column}\" holds numbers. Please type a number.";
        }
        // A word column accepts is, is not, contains, does not contain and the two empty tests,
        // but no ordering.
        if (kind == ColumnKind.Text && IsComparison(filter.Test))
        {
            return $"\"{filter.Column}\" holds words, so it cannot be more or less " +
                   $"than something. Choose \"{Is}\" or \"{Contains}\".";
        }
        return null;
    }

    /// <summary>Whether one row's value is kept by one filter.</summary>
    private static bool Passes(object? cell, ReportFilter filter, ColumnKind kind)
    {
        bool blank = IsBlank(cell);
        string text = Report.Text(cell).Trim();
        string wanted = filter.Value.Trim();

        switch (filter.Test)
        {
            case Empty:
                return blank;
            case NotEmpty:
                return !blank;
            case Contains:
                return text.Contains(wanted, StringComparison.OrdinalIgnoreCase);
            case NotContains:
                return !text.Contains(wanted, StringComparison.OrdinalIgnoreCase);
        }

        // The remaining tests compare one value with another. How depends on
        // what kind of column this is:
        //
        //   Date     compared by the date: earlier, the same or later
        //   Number   compared by the value: smaller, the same or bigger
        //   Text, or a blank cell, is only equal or not, without capitals
        //
        // A value that cannot be compared is neither equal to, more than nor
        // less than what was typed, and a blank cell is never more or less.
        int? comparison = null;

        // The cell's time of day is dropped, so a cell at 9:30 on a day compares as that day.
        if (!blank && kind == ColumnKind.Date && cell is DateTime date
            && ImportFields.ParseDate(wanted) is DateTime at)
        {
            comparison = date.Date.CompareTo(at);
        }
        else if (!blank && kind == ColumnKind.Number && Report.IsNumber(cell)
            && ParseNumber(wanted) is decimal number)
        {
            comparison = Convert.ToDecimal(cell, CultureInfo.InvariantCulture).CompareTo(number);
        }
        else if (kind == ColumnKind.Text || blank)
        {
            // A blank cell in a date or number column also lands here and is compared by its text.
            comparison = string.Equals(text, wanted, StringComparison.OrdinalIgnoreCase) ? 0 : null;
        }

        // A null comparison is false for every ordering and for is, but true for is not. A test
        // not in the list keeps every row.
        return filter.Test switch
        {
            Is => comparison == 0,
            IsNot => comparison != 0,
            MoreThan => !blank && comparison > 0,
            LessThan => !blank && comparison < 0,
            AtLeast => !blank && comparison >= 0,
            AtMost => !blank && comparison <= 0,
            _ => true,
        };
    }

    /// <summary>The columns a report shows on its own, leaving out its optional ones.</summary>
    public static List<string> UsualColumns(Report source) =>
        source.Columns.Where(c => !source.OptionalColumns.Contains(c)).ToList();

    /// <summary>
    /// Which of a report's columns a layout shows, in the layout's order.
    /// A column the layout names that this report does not have is left out.
    /// </summary>
    public static List<string> ShownColumns(Report source, ReportLayout layout)
    {
        // A column named twice is shown once, where it first appears.
        List<string> shown = layout.Columns
            .Where(c => source.Columns.Contains(c))
            .Distinct()
            .ToList();

        // A layout with nothing left to show falls back to what the report
        // shows on its own, rather than to a blank report.
        return shown.Count > 0 ? shown : UsualColumns(source);
    }

    /// <summary>
    /// Applies a layout to a report: keeps the rows its filters keep, sorts
    /// them, groups them, and shows only its columns. What comes back is a
    /// Report the screen and the printer can show as they would any other.
    /// </summary>
    public static Report Apply(Report source, ReportLayout layout)
    {
        IEnumerable<object[]> kept = source.Rows;

        // This uses the same condition as Describe, so the note lists exactly the filters applied.
        // A filter with a problem is skipped without a word.
        foreach (ReportFilter filter in layout.Filters.Where(
            f => Array.IndexOf(source.Columns, f.Column) >= 0 && Problem(source, f) is null))
        {
            int column = Array.IndexOf(source.Columns, filter.Column);
            ColumnKind kind = KindOf(source, column);
            kept = kept.Where(r => Passes(Cell(r, column), filter, kind)).ToList();
        }

        // Each column is sorted the way it is read: a date by date, a
        // number by its value and not what its text would be, words without
        // the capitals. A blank cell sorts after everything either way.
        int groupColumn = Array.IndexOf(source.Columns, layout.GroupBy);
        // The grouped column always sorts first and ascending, so each group's rows sit together
        // and the groups come in order. A later sort on that same column cannot reverse them.
        List<(int Column, bool Descending)> order = new();
        if (groupColumn >= 0)
        {
            order.Add((groupColumn, false));
        }
        order.AddRange(layout.Sorts
            .Where(s => Array.IndexOf(source.Columns, s.Column) >= 0)
            .Select(s => (Column: Array.IndexOf(source.Columns, s.Column), s.Descending)));

        if (order.Count > 0)
        {
            // OrderBy and ThenBy are stable, so rows that tie on every key keep their order from
            // the source.
            var sorted = kept.OrderBy(r => Cell(r, order[0].Column), new CellComparer(order[0].Descending));
            foreach ((int column, bool descending) in order.Skip(1))
            {
                // Each deconstructed foreach variable is new per pass, so each ThenBy keeps its
                // own column.
                sorted = sorted.ThenBy(r => Cell(r, column), new CellComparer(descending));
            }
            kept = sorted.ToList();
        }

        List<string> shown = ShownColumns(source, layout);
        // Every shown column comes from source.Columns, so no index here is -1.
        int[] map = shown.Select(c => Array.IndexOf(source.Columns, c)).ToArray();

        var report = new Report
        {
            Title = source.Title,
            Subtitle = source.Subtitle,
            Columns = shown.ToArray(),
        };

        // Money columns are held by position. They are moved to their new places: a money column
        // at 4 that is shown third becomes 2.
        for (int c = 0; c < map.Length; c++)
        {
            if (source.MoneyColumns.Contains(map[c]))
            {
                report.MoneyColumns.Add(c);
            }
        }

        List<object[]> kept_rows = kept.ToList();

        object[] PickColumns(object[] row) =>
            map.Select(c => Cell(row, c)).ToArray();

        if (groupColumn < 0)
        {
            report.Rows.AddRange(kept_rows.Select(PickColumns));
        }
        else
        {
            // A heading row per group, then its rows.
            foreach (IGrouping<string, object[]> group in kept_rows.GroupBy(
                r => Report.Text(Cell(r, groupColumn)).Trim(), StringComparer.CurrentCultureIgnoreCase))
            {
                // At least one cell, so the heading has somewhere to go even when no columns are
                // shown.
                var heading = new object[Math.Max(map.Length, 1)];
                // For example "Department: Sales   (4)". The key is the trimmed text of the
                // group's first row, and a blank key reads "(none)".
                heading[0] = $"{layout.GroupBy}: {(group.Key.Length > 0 ? group.Key : "(none)")}   ({group.Count()})";
                // The heading's index is taken before it is added, so it points at the heading
                // itself.
                report.GroupRows.Add(report.Rows.Count);
                report.Rows.Add(heading);
                report.Rows.AddRange(group.Select(PickColumns));
            }
        }

        string stated = Describe(source, layout);
        report.Note = string.Join("  ", new[] { source.Note, stated }.Where(t => t.Length > 0));
        return report;
    }

    /// <summary>
    /// The filters, sorts and groups a layout holds, read back in words, so
    /// the report says what it is showing.
    /// </summary>
    public static string Describe(Report source, ReportLayout layout)
    {
        List<string> said = new();

        // For example: Status is "Active", and Hired is empty.
        List<string> filters = layout.Filters
            .Where(f => source.Columns.Contains(f.Column) && Problem(source, f) is null)
            .Select(f => NeedsValue(f.Test)
                ? $"{f.Column} {f.Test} \"{f.Value.Trim()}\""
                : $"{f.Column} {f.Test}")
            .ToList();
        if (filters.Count > 0)
        {
            said.Add("Only lines where " + string.Join(", and ", filters) + ".");
        }

        List<string> sorts = layout.Sorts
            .Where(s => source.Columns.Contains(s.Column))
            .Select(s => s.Column + (s.Descending ? " (last first)" : ""))
            .ToList();
        if (sorts.Count > 0)
        {
            said.Add("Sorted by " + string.Join(", then ", sorts) + ".");
        }

        // A grouping is only mentioned when the report has that column, which is when Apply groups
        // by it.
        if (source.Columns.Contains(layout.GroupBy))
        {
            said.Add($"Grouped by {layout.GroupBy}.");
        }

        return string.Join(" ", said);
    }

    /// <summary>
    /// Sorts two cells of the same column the way the column is read, with
    /// the blank ones after the written ones whichever way round that is.
    /// Two dates compare by their dates, two numbers by their value, and
    /// anything else by its words without the capitals.
    /// </summary>
    private sealed class CellComparer : IComparer<object?>
    {
        private readonly bool _descending;

        public CellComparer(bool descending)
        {
            _descending = descending;
        }

        public int Compare(object? a, object? b)
        {
            bool aBlank = IsBlank(a);
            bool bBlank = IsBlank(b);
            // This returns before the direction is applied, so blanks come last for ascending and
            // descending alike.
            if (aBlank || bBlank)
            {
                return aBlank == bBlank ? 0 : (aBlank ? 1 : -1);
            }

            int order;
            // Cells of different kinds, such as a date and a number, fall through to comparing
            // their text.
            if (a is DateTime first && b is DateTime second)
            {
                order = first.CompareTo(second);
            }
            else if (Report.IsNumber(a) && Report.IsNumber(b))
            {
                order = Convert.ToDecimal(a, CultureInfo.InvariantCulture)
                    .CompareTo(Convert.ToDecimal(b, CultureInfo.InvariantCulture));
            }
            else
            {
                order = string.Compare(Report.Text(a), Report.Text(b), StringComparison.CurrentCultureIgnoreCase);
            }

            return _descending ? -order : order;
        }
    }

    public static List<ReportLayout> Load(Database db)
    {
        // A missing setting comes back as the empty default.
        string saved = db.GetSetting(SettingName, "");
        if (saved.Length == 0)
        {
            return new();
        }
        try
        {
            // Saved JSON of null gives null here, which becomes an empty list.
            return JsonSerializer.Deserialize<List<ReportLayout>>(saved) ?? new();
        }
        catch (JsonException)
        {
            // Saved layouts that cannot be read are left out rather than
            // stopping the report.
            return new();
        }
    }

    public static void Save(Database db, List<ReportLayout> layouts) =>
        db.SetSetting(SettingName, JsonSerializer.Serialize(layouts));

    /// <summary>
    /// Puts a layout in the list, replacing one that is already there under
    /// the same name, and saves the list. Keeping one never removes another.
    /// </summary>
    public static void Keep(Database db, ReportLayout layout)
    {
        List<ReportLayout> all = Load(db);
        // Names match without regard to capitals, so "weekly" replaces "Weekly" and the new
        // spelling is stored. Layouts of other reports with the same name are kept.
        all.RemoveAll(l => l.Report == layout.Report
            && string.Equals(l.Name, layout.Name, StringComparison.OrdinalIgnoreCase));
        all.Add(layout.Copy());
        Save(db, all);
    }

    public static void Remove(Database db, ReportLayout layout)
    {
        List<ReportLayout> all = Load(db);
        all.RemoveAll(l => l.Report == layout.Report
            && string.Equals(l.Name, layout.Name, StringComparison.OrdinalIgnoreCase));
        Save(db, all);
    }

    /// <summary>
    /// Only this report's layouts, ordered by name without regard to capitals.
    /// </summary>
    public static List<ReportLayout> For(Database db, string report) =>
        Load(db).Where(l => l.Report == report)
            .OrderBy(l => l.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
}

/// <summary>What kind of value a column holds, as KindOf reads it.</summary>
public enum ColumnKind
{
    Text,
    Date,
    Number
}

public class ReportFilter
{
    public string Column { get; set; } = "";
    public string Test { get; set; } = "is";
    public string Value { get; set; } = "";
}

public class ReportSort
{
    public string Column { get; set; } = "";
    public bool Descending { get; set; }
}

public class ReportLayout
{
    public string Name { get; set; } = "";
    public string Report { get; set; } = "";
    public List<string> Columns { get; set; } = new();
    public List<ReportFilter> Filters { get; set; } = new();
    public List<ReportSort> Sorts { get; set; } = new();
    public string GroupBy { get; set; } = "";

    /// <summary>
    /// True only when every part is empty, meaning the report shows as it would by default.
    /// </summary>
    public bool IsPlain => Columns.Count == 0 && Filters.Count == 0 && Sorts.Count == 0 && GroupBy.Length == 0;

    /// <summary>
    /// Lists and the filter and sort objects are new, so editing the copy never changes this
    /// layout.
    /// </summary>
    public ReportLayout Copy() => new()
    {
        Name = Name,
        Report = Report,
        Columns = Columns.ToList(),
        GroupBy = GroupBy,
        Filters = Filters.Select(f => new ReportFilter { Column = f.Column, Test = f.Test, Value = f.Value }).ToList(),
        Sorts = Sorts.Select(s => new ReportSort { Column = s.Column, Descending = s.Descending }).ToList(),
    };
}
