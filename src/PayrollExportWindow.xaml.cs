/*
 * Loads report data and pay rates once, then builds an ordered list of column choices from a saved
 * setting and a list of employees filtered by status, department and employment type, each checked
 * by default. Changing a filter rebuilds the employee list from scratch, so any boxes the user
 * unchecked become checked again; checking and unchecking only refresh the count text. On save,
 * Build checks the columns, the date range and that at least one employee is included, stores the
 * checked column order, and hands the report to the CSV or Excel writer. After a successful write,
 * Explorer opens with the new file selected.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace StaffFolio;

/// The payroll export: a window that chooses its own employees.
///
/// This window sets its own date range and its own employees, then writes the
/// columns in whatever order the user arranged them. The user chooses WHICH
/// columns and in WHAT ORDER, and that choice is remembered for next time.
public partial class PayrollExportWindow : Window
{
    /// <summary>
    /// One row of the column list. Show raises PropertyChanged so the checkboxes follow the changes
    /// made in code by the check-all and uncheck-all buttons.
    /// </summary>
    public class ColumnChoice : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; set; } = "";
        private bool _show;
        public bool Show
        {
            get
            {
                return _show;
            }

            set
            {
                _show = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Show"));
            }
        }
    }

    /// <summary>
    /// One row of the employee list. Include starts true, and raising PropertyChanged lets SetAll
    /// update the checkboxes on screen.
    /// </summary>
    public class EmployeeChoice : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public Employee Employee { get; init; } = new();

        public string Name
        {
            // Reads as "Last, First   ·   Department"; the dot and department are left off when
            // the department is empty.
            get => Employee.LastName + ", " + Employee.FirstName
                + (Employee.Department.Length > 0 ? "   ·   " + Employee.Department : "");
        }

        private bool _include = true;
        public bool Include
        {
            get
            {
                return _include;
            }

            set
            {
                _include = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Include"));
            }
        }
    }

    /// <summary>
    /// Setting key holding the checked column names joined with '|', in the order they appear in
    /// the list.
    /// </summary>
    private const string ColumnsSetting = "PayrollExportColumns";
    /// <summary>
    /// First item of TypeBox; choosing it passes an empty type to PayrollExport.Choose.
    /// </summary>
    private const string AnyType = "Any employment type";

    private readonly Database _db;
    private readonly ReportData _data;
    private readonly List<PayRate> _payRates;
    private readonly ObservableCollection<ColumnChoice> _columns = new();
    private List<EmployeeChoice> _employees = new();
    /// <summary>
    /// Choice_Changed does nothing while this is false; it turns true only after every filter box
    /// has its items and a selection.
    /// </summary>
    private bool _ready;

    public PayrollExportWindow(Database db)
    {
        InitializeComponent();
        _db = db;
        _data = ReportData.Load(db);
        _payRates = db.GetAllPayRates();

        // Saved order first, anything the program learns later after it.
        List<string> available = PayrollExport.AllColumns(_data);
        // Saved names that are no longer available are dropped, and repeats are removed. If none
        // survive, the usual columns are checked instead. For example, saved "A|B|X|A" with A, B
        // and C available gives A then B.
        List<string> saved = db.GetSetting(ColumnsSetting, "").Split('|').Where(available.Contains).Distinct().ToList();
        List<string> shown = saved.Count > 0 ? saved : PayrollExport.UsualColumns(_data);

        foreach (string name in shown)
        {
            _columns.Add(new ColumnChoice { Name = name, Show = true });
        }

        // Columns that are not checked follow in AllColumns order, so columns added later show up
        // unchecked at the end. In the example above, C comes third and is unchecked.
        foreach (string name in available.Where(c => !shown.Contains(c)))
        {
            _columns.Add(new ColumnChoice { Name = name });
        }

        ColumnList.ItemsSource = _columns;

        // The usual range: the whole of last month.
        DateTime first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        // On the 15th of March, first is 1 March, so From is 1 February and To is the last day of
        // February.
        FromBox.SelectedDate = first.AddMonths(-1);
        ToBox.SelectedDate = first.AddDays(-1);

        WhoBox.ItemsSource = PayrollExport.Who;
        WhoBox.SelectedIndex = 0;
        DepartmentBox.ItemsSource = Reports.Departments(_data.Employees);
        DepartmentBox.SelectedIndex = 0;
        TypeBox.ItemsSource = new[] { AnyType }.Concat(Choices.EmploymentTypes.Where(t => t.Length > 0)).ToList();
        TypeBox.SelectedIndex = 0;

        _ready = true;
        ListEmployees();
    }

    private void Choice_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Date pickers can reach this handler, but dates don't change who is listed; they are read
        // only in Build.
        if (!_ready || sender is DatePicker)
        {
            return;
        }

        ListEmployees();
    }

    private void ListEmployees()
    {
        string type = TypeBox.SelectedItem as string ?? AnyType;
        // These fallbacks apply when a box has no string selected. Each rebuild creates new
        // choices, so every employee is included again.
        _employees = PayrollExport.Choose(_data.Employees, WhoBox.SelectedItem as string ?? "Current employees (not Terminated)",
                DepartmentBox.SelectedItem as string ?? Reports.AllDepartments, type == AnyType ? "" : type)
            .Select(e => new EmployeeChoice { Employee = e }).ToList();
        EmployeeBox.ItemsSource = _employees;
        ShowCount();
    }

    private void ShowCount()
    {
        int included = _employees.Count(x => x.Include);
        // With 12 of 15 checked this reads "12 of 15 employees will be in the file."; with all 15
        // checked, or with an empty list, it gives only the single count.
        CountText.Text = included == _employees.Count
            ? $"{included:N0} employees will be in the file."
            : $"{included:N0} of {_employees.Count:N0} employees will be in the file.";
    }

    private void Employee_Click(object sender, RoutedEventArgs e) => ShowCount();

    private void CheckAll_Click(object sender, RoutedEventArgs e) => SetAll(true);

    private void UncheckAll_Click(object sender, RoutedEventArgs e) => SetAll(false);

    private void SetAll(bool include)
    {
        foreach (EmployeeChoice choice in _employees)
        {
            choice.Include = include;
        }

        ShowCount();
    }

    private void CheckAllColumns_Click(object sender, RoutedEventArgs e)
    {
        foreach (ColumnChoice column in _columns)
        {
            column.Show = true;
        }
    }

    private void UncheckAllColumns_Click(object sender, RoutedEventArgs e)
    {
        foreach (ColumnChoice column in _columns)
        {
            column.Show = false;
        }
    }

    private void MoveUp_Click(object sender, RoutedEventArgs e) => Move(-1);

    private void MoveDown_Click(object sender, RoutedEventArgs e) => Move(1);

    private void Move(int step)
    {
        // Needs a selected column. A step past either end of the list is ignored without a
        // message.
        if (ColumnList.SelectedItem is not ColumnChoice column)
        {
            Tell("Click a column's name in the list first.");
            return;
        }

        int from = _columns.IndexOf(column);
        int to = from + step;
        if (to < 0 || to >= _columns.Count)
        {
            return;
        }

        _columns.Move(from, to);
        // Selecting the column again keeps it selected, so the same column can be moved several
        // steps in a row.
        ColumnList.SelectedItem = column;
    }

    private Report? Build()
    {
        // Only checked columns are kept, in list order, and that order becomes the column order of
        // the file.
        List<string> columns = _columns.Where(c => c.Show).Select(c => c.Name).ToList();
        if (columns.Count == 0)
        {
            Tell("Check at least one column to put in the file.");
            return null;
        }

        // To may equal From, which gives a one-day range.
        if (FromBox.SelectedDate is not DateTime from || ToBox.SelectedDate is not DateTime to || to < from)
        {
            Tell("Please choose the dates for leave used: a From date and a To date that is not earlier.");
            return null;
        }

        List<Employee> employees = _employees.Where(x => x.Include).Select(x => x.Employee).ToList();
        if (employees.Count == 0)
        {
            Tell("No employees are checked.");
            return null;
        }

        // Saved only after every check passes, but before the file dialog, so the column order is
        // remembered even if the save is cancelled.
        _db.SetSetting(ColumnsSetting, string.Join("|", columns));
        return PayrollExport.Build(_data, _payRates, employees, columns, from, to);
    }

    private void SaveCsv_Click(object sender, RoutedEventArgs e)
    {
        Save("csv", "Comma-separated file (*.csv)|*.csv", PayrollExport.WriteCsv);
    }

    private void SaveExcel_Click(object sender, RoutedEventArgs e)
    {
        Save("xlsx", "Excel workbook (*.xlsx)|*.xlsx", XlsxWriter.Write);
    }

    private void Save(string extension, string filter, Action<string, Report> write)
    {
        Report? report = Build();
        if (report is null)
        {
            return;
        }

        // A "reports" folder next to the database file. CreateDirectory does nothing if the folder
        // already exists.
        string folder = Path.Combine(Path.GetDirectoryName(_db.FilePath)!, "reports");
        Directory.CreateDirectory(folder);

        var dialog = new SaveFileDialog
        {
            Title = "Save the payroll export",
            Filter = filter,
            InitialDirectory = folder,
            FileName = $"Payroll export - {ToBox.SelectedDate:yyyy-MM-dd}.{extension}",
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // Checked after the dialog closes, so the user must start the save again to pick another
        // folder.
        if (DocumentStore.IsOneDrivePath(dialog.FileName))
        {
            Tell("Staff Folio does not save to OneDrive. Please choose a folder on this computer.");
            return;
        }

        // Only I/O and access errors are caught and reported; any other exception from the writer
        // is not handled here.
        try
        {
            write(dialog.FileName, report);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Tell("The file could not be saved. If a file with this name is open in another program, close it and try again.");
            return;
        }

        // "/select," opens the folder with the new file highlighted, and the quotes keep a path
        // with spaces in one piece.
        Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + dialog.FileName + "\"") { UseShellExecute = true });
    }

    private void Tell(string message)
    {
        MessageBox.Show(this, message, "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
