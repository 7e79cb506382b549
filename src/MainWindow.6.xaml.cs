using System.Windows;

namespace StaffFolio;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Named elements such as EmployeeList stay null until this runs.
        InitializeComponent();
    }
}
