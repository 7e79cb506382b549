namespace StaffFolio;

/// <summary>
/// Assumes every index in GroupRows is also a row in Rows. For example, 10 rows with 3 headings
/// gives a count of 7.
/// </summary>
public class Report
{
    /// <summary>
    /// The number of data rows — every row except the group
    /// headings — which is what the window's count should say.
    /// </summary>
    public int RecordCount => Rows.Count - GroupRows.Count;

    /// <summary>
    /// Tags a data row with the employee it belongs to, so that
    /// opening it — from a sheet where one employee's testing
    /// and leave follow under a heading each — takes whoever's
    /// row you were on rather than whoever happens to lead the
    /// sheet. Returns the row, ready to be filled.
    /// </summary>
    public object[] For(long employeeId, object[] row)
    {
        // Keyed by the array itself, so the tag holds only if this same array is the one added to
        // Rows; a copy is not tagged. Tagging a row again keeps the last id.
        _rowEmployee[row] = employeeId;
        return row;
    }

    /// <summary>
    /// Whose row this is, where the report knows — and it
    /// knows for every sheet that says whose each row is.
    /// </summary>
    public long? EmployeeOf(object[] row)
    {
        // Gives null for any row never passed to For, such as a heading that wasn't tagged.
        return _rowEmployee.TryGetValue(row, out long id) ? id : null;
    }

    /// <summary>
    /// How one cell reads — money in a sum is a decimal, and
    /// a number that means dollars should read as dollars.
    /// </summary>
    public string CellText(object? cell, int column)
    {
        // Only a decimal in a money column reads as currency. Any other value in that column, like
        // the text of a heading row, falls through to plain text.
        if (cell is decimal number && MoneyColumns.Contains(column))
        {
            return number.ToString("C2", System.Globalization.CultureInfo.CurrentCulture);
        }
        return Text(cell);
    }

    /// <summary>
    /// How a cell reads anywhere: a date as a short date, a
    /// decimal with grouping and no trailing zeros, nothing as
    /// an empty string.
    /// </summary>
    public static string Text(object? cell)
    {
        // Output follows the current culture. For example, 1234.5m reads "1,234.5" and 2m reads
        // "2" under en-US.
        return cell switch
        {
            null => "",
            DateTime date => date.ToShortDateString(),
            decimal number => number.ToString("#,##0.##", System.Globalization.CultureInfo.CurrentCulture),
            _ => cell.ToString() ?? ""
        };
    }

    /// <summary>
    /// Only int, long and decimal count; a double or float does not.
    /// </summary>
    public static bool IsNumber(object? cell)
    {
        return cell is int || cell is long || cell is decimal;
    }

    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public string[] Columns { get; set; } = Array.Empty<string>();
    public List<object[]> Rows { get; } = new();

    /// <summary>
    /// Which columns hold dollar amounts, so in the grid they
    /// line up on the decimal and read as money — and, where a
    /// column has several kinds of number in it, so the blank
    /// row that labels another group still reads as text.
    /// </summary>
    public HashSet<int> MoneyColumns { get; } = new();

    /// <summary>
    /// A sentence about what the report is — why this list is
    /// this list — shown above the grid. Shown in print, too.
    /// </summary>
    public string Note { get; set; } = "";

    /// <summary>
    /// Dropdowns in the filter bar, each narrowing one column
    /// by a term the rows already hold, so a salary history can
    /// be read for just the increases, or a sheet of employees
    /// for just a department — one record, many lists.
    /// </summary>
    public List<DropDown> DropDowns { get; } = new();

    public record DropDown(int Column, string[] Choices, bool AnyValue, string Prompt);

    /// <summary>
    /// Which columns belong with an option, so one that nobody
    /// has a value for is filed away with it rather than left
    /// on a sheet telling you about something that isn't there.
    /// </summary>
    public HashSet<string> OptionalColumns { get; } = new();

    /// <summary>
    /// Rows that are a heading for the ones after them — a
    /// person's name above their contractors — so they have something
    /// in the first column and nothing elsewhere, and read as
    /// what they are rather than as a blank contractor record.
    /// </summary>
    public HashSet<int> GroupRows { get; } = new();

    /// <summary>
    /// Uses reference equality, so two rows with identical cells belonging to different employees
    /// never share a tag.
    /// </summary>
    readonly Dictionary<object[], long> _rowEmployee
        = new(ReferenceEqualityComparer.Instance);
}
