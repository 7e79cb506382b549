/*
 * Shows the benefits stored in the database and lets the user add, edit, delete or import them.
 * Each change goes straight to the database and is followed by Reload, which replaces the grid's
 * list with a fresh read. Importing reads the file with SpreadsheetReader and checks that it has a
 * heading row with a line below. It then hands the rows to BenefitsImportWindow. The blank
 * template is written with XlsxWriter.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace StaffFolio;

/// <summary>
/// The organization's standard package of benefits, the ones an employer
/// offers to everyone. A spreadsheet can bring the whole list in at once.
/// </summary>
public partial class BenefitsSetupWindow : Window
{
    private readonly Database _db;

    public BenefitsSetupWindow(Database db)
    {
        InitializeComponent();
        _db = db;
        Reload();
    }

    /// <summary>
    /// Reads the list anew each time and shows the empty hint only when nothing is stored.
    /// </summary>
    private void Reload()
    {
        var all = _db.GetBenefits();
        PackageGrid.ItemsSource = all;
        EmptyHint.Visibility = all.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SaveBlank_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "Save the blank benefits spreadsheet",
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            FileName = "Staff Folio benefits spreadsheet.xlsx"
        };

        if (dialog.ShowDialog(this) != true) return;

        // The path is checked after the dialog closes, so a OneDrive folder chosen there is
        // refused before anything is written.
        if (DocumentStore.IsOneDrivePath(dialog.FileName))
        {
            Tell("Staff Folio does not save to OneDrive. Please choose a folder on this computer.");
            return;
        }

        try
        {
            XlsxWriter.Write(dialog.FileName, BenefitsImport.Template());
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Tell("The spreadsheet could not be saved:\n\n" + ex.Message +
                 "\n\nIf a file with that name is open in Excel, close it and try again.");
            return;
        }

        Tell("The blank spreadsheet has been saved:\n\n" + dialog.FileName +
             "\n\nFill in one line for each benefit, or ask your insurance broker to. Delete the example line." +
             " Then click Import Benefits from a Spreadsheet here.");
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose the spreadsheet of benefits",
            Filter = "Excel or CSV file|*.xlsx;*.xlsm;*.xls;*.csv"
        };

        if (dialog.ShowDialog(this) != true) return;

        if (DocumentStore.IsOneDrivePath(dialog.FileName))
        {
            Tell("That file is in a OneDrive folder. Staff Folio does not read from OneDrive.\n\n" +
                 "Copy the file to a folder on this computer and try again.");
            return;
        }

        List<string[]> rows;
        try
        {
            rows = SpreadsheetReader.Read(dialog.FileName);
        }
        catch (NotSupportedException ex)
        {
            Tell(ex.Message);
            return;
        }
        catch (Exception ex)
        {
            Tell("That file could not be read:\n\n" + ex.Message +
                 "\n\nIf it is open in Excel, close it and try again.");
            return;
        }

        // Counts the rows from the heading row down, which must be at least the heading plus one
        // line. With the heading found at index 3, five or more rows pass and four do not.
        if (rows.Count - BenefitsImport.FindHeadingRow(rows) < 2)
        {
            Tell("The spreadsheet needs a row of headings (such as Benefit, Employer cost, Employee cost) " +
                 "with at least one benefit below it, on its first sheet.");
            return;
        }

        new BenefitsImportWindow(_db, dialog.FileName, rows) { Owner = this }.ShowDialog();
        // Reload runs whether or not the import window saved anything.
        Reload();
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var benefit = new Benefit { OwnerId = 0 };
        var window = new BenefitWindow(benefit) { Owner = this };
        if (window.ShowDialog() != true) return;

        var name = window.Benefit.Name;
        // The name is checked after the dialog closes, ignoring case, so "dental" is refused when
        // "Dental" exists. What was typed in the dialog is then not saved.
        if (_db.GetBenefits().Any(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            Tell("\"" + name + "\" is already in the standard package. Click it and choose Edit to change it.");
            return;
        }

        _db.SaveBenefit(window.Benefit);
        Reload();
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (PackageGrid.SelectedItem is not Benefit benefit)
        {
            Tell("Click a benefit in the list first.");
            return;
        }

        var window = new BenefitWindow(benefit) { Owner = this };
        // Reload runs even when the dialog is cancelled, so the grid is redrawn from the database
        // either way.
        if (window.ShowDialog() == true) _db.SaveBenefit(window.Benefit);
        Reload();
    }

    private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Does nothing when no benefit is selected.
        if (PackageGrid.SelectedItem is Benefit) Edit_Click(sender, e);
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (PackageGrid.SelectedItem is not Benefit benefit)
        {
            Tell("Click a benefit in the list first.");
            return;
        }

        // No is the default button, so pressing Enter keeps the benefit.
        if (MessageBox.Show(this,
            "Remove \"" + benefit.Name + "\" from the standard package?\n\nEmployees who already have it keep it.",
            "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        // Deletion goes by Id, not by name.
        _db.DeleteBenefit(benefit.Id);
        Reload();
    }

    private void Tell(string message) =>
        MessageBox.Show(this, message, "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Information);
}
