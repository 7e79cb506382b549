/*
 * Lets the user match each column of a spreadsheet to an employee field before importing. The
 * constructor treats the first row as headings, lists every spreadsheet-fillable field and custom
 * field by display name, and preselects the guess from EmployeeImport.GuessColumns. On Import the
 * chosen names are turned back into field keys and checked, then passed to EmployeeImport.Build,
 * and after a confirmation the planned employees are added in one database call. _keyOfName is the
 * single translation between the names shown in the lists and the keys the import code uses.
 */
using System.IO;
using System.Windows;

namespace StaffFolio;

public partial class SpreadsheetImportWindow : Window
{
    private const string LeaveOut = "(leave out)";

    private readonly Database _db;
    private readonly List<string[]> _rows;
    private readonly List<Employee> _existing;
    private readonly List<CustomField> _customFields;
    private readonly List<ColumnMatch> _columns = new();
    private readonly Dictionary<string, string> _keyOfName = new();

    public SpreadsheetImportWindow(Database db, string path, List<string[]> rows, List<Employee> existing)
    {
        InitializeComponent();
        _db = db;
        // Rows after the first are data, and rows[0] is kept only as the heading.
        _rows = rows.Skip(1).ToList();
        _existing = existing;
        var heading = rows[0];
        _customFields = db.GetCustomFields();

        // The fields that can be filled from a spreadsheet (ImportFields.cs).
        foreach (var field in ImportFields.All.Where(f => f.Spreadsheet))
            _keyOfName[field.Name] = field.Key;
        // A custom field joins the import under its own name.
        foreach (var field in _customFields)
            _keyOfName[CustomFields.ImportName(field)] = CustomFields.ImportKey(field);

        // Reverse map, so a guessed key can be shown as its display name.
        var nameOfKey = _keyOfName.ToDictionary(p => p.Value, p => p.Key);
        var choices = new[] { LeaveOut }.Concat(_keyOfName.Keys).ToList();
        var guesses = EmployeeImport.GuessColumns(heading, _customFields);
        for (var i = 0; i < heading.Length; i++)
            _columns.Add(new ColumnMatch
            {
                Heading = heading[i].Trim().Length > 0 ? heading[i].Trim() : $"(column {i + 1}, no heading)",
                Example = _rows[0][i],
                Target = guesses[i].Length > 0 ? nameOfKey[guesses[i]] : LeaveOut,
                Targets = choices,
            });
        ColumnList.ItemsSource = _columns;

        SummaryText.Text = $"{Path.GetFileName(path)}: {_rows.Count} rows below the heading row.";
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        // One key per column, in column order, with an empty string for a left-out column.
        var keys = _columns.Select(c => c.Target == LeaveOut ? "" : _keyOfName[c.Target]).ToList();
        // Left-out columns are excluded, so any number of columns may be left out while a real
        // field may be chosen only once.
        var twice = keys.Where(k => k.Length > 0).GroupBy(k => k).FirstOrDefault(g => g.Count() > 1);
        if (twice is not null)
        {
            Tell("\"" + _keyOfName.First(p => p.Value == twice.Key).Key +
                 "\" has been chosen for more than one column. Choose it for one column only.");
            return;
        }
        if (!(keys.Contains("FullName") || (keys.Contains("FirstName") && keys.Contains("LastName"))))
        {
            Tell("Staff Folio needs to know each employee's name.\n\nChoose \"First name\" and " +
                 "\"Last name\" for two columns, or \"Full name (first and last together)\" for one.");
            return;
        }

        var plan = EmployeeImport.Build(_rows, keys, _existing, _customFields);
        // When nothing would be added, the skipped reasons are shown and no confirmation is asked.
        if (plan.ToAdd.Count == 0)
        {
            Tell("No employees would be added.\n\n" + Summary(plan.Skipped));
            return;
        }
        var ask = $"{plan.ToAdd.Count} employees will be added to Staff Folio." +
            (plan.Skipped.Count > 0 ? $"\n{plan.Skipped.Count} rows will be skipped." : "") +
            "\n\nGo ahead?";
        if (MessageBox.Show(this, ask, "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Question) !=
            MessageBoxResult.Yes) return;

        try
        {
            _db.AddEmployees(plan.ToAdd);
        }
        catch (Exception ex)
        {
            Tell("The employees could not be added, and nothing was changed:\n\n" + ex.Message);
            return;
        }

        var report = $"{plan.ToAdd.Count} employees were added.";
        if (plan.Skipped.Count > 0) report += $"\n\nSkipped ({plan.Skipped.Count}):\n" + Summary(plan.Skipped);
        if (plan.Notes.Count > 0) report += $"\n\nTo check ({plan.Notes.Count}):\n" + Summary(plan.Notes);
        Tell(report);
        DialogResult = true;
    }

    /// <summary>
    /// Caps a list at 12 lines, so 15 entries show the first 12 and then "...and 3 more."
    /// </summary>
    private static string Summary(List<string> lines) =>
        string.Join("\n", lines.Take(12)) + (lines.Count > 12 ? $"\n...and {lines.Count - 12} more." : "");

    private void Tell(string message) =>
        MessageBox.Show(this, message, "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Information);

    public class ColumnMatch
    {
        public string Heading { get; set; } = "";
        public string Example { get; set; } = "";
        public string Target { get; set; } = LeaveOut;
        public List<string> Targets { get; set; } = new();
    }
}
