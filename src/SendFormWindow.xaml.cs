using System.Windows;
using System.Windows.Controls;

namespace StaffFolio;

/// <summary>
/// Asks who an onboarding form goes to. The message is kept between uses; the new hire's
/// name and address are not.
/// </summary>
public partial class SendFormWindow : Window
{
    private readonly Company _company;

    /// <summary>
    /// The message in the form in which it is saved:
    /// nothing when the default one still stands.
    /// </summary>
    public string MessageToKeep
    {
        get
        {
            // The text box holds whatever the program would have written as the default, so
            // the question of whether to keep it is answered by comparing.
            return MessageTextBox.Text.Trim() == IncomingForms.DefaultMessage(_company)
                ? "" : MessageTextBox.Text.Trim();
        }
    }

    public SendFormWindow(Company company, string savedMessage)
    {
        InitializeComponent();
        _company = company;
        // A saved message made only of spaces counts as none.
        MessageTextBox.Text = savedMessage.Trim().Length > 0 ? savedMessage : IncomingForms.DefaultMessage(company);

        ReturnText.Text = company.HrEmail.Trim().Length > 0
            ? "•  The form tells the new hire to email it back to " + company.HrEmail.Trim() +
              ". When it arrives, save the attachment in the Incoming Forms folder."
            : "•  No HR email address is in Company Details, so the form asks the new hire to return it to HR.";

        Loaded += (_, _) => FirstBox.Focus();
    }

    public string FirstName => FirstBox.Text.Trim();
    public string Email => EmailBox.Text.Trim();
    public string Message => MessageTextBox.Text.Trim();

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        // Only the address is checked. The first name may be empty.
        if (!IncomingForms.LooksLikeEmail(Email))
        {
            MessageBox.Show(this, Email.Length == 0 ? "Please type the new hire's email address."
                                                     : "\"" + Email + "\" does not look like an email address. Please check it.",
                "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Warning);
            EmailBox.Focus();
            return;
        }
        DialogResult = true;
    }
}
