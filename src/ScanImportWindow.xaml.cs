/*
 * Builds one row for each import field marked for scanning, fills in any suggestion but leaves it
 * unticked, and shows the lines read from the document with a note on how they were read. The user
 * edits or ticks rows. Use_Click gathers the ticked, non-blank values, trimmed, into Values and
 * closes with a true DialogResult only when at least one value is kept and, for a new employee,
 * both first and last name are among them. Callers read Values, ForCurrentEmployee and Section
 * once the dialog closes.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;

namespace StaffFolio;

/// <summary>
/// Shows what was read from a document and lets the user tick the suggested details
/// to keep, for a new employee or the one open now.
/// </summary>
public partial class ScanImportWindow : Window
{
    const string PersonnelFile = "Documents (general personnel file)";
    const string ConfidentialFile = "Confidential Records (I-9 or medical)";

    readonly string _path;
    readonly List<SuggestRow> _rows;

    public bool ForCurrentEmployee => CurrentRadio.IsChecked ?? false;

    /// <summary>
    /// Only an exact match with ConfidentialFile gives the confidential section, so the personnel
    /// entry or no selection at all both map to General.
    /// </summary>
    public string Section => (string)SectionBox.SelectedItem == ConfidentialFile ? EmployeeDocument.Confidential : EmployeeDocument.General;

    public Dictionary<string, string> Values { get; } = new();

    public ScanImportWindow(string path, DocumentReader.ReadResult read, Dictionary<string, string> suggestions, string? currentEmployeeName)
    {
        InitializeComponent();
        _path = path;
        _rows = ImportFields.All
            .Where(f => f.Scan)
            .Select(f =>
            {
                var row = new SuggestRow { Key = f.Key, Name = f.Name };
                // Suggest sets the text without raising change events and keeps Use false, so a
                // suggested value stays unticked until the user agrees with it.
                if (suggestions.TryGetValue(f.Key, out var suggested)) row.Suggest(suggested);
                return row;
            })
            .ToList();
        RowList.ItemsSource = _rows;
        LinesBox.Text = string.Join("\r\n", read.Lines);

        // Counts rows that received a suggestion, since only those have text before the user
        // types; three suggestions among eight rows give "3 details were found."
        var found = _rows.Count(r => r.Value.Length > 0);
        HowReadText.Text =
            (read.Scanned
                ? "This is a scan, so it was read with Windows' built-in text reader. Scans are often misread, especially numbers and dates. "
                : "This PDF contains typed text, which was read directly. ") +
            (found == 0
                ? "No details were found next to labels such as \"Name:\". You can type them in on the right."
                : $"{found} details were found.");

        SectionBox.ItemsSource = new[] { PersonnelFile, ConfidentialFile };
        SectionBox.SelectedIndex = 0;

        // With no employee open, the choice of the current employee is hidden so the user cannot
        // pick it.
        if (currentEmployeeName is null)
        {
            CurrentRadio.Visibility = Visibility.Collapsed;
            return;
        }
        CurrentRadio.Content = currentEmployeeName + ", who is open now";
    }

    void OpenDocument_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo(_path) { UseShellExecute = true });
    }

    void Use_Click(object sender, RoutedEventArgs e)
    {
        // Cleared on every click so values from an earlier, rejected attempt are not kept.
        Values.Clear();
        foreach (var row in _rows.Where(r => r.Use && r.Value.Trim().Length > 0))
            Values[row.Key] = row.Value.Trim();

        if (Values.Count == 0)
        {
            MessageBox.Show(this,
                "No values are checked yet.\n\nTick the box beside each value that is right, then click Use Checked Values.",
                "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // These keys must match the keys in ImportFields for a new employee's names to be
        // recognised.
        if (!ForCurrentEmployee && (!Values.ContainsKey("FirstName") || !Values.ContainsKey("LastName")))
        {
            MessageBox.Show(this,
                "A new employee needs a first name and a last name.\n\nType them in if they were not found, and check their boxes.",
                "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        DialogResult = true;
    }

    /// <summary>One detail that can be taken over: a suggestion is shown unticked until the user agrees with it.</summary>
    public class SuggestRow : INotifyPropertyChanged
    {
        bool _use;
        string _value = "";

        public event PropertyChangedEventHandler? PropertyChanged;

        public string Key { get; set; } = "";
        public string Name { get; set; } = "";

        public bool Use
        {
            get => _use;
            set
            {
                _use = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Use)));
            }
        }

        public string Value
        {
            get => _value;
            set
            {
                // Returning on an unchanged value keeps a row the user unticked from being ticked
                // again when the same text is written back.
                if (_value == value) return;
                _value = value;
                // Typing non-blank text ticks the row automatically, and clearing it unticks it.
                Use = value.Trim().Length > 0;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
            }
        }

        public void Suggest(string value)
        {
            _value = value;
            _use = false;
        }
    }
}
