using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;

namespace StaffFolio;

/// <summary>The recovery code, with telling someone to write it down, and nothing else out of the way.</summary>
public partial class RecoveryCodeWindow : Window
{
    public const string ForLogIn = "If an administrator forgets their password, this code is the only way to set a new one and get back into Staff Folio. Give it only to the people allowed to do that, such as the owner and the HR manager, and keep it away from this computer.";

    public RecoveryCodeWindow(string code, string? explanation = null)
    {
        InitializeComponent();
        CodeBox.Text = code;
        // With null, the text set in the XAML stays.
        if (explanation is not null) ExplainText.Text = explanation;
    }

    /// <summary>
    /// Unchecking the box disables Close again.
    /// </summary>
    private void Written_Click(object sender, RoutedEventArgs e) => CloseButton.IsEnabled = WrittenBox.IsChecked == true;

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // Setting the clipboard can throw when another program holds it. The copy is then dropped
        // without a message, and the code can still be selected in the box.
        try { Clipboard.SetText(CodeBox.Text); }
        catch (ExternalException) { }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>Closing is refused until the box is checked, so it cannot be done without writing the code down.</summary>
    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // This also catches the title-bar close and Alt+F4. Close_Click goes through here too, so
        // the box is checked again there.
        if (WrittenBox.IsChecked == true) return;
        e.Cancel = true;
        MessageBox.Show(this, "Please write the recovery code down, then check the box.", "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
