/*
 * Shows the injury log one year at a time, and reads, saves and deletes injury entries through the
 * database. Reload pulls every entry, fills the year list and calls ShowYear, which filters, sorts
 * and totals the chosen year. The _ready flag stops the year list's own change events from
 * redrawing the grid in the middle of a reload. Add and Edit open InjuryWindow on an entry, seal
 * it when a vault key is set, save it and reload. Print and Export both work from the
 * Injuries.YearLog table for the selected year.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace StaffFolio;

public partial class InjuryLogWindow : Window
{
    private readonly Database _db;
    private readonly Company _company;
    private readonly List<Employee> _employees;
    private List<Injury> _all = new();
    /// <summary>
    /// False while Reload is resetting the year list, so Year_Changed ignores the selection changes
    /// that the reset causes.
    /// </summary>
    private bool _ready;

    public InjuryLogWindow(Database db, Company company, List<Employee> employees)
    {
        InitializeComponent();
        _db = db;
        _company = company;
        _employees = employees;
        Reload(DateTime.Today.Year);
        _ready = true;
    }

    /// <summary>
    /// Falls back to the current year while nothing is selected.
    /// </summary>
    private int Year => YearBox.SelectedItem is int y ? y : DateTime.Today.Year;

    private void Reload(int year)
    {
        _ready = false;
        // What comes back from the database is what is on the screen, not what is sealed inside it.
        _all = _db.GetInjuries().Select(Vault.ForScreen).ToList();
        List<int> years = Injuries.Years(_all, DateTime.Today);
        YearBox.ItemsSource = years;
        // Keeps the requested year when it is in the list, otherwise moves to the current year.
        YearBox.SelectedItem = years.Contains(year) ? year : DateTime.Today.Year;
        _ready = true;
        ShowYear();
    }

    private void Year_Changed(object sender, SelectionChangedEventArgs e) { if (_ready) ShowYear(); }

    private void ShowYear()
    {
        // Entries on the same day are ordered by case number.
        List<Injury> shown = _all.Where(x => x.InjuryDate.Year == Year).OrderBy(x => x.InjuryDate).ThenBy(x => x.CaseNumber).ToList();
        Grid.ItemsSource = shown;
        // Blank day counts add nothing, so entries with 2, no value and 3 days away total 5.
        TotalsText.Text = $"{shown.Count} {(shown.Count == 1 ? "entry" : "entries")} in {Year}.   " +
                          $"Days away from work: {shown.Sum(x => x.DaysAway ?? 0)}.   " +
                          $"Days on restricted work: {shown.Sum(x => x.DaysRestricted ?? 0)}.";
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        int year = Year;
        // A new entry is dated within the year being viewed: today for the current year, otherwise
        // the first of January of that year.
        DateTime date = year == DateTime.Today.Year ? DateTime.Today : new DateTime(year, 1, 1);
        Edit(new Injury { InjuryDate = date, CaseNumber = Injuries.NextCaseNumber(_all, year) });
    }

    // Double clicking a row opens it.
    private void Grid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (Grid.SelectedItem is Injury entry) Edit(entry);
    }

    private void Edit_Click(object sender, RoutedEventArgs e) { if (Selected() is { } e2) Edit(e2); }

    private Injury? Selected()
    {
        if (Grid.SelectedItem is Injury entry) return entry;
        Tell("Click an entry in the list first.");
        return null;
    }

    private void Edit(Injury entry)
    {
        // The outcomes of all loaded entries are passed so the dialog can offer them as choices.
        var w = new InjuryWindow(entry, _employees, _all.Select(x => x.Outcome))
        {
            Owner = this
        };
        if (w.ShowDialog() == true)
        {
            // Do not take the screen's copy as it is. While the vault is open that copy still carries the real words.
            Injury passed = w.Entry;
            // The year is read from the edited entry so the list reopens on that entry's year,
            // even when its date was moved to another year.
            int year = passed.InjuryDate.Year;

            if (Vault.Key != null) Vault.SealInjury(Vault.Key, passed);

            _db.SaveInjury(passed);
            Reload(year);
        }
        else Reload(Year);
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is not { } entry) return;
        // No is the default button, so pressing Enter does not delete.
        if (System.Windows.MessageBox.Show(this,
                $"Delete this entry?\n\n{entry.CaseNumber}   {entry.DateText}   {entry.PersonName}\n\nThis cannot be undone.",
                "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        _db.DeleteInjury(entry.Id);
        Reload(Year);
    }

    /// <summary>
    /// Prints the selected year's table from Injuries.YearLog, the same table that Export writes.
    /// </summary>
    private void Print_Click(object sender, RoutedEventArgs e)
        => ReportPrinter.Print(_company.Name, Injuries.YearLog(_all, Year, _company.Name), 8.0);

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // Anything but Yes stops the export before the file dialog opens.
        if (System.Windows.MessageBox.Show(this,
                "The Excel file will hold the injury log in a form anyone can read. It is not encrypted.\n\n" +
                "Save it anyway?",
                "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        var save = new SaveFileDialog
        {
            Title = "Save the injury log as an Excel file",
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            FileName = $"Workplace injury log {Year}.xlsx"
        };
        if (save.ShowDialog(this) != true) return;

        // Records do not belong in OneDrive.
        if (DocumentStore.IsOneDrivePath(save.FileName))
        {
            Tell("Staff Folio does not save to OneDrive. Please choose a folder on this computer.");
            return;
        }

        // Only file-access errors are caught. The return keeps Explorer from opening after a failed
        // save.
        try { XlsxWriter.Write(save.FileName, Injuries.YearLog(_all, Year, _company.Name)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Tell("The file could not be saved. If a file with this name is open in Excel, close it and try again."); return; }
        // Opens Explorer with the new file highlighted.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{save.FileName}\"") { UseShellExecute = true });
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Information message owned by this window, used for both hints and errors.
    /// </summary>
    private void Tell(string message) => System.Windows.MessageBox.Show(this, message, "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Information);
}
