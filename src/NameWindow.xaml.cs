/*
 * Asks for one name in a dialog prefilled with a selected suggestion; Save closes it with a true
 * result only when the trimmed name isn't empty, and callers then read EnteredName.
 */
using System.Windows;


namespace StaffFolio;

/// <summary>
/// A window with a single name box.
/// </summary>
public partial class NameWindow : Window
{
    public string EnteredName => NameBox.Text.Trim();

    public NameWindow(string title, string prompt, string suggested)
    {
        InitializeComponent();
        Title = title;
        PromptText.Text = prompt;
        NameBox.Text = suggested;
        Loaded += (_, _) => { NameBox.Focus(); NameBox.SelectAll(); };
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (EnteredName.Length == 0)
        {
            MessageBox.Show(this, "Please type a name.", "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Information);
            NameBox.Focus();
            return;
        }
        // On a window shown with ShowDialog, setting this closes it and makes that call return
        // true.
        DialogResult = true;
    }
}
