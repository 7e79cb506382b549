using System.Windows;

namespace StaffFolio;

/// <summary>The new-hire package's email as it would go out, with placeholders for the employee.</summary>
public partial class PackagePreviewWindow : Window
{
    public PackagePreviewWindow(Company company, string message, IEnumerable<PackageFile> files)
    {
        InitializeComponent();
        SubjectBox.Text = NewHirePackage.Subject(company);
        BodyBox.Text = NewHirePackage.ReviewBody(message, company, files);
    }
}
