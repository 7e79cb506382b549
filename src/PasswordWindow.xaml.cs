/*
 * A modal dialog that collects one password and closes with a true dialog result only once the
 * entry passes its checks; the caller then reads Password. In choosing mode it shows a second
 * field and requires the BackupService minimum length and two matching entries; otherwise it only
 * rejects an empty entry. A checkbox swaps the masked boxes for plain text boxes, copying the text
 * across.
 */
namespace StaffFolio;

using System.Windows;

/// <summary>A backup or restore password, typed twice when backing up.</summary>
public partial class PasswordWindow : Window
{
    /// <summary>
    /// Set once by the constructor; selects the stricter checks in Ok_Click.
    /// </summary>
    private readonly bool _choosing;

    /// <summary>The password typed into the fields.</summary>
    public string Password { get; private set; } = "";

    /// <summary>Asks for a password, optionally twice, and for a line of warning.</summary>
    public PasswordWindow(bool choosing, string heading, string explanation, string warning = "")
    {
        this.InitializeComponent();
        _choosing = choosing;
        this.HeadingText.Text = heading;
        this.ExplainText.Text = explanation;
        this.WarningText.Text = warning;
        // An empty warning collapses the line so it takes no space.
        this.WarningText.Visibility = warning.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        this.RepeatPanel.Visibility = choosing ? Visibility.Visible : Visibility.Collapsed;
        this.FirstLabel.Text = choosing
            ? $"Backup password (at least {BackupService.MinimumPasswordLength} characters) *"
            : "Backup password *";
        this.Loaded += (_, _) => this.FirstBox.Focus();
    }

    private void Tell(string message) =>
        MessageBox.Show(this, message, "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>
    /// IsChecked is a nullable bool, so an indeterminate checkbox counts as hidden.
    /// </summary>
    private bool Shown => this.ShowBox.IsChecked == true;

    // Both fields hold the same text, so switching shows what was typed.
    private void Show_Click(object sender, RoutedEventArgs e)
    {
        // The copy runs from the pair that was visible before the click into the pair about to be
        // shown.
        if (this.Shown) { this.FirstText.Text = this.FirstBox.Password; this.RepeatText.Text = this.RepeatBox.Password; }
        else            { this.FirstBox.Password = this.FirstText.Text; this.RepeatBox.Password = this.RepeatText.Text; }
        this.FirstText.Visibility = this.RepeatText.Visibility = this.Shown ? Visibility.Visible : Visibility.Collapsed;
        this.FirstBox.Visibility = this.RepeatBox.Visibility = this.Shown ? Visibility.Collapsed : Visibility.Visible;
    }

    private void FocusFirst()
    {
        if (this.Shown) this.FirstText.Focus(); else this.FirstBox.Focus();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Reads only the visible pair, since the hidden pair may hold stale text.
        string first = this.Shown ? this.FirstText.Text : this.FirstBox.Password;
        string repeat = this.Shown ? this.RepeatText.Text : this.RepeatBox.Password;

        if (_choosing)
        {
            if (first.Length < BackupService.MinimumPasswordLength)
            {
                this.Tell($"A backup password needs at least {BackupService.MinimumPasswordLength} characters.");
                this.FocusFirst();
                return;
            }
            if (first != repeat)
            {
                this.Tell("The two passwords are not the same. Type them again.");
                // Both pairs are cleared so a later toggle cannot bring the mismatched text back.
                this.FirstBox.Clear(); this.RepeatBox.Clear(); this.FirstText.Clear(); this.RepeatText.Clear();
                this.FocusFirst();
                return;
            }
        }
        else if (first.Length == 0)
        {
            this.Tell("Type the backup password.");
            this.FocusFirst();
            return;
        }

        // Password stays empty unless this point is reached.
        this.Password = first;
        this.DialogResult = true;
    }
}
