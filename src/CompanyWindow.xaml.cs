/*
 * Edits a company's details, or a new company when constructed with null; either way Company is
 * the object Save writes to, and the caller reads it after DialogResult is true. The constructor
 * copies each field into its box, and Save checks the name and the HR email before trimming every
 * box back onto Company. Nothing is written until both checks pass, so cancelling leaves an
 * existing company untouched.
 */
using System.Windows;

namespace StaffFolio;

/// <summary>Edit one company's details.  The same window is used to create a
/// new company - when opened with no existing object it creates one.</summary>
public partial class CompanyWindow : Window
{
    public Company Company { get; }

    public CompanyWindow(Company? existing)
    {
        InitializeComponent();
        // With no existing company a fresh one is made here, and the title and heading set in the
        // XAML are left as they are.
        Company = existing ?? new Company();
        if (existing != null)
        {
            Title = "Company Details";
            HeadingText.Text = "Company details";
        }

        NameBox.Text = Company.Name;
        Address1Box.Text = Company.Address1;
        Address2Box.Text = Company.Address2;
        CityBox.Text = Company.City;
        StateBox.Text = Company.State;
        ZipBox.Text = Company.Zip;
        PhoneBox.Text = Company.Phone;
        HrContactBox.Text = Company.HrContact;
        HrEmailBox.Text = Company.HrEmail;

        Loaded += (_, _) => NameBox.Focus();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (NameBox.Text.Trim().Length == 0)
        {
            MessageBox.Show(this, "Please enter the company name.", "Staff Folio",
                MessageBoxButton.OK, MessageBoxImage.Information);
            NameBox.Focus();
            return;
        }
        string email = HrEmailBox.Text.Trim();
        // The email check only asks for an @ and no spaces, and an empty box is allowed, so "a@b"
        // passes and "hr at example" does not.
        if (email.Length > 0 && (!email.Contains('@') || email.Contains(' ')))
        {
            MessageBox.Show(this, "The HR email address does not look right. Please check it.",
                "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Information);
            HrEmailBox.Focus();
            return;
        }
        Company.HrContact = HrContactBox.Text.Trim();
        Company.HrEmail   = email;
        Company.Name    = NameBox.Text.Trim();
        Company.Address1 = Address1Box.Text.Trim();
        Company.Address2 = Address2Box.Text.Trim();
        Company.City    = CityBox.Text.Trim();
        Company.State   = StateBox.Text.Trim();
        Company.Zip     = ZipBox.Text.Trim();
        Company.Phone   = PhoneBox.Text.Trim();
        DialogResult = true;
    }
}
