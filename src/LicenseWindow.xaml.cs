using System.Runtime.InteropServices;
using System.Windows;

namespace StaffFolio;

/// <summary>
/// Where the trial stands, this PC's code to buy a license with, and the box for the key.
/// Read <see cref="Licensed"/> after it closes.
/// </summary>
public partial class LicenseWindow : Window
{
    private readonly string _pcCode = License.PcCode();

    /// <summary>True only once a key that is right for this PC has been entered and saved.</summary>
    public bool Licensed { get; private set; }

    public LicenseWindow(LicenseStatus status)
    {
        InitializeComponent();
        HeadingText.Text = status.State switch
        {
            LicenseState.Trial => "Free trial: " + (status.DaysLeft == 1 ? "last day" : status.DaysLeft + " days left"),
            LicenseState.PaymentDue => "Payment due: " + (status.DaysLeftToPay == 1 ? "last day to pay" : status.DaysLeftToPay + " days left to pay"),
            LicenseState.TrialEnded => "The free trial has ended",
            _ => "Staff Folio is licensed on this PC",
        };
        ExplainText.Text = $"A license costs {License.Price} and covers {License.PcsPerLicenseText} PCs. " +
            "Buy it with this PC's code, then type the key you are sent below. " +
            $"Questions: {License.SupportEmail}";
        CodeBox.Text = _pcCode;
        // Closing without a key ends the program once the trial has ended.
        if (status.State == LicenseState.TrialEnded) CloseButton.Content = "Close Staff Folio";
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // Setting the clipboard can throw when another program holds it. The code can still be
        // selected in the box.
        try { Clipboard.SetText(_pcCode); }
        catch (ExternalException) { }
    }

    private void Buy_Click(object sender, RoutedEventArgs e) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(License.BuyLink(_pcCode)) { UseShellExecute = true });

    private void Activate_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (License.Activate(KeyBox.Text, LicenseStore.Default, _pcCode))
            {
                Licensed = true;
                Close();
                return;
            }
            Say("That key is not right for this PC. Check it against the key you were sent for this PC's code.");
        }
        catch (IOException ex)
        {
            Say(ex.Message);
        }
        KeyBox.Focus();
    }

    private void Say(string message)
    {
        MessageText.Text = message;
        MessageText.Visibility = Visibility.Visible;
    }
}
