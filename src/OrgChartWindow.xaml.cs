/*
 * Shows a company's org chart on screen and prints it. The constructor builds the department list
 * once with OrgChart.Build and fills the summary line. Draw then lays out one card per department,
 * and it runs again each time an option is clicked. Printing uses the same Card method to place
 * fresh cards into a fixed-width, multi-column FlowDocument sized to the printer's page, so any
 * change to Card affects both the screen and the paper.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace StaffFolio;

// The org chart window. Each department is a card with a short header bar and a body
// listing the manager and everyone else. Printing flows the cards into columns on the
// printer's pages.
public partial class OrgChartWindow : Window
{
    private static readonly Brush Navy = new SolidColorBrush(Color.FromRgb(31, 58, 95));
    private static readonly Brush Slate = new SolidColorBrush(Color.FromRgb(74, 85, 104));
    private static readonly Brush Line = new SolidColorBrush(Color.FromRgb(213, 219, 227));

    private readonly Company _company;
    private readonly List<OrgDepartment> _chart;

    public OrgChartWindow(Company company, List<Employee> employees, List<DepartmentInfo> departments)
    {
        InitializeComponent();

        _company = company;
        _chart = OrgChart.Build(employees, departments);

        CompanyText.Text = company.Name;
        // The head count adds up each department's Count, and both labels switch to the singular
        // when their number is exactly 1.
        int people = _chart.Sum(d => d.Count);
        CountText.Text = $"{_chart.Count} {(_chart.Count == 1 ? "department" : "departments")}, " +
                         $"{people} {(people == 1 ? "employee" : "employees")}.";

        Draw();
    }

    /// <summary>
    /// IsChecked is a nullable bool, so comparing it to true makes an unchecked or indeterminate
    /// box count as off.
    /// </summary>
    private bool ShowPositions => PositionsBox.IsChecked == true;

    private void Option_Click(object sender, RoutedEventArgs e) => Draw();

    private void Draw()
    {
        // Draw runs again on every option click, so the old cards must be removed first or they
        // would pile up beside the new ones.
        ChartPanel.Children.Clear();
        foreach (OrgDepartment box in _chart)
            ChartPanel.Children.Add(Card(box, ShowPositions, 250));

        if (_chart.Count == 0)
            ChartPanel.Children.Add(new TextBlock
            {
                Text = "There are no current employees to show yet.",
                FontSize = 14,
                Foreground = Slate,
                Margin = new Thickness(0, 20, 0, 0),
            });
    }

    // One department card: short navy header bar with the name and a head count,
    // then the manager and every other person. The card is top aligned, so it keeps
    // its natural height and no one is cut off.
    private static Border Card(OrgDepartment box, bool positions, double width)
    {
        var stack = new StackPanel();

        stack.Children.Add(new Border
        {
            Background = Navy,
            Padding = new Thickness(10, 6, 10, 6),
            Child = new TextBlock
            {
                Text = $"{box.Name}  ({box.Count})",
                Foreground = Brushes.White,
                FontWeight = FontWeights.SemiBold,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
            },
        });

        var body = new StackPanel { Margin = new Thickness(10, 8, 10, 8) };
        body.Children.Add(new TextBlock { Text = "Manager", FontSize = 10.5, Foreground = Slate });
        body.Children.Add(new TextBlock
        {
            Text = box.Manager.Length > 0 ? box.Manager : "(none on file)",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = box.Manager.Length > 0 ? Brushes.Black : Slate,
            TextWrapping = TextWrapping.Wrap,
        });
        // The position line appears only when the option is on and the text is non-empty, so blank
        // positions never leave empty rows.
        if (positions && box.ManagerPosition.Length > 0)
            body.Children.Add(new TextBlock { Text = box.ManagerPosition, FontSize = 11, Foreground = Slate, TextWrapping = TextWrapping.Wrap });

        // The divider is added only when there are people below the manager, so a card with only a
        // manager has no trailing rule.
        if (box.People.Count > 0)
            body.Children.Add(new Border { Height = 1, Background = Line, Margin = new Thickness(0, 7, 0, 5) });
        foreach ((string name, string position) in box.People)
        {
            body.Children.Add(new TextBlock { Text = name, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
            if (positions && position.Length > 0)
                body.Children.Add(new TextBlock { Text = position, FontSize = 10.5, Foreground = Slate, TextWrapping = TextWrapping.Wrap });
        }

        stack.Children.Add(body);

        return new Border
        {
            Width = width,
            Margin = new Thickness(6),
            Background = Brushes.White,
            BorderBrush = Navy,
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Top,
            Child = stack,
        };
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new PrintDialog();
        // If the dialog is cancelled or closed, nothing is built or printed.
        if (dlg.ShowDialog() != true) return;

        // The 80 taken off matches the PagePadding of 40 on each side. For example, a printable
        // width of 816 leaves 736 writable.
        double writable = dlg.PrintableAreaWidth - 80;
        // With 736 writable, 736 / 230 gives 3 columns, and colWidth is (736 - 14 * 2) / 3 = 236.
        // Max keeps at least one column on very narrow paper.
        int columns = Math.Max(1, (int)(writable / 230));
        double colWidth = (writable - 14 * (columns - 1)) / columns;

        // Because IsColumnWidthFlexible is false, columns stay at exactly colWidth instead of
        // widening to fill the page.
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 10,
            PagePadding = new Thickness(40),
            PageWidth = dlg.PrintableAreaWidth,
            PageHeight = dlg.PrintableAreaHeight,
            ColumnWidth = colWidth,
            ColumnGap = 14,
            IsColumnWidthFlexible = false,
        };
        doc.Blocks.Add(new Paragraph(new Run(_company.Name)) { FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0) });
        doc.Blocks.Add(new Paragraph(new Run("Organization chart   ·   " + DateTime.Today.ToLongDateString())) { Margin = new Thickness(0, 2, 0, 10) });

        foreach (OrgDepartment box in _chart)
        {
            // New cards are built here because the on-screen ones are already children of
            // ChartPanel. The 4 taken off keeps each bordered card inside its column.
            var card = Card(box, ShowPositions, colWidth - 4);
            // This replaces the uniform margin of 6 from Card with bottom-only spacing, so cards
            // line up with the column edges.
            card.Margin = new Thickness(0, 0, 0, 10);
            doc.Blocks.Add(new BlockUIContainer(card));
        }
        if (_chart.Count == 0)
            doc.Blocks.Add(new Paragraph(new Run("There are no current employees to show.")));

        // The paginator splits the flow document into pages using the PageWidth and PageHeight set
        // above.
        dlg.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "Staff Folio - Organization chart");
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
