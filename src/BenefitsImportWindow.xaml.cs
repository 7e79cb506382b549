/*
 * Lets the user match each column of a spreadsheet to a benefit field, then adds the new benefits.
 * The constructor finds the heading row, keeps only the lines below it, and fills in one
 * ColumnMatch per heading from BenefitsImport's guesses. Import_Click turns the chosen matches
 * into field keys and checks them. It then asks BenefitsImport.Build for a plan against the names
 * already saved, asks the user to confirm, and saves each benefit.
 */
using System.Windows;

namespace StaffFolio;

/// <summary>
/// This is a new benefits list being brought in from a spreadsheet. The same
/// plan as Import Staff from a Spreadsheet, with the benefits' own lines.
/// </summary>
public partial class BenefitsImportWindow : Window
{
    /// <summary>
    /// Shown in each column's list of choices, and turned into an empty key in Import_Click.
    /// </summary>
    private const string LeaveOut = "(leave out)";

    private readonly Database _db;
    private readonly List<string[]> _rows;
    private readonly List<SpreadsheetImportWindow.ColumnMatch> _columns = new();

    public BenefitsImportWindow(Database db, string path, List<string[]> rows)
    {
        InitializeComponent();
        _db = db;

        int heading = BenefitsImport.FindHeadingRow(rows);
        string[] headings = rows[heading];
        _rows = rows.Skip(heading + 1).ToList();

        var targets = new[] { LeaveOut }.Concat(BenefitsImport.Fields.Select(f => f.Name)).ToList();
        string[] guesses = BenefitsImport.GuessColumns(headings);
        // If no column was guessed as Name, IndexOf gives -1 and Math.Max falls back to column 0.
        int nameColumn = Math.Max(0, Array.IndexOf(guesses, "Name"));
        // Examples come from the first line whose name cell does not start with "Example:", so the
        // template's example line is passed over. With no such line, an array of nulls gives empty
        // examples.
        string[] example = _rows.FirstOrDefault(r => !r[nameColumn].Trim()
            .StartsWith("Example:", StringComparison.OrdinalIgnoreCase)) ?? new string[headings.Length];

        for (int i = 0; i < headings.Length; i++)
        {
            _columns.Add(new SpreadsheetImportWindow.ColumnMatch
            {
                Heading = headings[i].Trim().Length > 0 ? headings[i].Trim() : $"(column {i + 1}, no heading)",
                Example = example[i] ?? "",
                Target = guesses[i].Length > 0 ? BenefitsImport.Fields.First(f => f.Key == guesses[i]).Name : LeaveOut,
                Targets = targets
            });
        }

        ColumnList.ItemsSource = _columns;

        SummaryText.Text =
            $"{Path.GetFileName(path)}: {_rows.Count} {(_rows.Count == 1 ? "line" : "lines")} below the headings." +
            (BenefitsImport.IsOwnTemplate(headings) ? " This is Staff Folio's own spreadsheet, so every column is already matched." : "");
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        // One key per column, in column order, with an empty string for a column left out. Build
        // gets this list along with the rows.
        var chosen = _columns.Select(c => c.Target == LeaveOut ? ""
            : BenefitsImport.Fields.First(f => f.Name == c.Target).Key).ToList();

        // Empty keys are dropped first, so several left-out columns do not count as a repeat.
        var twice = chosen.Where(k => k.Length > 0).GroupBy(k => k).FirstOrDefault(g => g.Count() > 1);
        if (twice != null)
        {
            Tell("\"" + BenefitsImport.Fields.First(f => f.Key == twice.Key).Name +
                 "\" has been chosen for more than one column. Choose it for one column only.");
            return;
        }

        if (!chosen.Contains("Name"))
        {
            Tell("Staff Folio needs to know each benefit's name.\n\nChoose \"Benefit\" for the column that holds it.");
            return;
        }

        var existing = _db.GetBenefits().Select(b => b.Name).ToList();
        var plan = BenefitsImport.Build(_rows, chosen, existing);

        if (plan.ToAdd.Count == 0)
        {
            Tell("No benefits would be added.\n\n" + Summary(plan.Skipped));
            return;
        }

        string question = (plan.ToAdd.Count == 1 ? "1 benefit" : plan.ToAdd.Count + " benefits") +
            " will be added to your standard package:\n\n" + Summary(plan.ToAdd.Select(b => "   " + b.Name).ToList()) +
            (plan.Skipped.Count > 0 ? $"\n\n{plan.Skipped.Count} skipped." : "") +
            "\n\nGo ahead?";

        if (MessageBox.Show(this, question, "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes)
            return;

        try
        {
            // Benefits are saved one at a time. If one throws, those saved before it stay and the
            // rest are not tried.
            foreach (var benefit in plan.ToAdd) _db.SaveBenefit(benefit);
        }
        catch (Exception ex)
        {
            Tell("The benefits could not all be added:\n\n" + ex.Message);
            return;
        }

        string done = (plan.ToAdd.Count == 1 ? "1 benefit was" : plan.ToAdd.Count + " benefits were") +
            " added. Check each one in the list.";
        if (plan.Skipped.Count > 0) done += $"\n\nSkipped ({plan.Skipped.Count}):\n" + Summary(plan.Skipped);
        if (plan.Notes.Count > 0) done += $"\n\nTo check ({plan.Notes.Count}):\n" + Summary(plan.Notes);

        Tell(done);
        // Setting DialogResult closes the window. The early returns above leave it open so the
        // user can change the matches.
        DialogResult = true;
    }

    /// <summary>
    /// Shows at most 12 lines. With 15 lines, the last three become "...and 3 more."
    /// </summary>
    private static string Summary(List<string> lines) =>
        string.Join("\n", lines.Take(12)) + (lines.Count > 12 ? $"\n...and {lines.Count - 12} more." : "");

    private void Tell(string message) =>
        MessageBox.Show(this, message, "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Information);
}
