/*
 * Turns an existing Word employment agreement into a template by swapping chosen wording for tags.
 * The user picks a .docx whose paragraphs are kept in _paragraphs; each TagRow holds the wording
 * to find for one tag, typed in or filled from a chosen employee's details. Every change to a
 * row's Find calls Recount, which widens the wording with TermPhrase, counts matches through
 * WordTemplate, shows the result on each row and enables Make only when something is found.
 * Make_Click checks for repeated wording and a missing name, asks before replacing a template,
 * writes the swapped copy to a temp file, stores it and clears the saved field maps.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace StaffFolio;

public partial class TemplateBuilderWindow : Window
{
    /// <summary>
    /// One row of the list per tag; its Find is the wording to replace and FoundText the status
    /// shown beside it.
    /// </summary>
    public class TagRow : INotifyPropertyChanged
    {
        public string Tag { get; set; } = "";
        public string TagText => "{" + Tag + "}";
        /// <summary>
        /// Set by the window to Recount, so each edit of Find refreshes every row.
        /// </summary>
        public Action? Changed;

        string _find = "";
        /// <summary>
        /// Returns early when the value is unchanged, so setting the same wording raises no event
        /// and no Recount.
        /// </summary>
        public string Find { get => _find; set { if (_find == value) return; _find = value; PropertyChanged?.Invoke(this, new(nameof(Find))); Changed?.Invoke(); } }

        string _foundText = "";
        public string FoundText { get => _foundText; set { _foundText = value; PropertyChanged?.Invoke(this, new(nameof(FoundText))); } }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    readonly Database _db;
    readonly List<TagRow> _rows;
    /// <summary>
    /// Stays empty, and _sourcePath null, until a document is read successfully; Recount shows no
    /// counts while _sourcePath is null.
    /// </summary>
    List<string> _paragraphs = new();
    string? _sourcePath;
    /// <summary>
    /// True while Employee_Changed fills every row, so the per-row Changed calls skip Recount and
    /// one Recount runs at the end.
    /// </summary>
    bool _filling;

    public TemplateBuilderWindow(Database db, IReadOnlyList<Employee> employees)
    {
        InitializeComponent();
        _db = db;
        // Company Name and Company Address get no row.
        _rows = AgreementService.Tags
            .Where(t => t.Tag is not ("Company Name" or "Company Address"))
            .Select(t => new TagRow { Tag = t.Tag }).ToList();
        // Hooked up before the first Recount so later edits are counted.
        foreach (var row in _rows) row.Changed = Recount;

        RowList.ItemsSource = _rows;
        EmployeeBox.ItemsSource = employees;
        Recount();
    }

    /// <summary>
    /// Only rows with wording take part; each Find is replaced by TermPhrase.Widen's result against
    /// the current paragraphs, and row order is kept.
    /// </summary>
    List<(string Find, string Tag)> Swaps() => _rows
        .Where(r => r.Find.Trim().Length > 0)
        .Select(r => (Find: TermPhrase.Widen(_paragraphs, r.Tag, r.Find), r.Tag))
        .ToList();

    void Choose_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose the old employment agreement (Word file)",
            Filter = "Word file|*.docx"
        };
        if (dialog.ShowDialog(this) != true) return;

        // A OneDrive path is refused before anything is read.
        if (DocumentStore.IsOneDrivePath(dialog.FileName))
        {
            Tell("That file is in a OneDrive folder. Staff Folio does not read from OneDrive.\n\n" +
                 "Copy the file to a folder on this computer and try again.");
            return;
        }
        // Checked again here with a case-insensitive match, since a typed file name is not held to
        // the dialog's filter.
        if (!dialog.FileName.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
        {
            Tell("Please choose a Word file ending in .docx.\n\n" +
                 "If the employment agreement is a PDF or an older .doc file, convert it to a " +
                 "Word .docx file outside Staff Folio first.");
            return;
        }

        // If reading throws or finds no wording, the previous document's paragraphs stay as they were.
        List<string> paragraphs;
        try { paragraphs = WordTemplate.ReadParagraphs(dialog.FileName); }
        catch (Exception error)
        {
            Tell("That file could not be read:\n\n" + error.Message +
                 "\n\nIf it is open in Word, close it and try again.");
            return;
        }
        if (paragraphs.Count == 0)
        {
            Tell("No wording was found in that file.\n\n" +
                 "If it was converted from a scan, the pages may still be pictures. Convert it again " +
                 "with a program that turns the scan into words you can edit.");
            return;
        }

        // The old document is replaced only here, after a successful read that found wording.
        _paragraphs = paragraphs;
        _sourcePath = dialog.FileName;
        FileText.Text = Path.GetFileName(dialog.FileName);
        // Paragraphs are shown in the preview with a blank line between them.
        PreviewBox.Text = string.Join("\r\n\r\n", _paragraphs);
        Recount();
    }

    void Employee_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection or any item that is not an Employee changes nothing.
        if (EmployeeBox.SelectedItem is not Employee emp) return;

        // The department is matched by name without regard to case; no match passes null.
        var department = _db.GetDepartments().FirstOrDefault(d =>
            string.Equals(d.Name, emp.Department, StringComparison.OrdinalIgnoreCase));
        // An employee with no saved agreement uses a new Agreement, and only the first pay rate is
        // passed, or null if there is none.
        var values = AgreementService.BuildValues(
            _db.GetCompany(), emp,
            _db.GetAgreement(emp.Id) ?? new Agreement(), department,
            _db.GetPayRates(emp.Id).FirstOrDefault());

        _filling = true;
        foreach (var row in _rows)
            row.Find = row.Tag == "Agreement Date" ? ""
                : values.GetValueOrDefault(row.Tag, "");
        _filling = false;
        Recount();
    }

    void Recount()
    {
        if (_filling) return;

        var swaps = Swaps();
        // counts stays null until a document has been chosen.
        var counts = _sourcePath == null ? null : WordTemplate.CountSwaps(_paragraphs, swaps);
        foreach (var row in _rows)
        {
            // A blank row shows TermPhrase's example for its tag instead of a count.
            if (row.Find.Trim().Length == 0)
            {
                row.FoundText = TermPhrase.Example(row.Tag);
                continue;
            }
            if (counts == null) { row.FoundText = ""; continue; }

            // Counts of 0, 1 and 3 show as "Not found", "Found once" and "Found 3 times".
            int n = counts[row.Tag];
            row.FoundText = n == 1 ? "Found once" : n == 0 ? "Not found" : $"Found {n} times";
            // When widening changed the wording, beyond letter case, the wording actually searched
            // for is shown after the count.
            var widened = swaps.First(s => s.Tag == row.Tag).Find;
            if (n > 0 && !string.Equals(widened, row.Find.Trim(), StringComparison.OrdinalIgnoreCase))
                row.FoundText += ": \"" + widened + "\"";
            else if (n > 0 && TermPhrase.Applies(row.Tag) && TermPhrase.IsNumberOnly(row.Find))
                row.FoundText += ", the number only";
        }

        // Make is enabled only with a document chosen and at least one tag found.
        MakeButton.IsEnabled = counts != null && counts.Values.Any(n => n > 0);
    }

    void Make_Click(object sender, RoutedEventArgs e)
    {
        if (_sourcePath == null) return;
        var swaps = Swaps();

        // The same wording in two rows, compared after widening and without regard to case, stops
        // the build; only the first such wording is named.
        var repeated = swaps.GroupBy(s => s.Find, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (repeated != null)
        {
            Tell("The words \"" + repeated.Key + "\" are typed in more than one box. " +
                 "Staff Folio cannot tell which tag they should become.\n\nLeave them in one box only.");
            return;
        }
        // When no name tag is among the swaps, the user must confirm; the dialog defaults to No.
        if (!swaps.Any(s => s.Tag is "Employee Name" or "First Name" or "Last Name") &&
            MessageBox.Show(this, "The {Employee Name} box is empty.\n\n" +
                "The old employee's name will stay in the template and would appear in every " +
                "employee's employment agreement.\n\nMake the template anyway?",
                "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        string current = _db.GetCompany().TemplateFile;
        // Asks only when a template is recorded and its file still exists.
        if (current.Length > 0 && Secure.Exists(AgreementService.TemplatePath(_db, current)) &&
            MessageBox.Show(this, "Your company already has an employment agreement template. Replace it with this new one?\n\n" +
                "Employment agreements already created for employees are not changed.",
                "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        // The swapped copy is written here first and deleted in the finally block whether storing
        // succeeds or fails.
        string temp = Path.Combine(DocumentStore.TempFolder(_db), "New template.docx");
        Dictionary<string, int> made;
        try
        {
            // SwapForTags returns how many places each tag replaced; StoreTemplate returns the
            // name that is then recorded as the company's template.
            made = WordTemplate.SwapForTags(_sourcePath, temp, swaps);
            string stored = AgreementService.StoreTemplate(_db, temp);
            _db.SetTemplateFile(stored);
            // A replaced template is read word for word from now on. Anything keyed
            // over an older template's wording (Find / Replace) would swap nothing.
            _db.SaveTemplateFields(Array.Empty<TemplateFieldMap>());
        }
        catch (Exception error)
        {
            Tell("The template could not be made:\n\n" + error.Message +
                 "\n\nIf the old employment agreement is open in Word, close it and try again.");
            return;
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }

        // Tags that were searched for but replaced nowhere are listed by name in the message.
        var notFound = swaps.Where(s => made[s.Tag] == 0).Select(s => "{" + s.Tag + "}").ToList();
        Tell($"Your template has been made. {made.Values.Sum()} places were swapped for tags.\n\n" +
             (notFound.Count > 0 ? "Not found, so not swapped: " + string.Join(", ", notFound) + ".\n\n" : "") +
             "Click Open Template in Company Settings, Employment Agreement Template and Terms, " +
             "and read it through once. Any detail of the old employee that is still there can be " +
             "replaced with a tag by hand.");
        // Setting DialogResult closes the window and tells the caller the template was made.
        DialogResult = true;
    }

    void Tell(string message)
        => MessageBox.Show(this, message, "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Information);
}
