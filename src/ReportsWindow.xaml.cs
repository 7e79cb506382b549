/*
 * Builds staff reports from data loaded once in the constructor, lets the user reshape them with
 * layouts, and shows, prints, exports or emails the result. Each change of report, department or
 * layout ends in ShowReport, which rebuilds _source for the chosen report, department and today's
 * date, then applies _layout to get _report. The grid, printing, the Excel export and the email
 * all read only _report. _ready holds back the selection handlers until the constructor has
 * finished, and _choosing holds back Layout_Changed while LoadLayouts refills the layout list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace StaffFolio;

public partial class ReportsWindow : Window
{
    private readonly Database _db;
    private readonly Company _company;
    private readonly ReportData _data;
    /// <summary>
    /// The report as built before any layout is applied; the customize dialog is given this one, so
    /// its choices are made against the full set of columns.
    /// </summary>
    private Report _source = new();
    /// <summary>
    /// The report after the layout is applied; everything shown, printed, exported or emailed comes
    /// from here.
    /// </summary>
    private Report _report = new();
    /// <summary>
    /// False while the constructor sets ItemsSource and SelectedIndex, which can raise
    /// Choice_Changed before the window is ready to build a report.
    /// </summary>
    private readonly bool _ready;
    /// <summary>
    /// True only while LoadLayouts replaces the layout list and its selection, so that
    /// Layout_Changed ignores those changes and leaves _layout alone.
    /// </summary>
    private bool _choosing;
    /// <summary>
    /// Starts plain; it is replaced with a new plain layout when the report changes, on Reset and
    /// after a delete.
    /// </summary>
    private ReportLayout _layout = new();

    public ReportsWindow(Database db, Company company)
    {
        InitializeComponent();
        _db = db;
        _company = company;
        _data = ReportData.Load(db);
        ReportList.ItemsSource = Reports.All;
        DepartmentBox.ItemsSource = Reports.Departments(_data.Employees, _data.Contractors);
        ReportList.SelectedIndex = 0;
        DepartmentBox.SelectedIndex = 0;
        // Set only after the first selections, so their change events are ignored; the report is
        // then built once by the explicit ShowReport call below.
        _ready = true;
        LoadLayouts();
        ShowReport();
    }

    /// <summary>The department chosen in the box, where one is chosen.</summary>
    private string Department => DepartmentBox.SelectedItem as string ?? Reports.AllDepartments;

    /// <summary>
    /// Shared by the report list and the department box. A new report drops the layout, because
    /// saved layouts belong to one report; a new department keeps the layout and only rebuilds.
    /// </summary>
    private void Choice_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready)
        {
            return;
        }
        if (ReferenceEquals(sender, ReportList))
        {
            _layout = new ReportLayout();
            LoadLayouts();
        }
        ShowReport();
    }

    /// <summary>The name of the report that is chosen.</summary>
    private string ReportName => ReportList.SelectedItem as string ?? Reports.All[0];

    // ----------------------------------------------------------------------
    //  Layouts
    // ----------------------------------------------------------------------

    /// <summary>Show the layouts that have been saved for the selected report.</summary>
    private void LoadLayouts(string? select = null)
    {
        // The guard must be on before ItemsSource changes, because replacing the items can itself
        // raise a selection change.
        _choosing = true;
        var layouts = ReportLayouts.For(_db, ReportName);
        LayoutList.ItemsSource = layouts;
        // A name is matched ignoring case, so "q1" selects a layout saved as "Q1"; with no name,
        // or no match, nothing is selected.
        LayoutList.SelectedItem = select == null
            ? null
            : layouts.FirstOrDefault(l => string.Equals(l.Name, select, StringComparison.OrdinalIgnoreCase));
        _choosing = false;
    }

    /// <summary>Choose the columns, the filter, the sort and the groups.</summary>
    private void Customize_Click(object sender, RoutedEventArgs e)
    {
        // The dialog gets _layout.Copy() and _layout is only replaced on OK, so Cancel leaves the
        // layout on screen as it was.
        var edited = new ReportCustomizeWindow(_source, _layout.Copy()) { Owner = this };
        if (edited.ShowDialog() != true)
        {
            return;
        }
        _layout = edited.Layout;
        ShowReport();
    }

    /// <summary>Throw away the customisation and show the plain list.</summary>
    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        // LoadLayouts with no name also clears the selection in the list, without raising a layout
        // change.
        _layout = new ReportLayout();
        LoadLayouts();
        ShowReport();
    }

    /// <summary>Pick a layout that was saved earlier.</summary>
    private void Layout_Changed(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection is not a ReportLayout, so it returns here and the current layout
        // stays.
        if (!_ready || _choosing || LayoutList.SelectedItem is not ReportLayout chosen)
        {
            return;
        }
        _layout = chosen.Copy();
        ShowReport();
    }

    /// <summary>Give the layout on screen a name and keep it for this report.</summary>
    private void SaveLayout_Click(object sender, RoutedEventArgs e)
    {
        if (_layout.IsPlain)
        {
            Tell("There is nothing to save yet. Click Customize first and choose the columns, filter, sort or group.");
            return;
        }
        var name = new NameWindow("Save Layout", "Name for this layout of the " + ReportName + " report", _layout.Name) { Owner = this };
        if (name.ShowDialog() != true)
        {
            return;
        }
        var entered = name.EnteredName;
        // A name already used for this report, in any letter case, needs a Yes to go on; No is the
        // default button, and declining saves nothing.
        if (ReportLayouts.For(_db, ReportName).Any(l => string.Equals(l.Name, entered, StringComparison.OrdinalIgnoreCase)) &&
            MessageBox.Show(this, "There is already a layout called \"" + entered + "\" for this report. Replace it?",
                "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }
        // Name and Report are set before Keep, so the stored layout carries both the name the user
        // entered and the report it belongs to.
        _layout.Name = entered;
        _layout.Report = ReportName;
        ReportLayouts.Keep(_db, _layout);
        // Reselects the saved layout under the _choosing guard, so the list shows it without
        // swapping _layout for the list item.
        LoadLayouts(entered);
        ShowReport();
    }

    /// <summary>Remove the saved layout that is chosen in the list.</summary>
    private void DeleteLayout_Click(object sender, RoutedEventArgs e)
    {
        if (LayoutList.SelectedItem is not ReportLayout chosen)
        {
            Tell("Click a saved layout in the list first.");
            return;
        }
        if (MessageBox.Show(this, "Delete the saved layout \"" + chosen.Name + "\"?\n\nThe report itself is not affected.",
                "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }
        ReportLayouts.Remove(_db, chosen);
        // After the delete the screen goes back to the plain report, since the layout it showed
        // may be the one just removed.
        _layout = new ReportLayout();
        LoadLayouts();
        ShowReport();
    }

    /// <summary>
    /// Rebuilds the report and the grid from the chosen report, the department and _layout; called
    /// after every choice that can change what is shown.
    /// </summary>
    private void ShowReport()
    {
        var name = ReportName;
        // The source report is rebuilt first; the layout then works over a copy,
        // so that choosing and choosing again always starts from the same start.
        _source = Reports.Build(name, _data, Department, DateTime.Today);
        _layout.Report = name;
        _report = ReportLayouts.Apply(_source, _layout);

        // With a layout named "By site" this reads, for example, "Headcount · Sales · By site"; an
        // unnamed layout adds nothing.
        TitleText.Text = _report.Title + "   ·   " + Department + (_layout.Name.Length > 0 ? "   ·   " + _layout.Name : "");
        DescribeText.Text = Reports.Describe(name);
        NoteText.Text = _report.Note;
        // One record gives "1 line"; 1234 gives "1,234 lines", with the group separator of the
        // current culture.
        CountText.Text = _report.RecordCount == 1 ? "1 line" : $"{_report.RecordCount:N0} lines";

        Grid.Columns.Clear();
        // Each column binds to its own index in ReportRow.Cells, so column 2 reads Cells[2]; the
        // last one takes the star width and fills the space left over.
        for (var c = 0; c < _report.Columns.Length; c++)
        {
            var column = new DataGridTextColumn
            {
                Header = _report.Columns[c],
                Binding = new System.Windows.Data.Binding("Cells[" + c + "]"),
                Width = c == _report.Columns.Length - 1 ? new DataGridLength(1, DataGridLengthUnitType.Star) : DataGridLength.Auto,
                MinWidth = 90,
            };
            if (IsNumberColumn(c))
            {
                var style = new Style(typeof(TextBlock));
                style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
                style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 0, 10, 0)));
                column.ElementStyle = style;
            }
            Grid.Columns.Add(column);
        }
        // Every cell is turned into text by CellText with its column index, and a row is flagged
        // as a group heading when its index in Rows is listed in GroupRows.
        Grid.ItemsSource = _report.Rows.Select((r, i) => new ReportRow(r.Select((cell, c) => _report.CellText(cell, c)).ToArray(), _report.GroupRows.Contains(i))).ToList();
    }

    /// <summary>The report's own lines, not the heading of a group.</summary>
    private List<object[]> Records => _report.Rows.Where((_, i) => !_report.GroupRows.Contains(i)).ToList();

    /// <summary>
    /// True when every filled cell in a column is a number. Decided by the cell
    /// itself, so sorting and grouping keep the numbers over to the right.
    /// </summary>
    private bool IsNumberColumn(int c)
    {
        // Headings are left out, so their text cannot stop a column from counting as numbers. With
        // cells 5, null and "" the result is true; an empty column or one holding "n/a" gives
        // false, because at least one real number is needed.
        var records = Records;
        return records.Count > 0 && records.All(r => c >= r.Length || r[c] == null || (r[c] is string s && s == "") || Report.IsNumber(r[c])) &&
               records.Any(r => c < r.Length && Report.IsNumber(r[c]));
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new System.Windows.Controls.PrintDialog();
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // An infinite ColumnWidth keeps the text in one column across the page instead of
        // splitting it into newspaper columns.
        var document = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 10,
            PagePadding = new Thickness(48),
            PageWidth = dialog.PrintableAreaWidth,
            PageHeight = dialog.PrintableAreaHeight,
            ColumnWidth = double.PositiveInfinity,
        };
        // The heading of the firm, so that a page anywhere is never unclear.
        document.Blocks.Add(new Paragraph(new Run(_company.Name)) { FontSize = 11, Margin = new Thickness(0) });
        document.Blocks.Add(new Paragraph(new Run(_report.Title)) { FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 2, 0, 0) });
        document.Blocks.Add(new Paragraph(new Run(_report.Subtitle)) { Margin = new Thickness(0, 2, 0, 10) });

        // One TableColumn for each report column, so cells line up by index just as they do in the
        // grid.
        var table = new Table { CellSpacing = 0 };
        foreach (var _ in _report.Columns)
        {
            table.Columns.Add(new TableColumn());
        }
        var group = new TableRowGroup();
        table.RowGroups.Add(group);

        // The cell style is decided here, not in each report, so it is the same
        // for every report and cannot be forgotten by a new one.
        var numbers = Enumerable.Range(0, _report.Columns.Length).Select(IsNumberColumn).ToArray();

        // Bold cells, the column header and group headings, get a full bottom rule; plain cells
        // get a hairline of .25.
        TableCell Cell(string text, bool bold, bool right)
        {
            var paragraph = new Paragraph(new Run(text)) { Margin = new Thickness(0) };
            var cell = new TableCell(paragraph) { Padding = new Thickness(3, 3, 6, 3) };
            cell.FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal;
            cell.TextAlignment = right ? TextAlignment.Right : TextAlignment.Left;
            cell.BorderBrush = Brushes.Gray;
            cell.BorderThickness = new Thickness(0, 0, 0, bold ? 1 : .25);
            return cell;
        }

        var head = new TableRow();
        for (var c = 0; c < _report.Columns.Length; c++)
        {
            head.Cells.Add(Cell(_report.Columns[c], true, numbers[c]));
        }
        group.Rows.Add(head);

        // Group headings print bold and left-aligned even in number columns; a row shorter than
        // the column list is filled out with empty cells.
        for (var i = 0; i < _report.Rows.Count; i++)
        {
            var row = _report.Rows[i];
            var heading = _report.GroupRows.Contains(i);
            var tableRow = new TableRow();
            for (var c = 0; c < _report.Columns.Length; c++)
            {
                tableRow.Cells.Add(Cell(c < row.Length ? _report.CellText(row[c], c) : "", heading, numbers[c] && !heading));
            }
            group.Rows.Add(tableRow);
        }
        document.Blocks.Add(table);

        // With no rows the table still prints its header, and this line tells the reader the list
        // is empty.
        if (_report.Rows.Count == 0)
        {
            document.Blocks.Add(new Paragraph(new Run("Nothing to list.")));
        }
        if (_report.Note.Length > 0)
        {
            document.Blocks.Add(new Paragraph(new Run(_report.Note)) { Margin = new Thickness(0, 10, 0, 0) });
        }

        dialog.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)document).DocumentPaginator,
            "Staff Folio - " + _report.Title);
    }

    /// <summary>The place where completed reports are kept.</summary>
    private string ReportsFolder
    {
        get
        {
            // A "reports" folder next to the database file; CreateDirectory does nothing when it
            // already exists, so each use may call it.
            var folder = Path.Combine(Path.GetDirectoryName(_db.FilePath)!, "reports");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /// <summary>The file name for a report, without any character Windows will not take.</summary>
    private string FileName()
    {
        // For a report "Headcount" with layout "By site" and department "R&D/Ops" this gives
        // "Headcount - By site - R&DOps - " and today's date as yyyy-MM-dd, then ".xlsx"; the
        // slash is removed as an invalid file-name character.
        var named = _layout.Name.Length > 0 ? " - " + _layout.Name : "";
        var name = $"{_report.Title}{named} - {Department} - {DateTime.Today:yyyy-MM-dd}.xlsx";
        return new string(name.Where(ch => !Path.GetInvalidFileNameChars().Contains(ch)).ToArray());
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        var save = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Save the report as an Excel file",
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            InitialDirectory = ReportsFolder,
            FileName = FileName(),
        };
        if (save.ShowDialog(this) != true)
        {
            return;
        }
        // Checked after the dialog because the user can browse to any folder from the starting
        // one.
        if (DocumentStore.IsOneDrivePath(save.FileName))
        {
            Tell("Staff Folio does not save to OneDrive. Please choose a folder on this computer.");
            return;
        }
        try
        {
            XlsxWriter.Write(save.FileName, _report);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Tell("The file could not be saved. If a file with this name is open in Excel, close it and try again.");
            return;
        }
        // Opens Explorer on the folder with the new file selected.
        Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + save.FileName + "\"") { UseShellExecute = true });
    }

    private void Email_Click(object sender, RoutedEventArgs e)
    {
        var department = Department;
        // The email goes to one department's manager, so the all-departments choice and the
        // no-department choice are turned away.
        if (department == Reports.AllDepartments || department == Reports.NoDepartment)
        {
            Tell("Choose one department in the Department box first. The report for that department is emailed to its manager.");
            return;
        }
        // The department is found by name ignoring case, and a blank or space-only email address
        // counts as none.
        var manager = _db.GetDepartments().FirstOrDefault(d => string.Equals(d.Name, department, StringComparison.OrdinalIgnoreCase));
        if (manager == null || manager.ManagerEmail.Trim().Length == 0)
        {
            Tell("No manager email address is on file for " + department + ".\n\nEnter it in Company Settings, Departments and Managers.");
            return;
        }
        // Written into the reports folder under the same name the export would suggest, so it can
        // be attached from there.
        var file = Path.Combine(ReportsFolder, FileName());
        try
        {
            XlsxWriter.Write(file, _report);
        }
        catch (IOException)
        {
            Tell("The report file could not be made. If it is open in Excel, close it and try again.");
            return;
        }

        // Falls back to a plain "Hello," without a manager name, and signs with the company name
        // when no HR contact is set.
        var greeting = manager.ManagerName.Trim().Length > 0 ? "Hello " + manager.ManagerName.Trim() + "," : "Hello,";
        var signed = _company.HrContact.Trim().Length > 0 ? _company.HrContact.Trim() : _company.Name;
        var body = $"{greeting}\n\nAttached is the {_report.Title} report for {department} as of {DateTime.Today.ToLongDateString()}.\n\n{signed}";
        // The result decides the message: true means the file is attached, false means the user is
        // given the file name to attach by hand.
        var opened = EmailDraft.Open(new[] { manager.ManagerEmail.Trim() }, _report.Title + " report - " + department, body, new[] { file }, ReportsFolder);
        Tell(opened
            ? "An email with the report attached is open in your mail program. Check it and press Send."
            : "An email is open in your mail program. Attach this file from the folder that has opened, then press Send:\n\n" + Path.GetFileName(file));
    }

    private void Tell(string message) => MessageBox.Show(this, message, "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>
    /// The row shape the grid binds to: the cell texts by column index, and whether the row is a
    /// group heading.
    /// </summary>
    public record ReportRow(string[] Cells, bool IsGroup);
}
