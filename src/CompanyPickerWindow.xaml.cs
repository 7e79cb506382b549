/*
 * Lists company databases by the company name read from each file with the PC key, sorted without
 * regard to case, and reports the choice through SelectedPath. Open and double-click return the
 * chosen path. New also returns true but with a null path, so the caller tells a new company from
 * a chosen one by the path, not by DialogResult.
 */
using System.Windows;
using System.Windows.Input;

namespace StaffFolio;

public partial class CompanyPickerWindow : Window
{
    public string? SelectedPath { get; private set; }

    public CompanyPickerWindow(List<string> databasePaths)
    {
        InitializeComponent();
        var entries = databasePaths
            .Select(path => new Entry(Secure.CompanyName(path, Secure.PcKey), path))
            .OrderBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        CompanyList.ItemsSource = entries;
        CompanyList.SelectedIndex = 0;
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if (CompanyList.SelectedItem is not Entry entry)
            return;
        SelectedPath = entry.Path;
        DialogResult = true;
    }

    private void CompanyList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Open_Click(sender, e);

    private void New_Click(object sender, RoutedEventArgs e)
    {
        SelectedPath = null;
        DialogResult = true;
    }

    public record Entry(string Name, string Path);
}
