/*
 * Edits a ReportLayout for one Report. The constructor wires three filter rows and two sort rows,
 * each column list starting with "(none)", then Fill copies the layout into the controls. The
 * column list shows the layout's columns first, checked and in order, then the source's other
 * columns unchecked, and Move reorders it. Ok checks that a column is shown and that each filter
 * is valid before writing back into Layout, and nothing is written when a check fails. Reset
 * refills only the controls, so Layout stays as given until OK.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace StaffFolio;

/// <summary>
/// Builds a saved report: which columns it has and in what order, which rows
/// it keeps, how it is sorted and whether it is grouped.
/// </summary>
public partial class ReportCustomizeWindow : Window
{
    /// <summary>
    /// One row of the column list. Show raises PropertyChanged so that check all and uncheck all
    /// update the bound check boxes. Name raises nothing and is set only when the row is made.
    /// </summary>
    public class ColumnChoice : INotifyPropertyChanged
    {
        public string Name { get; set; } = "";
        private bool _show;
        public bool Show
        {
            get => _show;
            set { _show = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Show))); }
        }
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// First item in every column combo and means no column; Ok drops any row left on it.
    /// </summary>
    private const string None = "(none)";

    private readonly ObservableCollection<ColumnChoice> _columns = new();
    private readonly Report _source;
    /// <summary>
    /// There are exactly three filter rows and two sort rows, so Fill shows only the first three
    /// filters and first two sorts of a layout.
    /// </summary>
    private readonly (ComboBox column, ComboBox test, TextBox value)[] _filters;
    private readonly (ComboBox column, ComboBox order)[] _sorts;

    /// <summary>
    /// The same object passed to the constructor; only Ok_Click changes its properties, in place.
    /// </summary>
    public ReportLayout Layout { get; }

    public ReportCustomizeWindow(Report source, ReportLayout layout)
    {
        InitializeComponent();
        _source = source;
        Layout = layout;

        _filters = new[]
        {
            (F1Column, F1Test, F1Value), (F2Column, F2Test, F2Value), (F3Column, F3Test, F3Value),
        };
        _sorts = new[] { (S1Column, S1Order), (S2Column, S2Order) };

        // One shared list serves every filter, sort and group combo.
        List<string> columnChoices = new[] { None }.Concat(source.Columns).ToList();
        foreach (var (column, test, _) in _filters)
        {
            column.ItemsSource = columnChoices;
            test.ItemsSource = ReportLayouts.Tests;
        }
        foreach (var (column, order) in _sorts)
        {
            column.ItemsSource = columnChoices;
            order.ItemsSource = Orders;
        }
        GroupColumn.ItemsSource = columnChoices;
        ColumnList.ItemsSource = _columns;

        Fill(layout);
    }

    /// <summary>Show this layout, and put every other column after it.</summary>
    private void Fill(ReportLayout layout)
    {
        List<string> shown = ReportLayouts.ShownColumns(_source, layout);
        _columns.Clear();
        foreach (string name in shown)
        {
            _columns.Add(new ColumnChoice { Name = name, Show = true });
        }
        foreach (string name in _source.Columns.Where(c => !shown.Contains(c)))
        {
            _columns.Add(new ColumnChoice { Name = name });
        }

        for (int i = 0; i < _filters.Length; i++)
        {
            // A saved filter whose column no longer exists in the source is not shown, and its row
            // stays on "(none)"; a test not in Tests falls back to "is".
            ReportFilter? filter = i < layout.Filters.Count && _source.Columns.Contains(layout.Filters[i].Column)
                ? layout.Filters[i] : null;
            _filters[i].column.SelectedItem = filter?.Column ?? None;
            _filters[i].test.SelectedItem = filter != null && ReportLayouts.Tests.Contains(filter.Test) ? filter.Test : "is";
            _filters[i].value.Text = filter?.Value ?? "";
        }
        for (int i = 0; i < _sorts.Length; i++)
        {
            ReportSort? sort = i < layout.Sorts.Count && _source.Columns.Contains(layout.Sorts[i].Column)
                ? layout.Sorts[i] : null;
            _sorts[i].column.SelectedItem = sort?.Column ?? None;
            // Index 0 is ascending and 1 descending, matching the order of Orders.
            _sorts[i].order.SelectedIndex = sort?.Descending == true ? 1 : 0;
        }
        // A group column missing from the source shows as "(none)".
        GroupColumn.SelectedItem = _source.Columns.Contains(layout.GroupBy) ? layout.GroupBy : None;
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        // Shows what a new ReportLayout gives, but Layout itself stays unchanged unless OK is
        // pressed.
        Fill(new ReportLayout());
    }

    private void CheckAllColumns_Click(object sender, RoutedEventArgs e)
    {
        foreach (ColumnChoice column in _columns) column.Show = true;
    }

    private void UncheckAllColumns_Click(object sender, RoutedEventArgs e)
    {
        foreach (ColumnChoice column in _columns) column.Show = false;
    }

    private void MoveUp_Click(object sender, RoutedEventArgs e) => Move(-1);
    private void MoveDown_Click(object sender, RoutedEventArgs e) => Move(1);

    private void Move(int step)
    {
        if (ColumnList.SelectedItem is not ColumnChoice chosen)
        {
            Tell("Click a column's name in the list first.");
            return;
        }
        int from = _columns.IndexOf(chosen);
        int to = from + step;
        // Moving the first column up or the last one down does nothing.
        if (to < 0 || to >= _columns.Count) return;
        _columns.Move(from, to);
        // Selecting the moved column again lets repeated clicks keep moving it.
        ColumnList.SelectedItem = chosen;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        List<string> shown = _columns.Where(c => c.Show).Select(c => c.Name).ToList();
        if (shown.Count == 0)
        {
            Tell("Check at least one column to show.");
            return;
        }

        List<ReportFilter> filters = new();
        foreach (var (column, test, value) in _filters)
        {
            // Rows on "(none)" are skipped, so filling rows 1 and 3 gives two filters with no gap.
            if (column.SelectedItem is not string c || c == None) continue;
            ReportFilter filter = new() { Column = c, Test = test.SelectedItem as string ?? "is", Value = value.Text.Trim() };
            // The first problem stops OK before Layout is touched and puts the focus on that row's
            // value.
            if (ReportLayouts.Problem(_source, filter) is { } problem)
            {
                Tell(problem);
                value.Focus();
                return;
            }
            // Tests that take no value have their typed text cleared so it is not saved.
            if (!ReportLayouts.NeedsValue(filter.Test)) filter.Value = "";
            filters.Add(filter);
        }

        // If the columns are the usual ones, keep the list empty so that new columns still show.
        Layout.Columns = shown.SequenceEqual(ReportLayouts.UsualColumns(_source)) ? new List<string>() : shown;
        Layout.Filters = filters;
        // Sorts skip empty rows like filters but get no further check.
        Layout.Sorts = _sorts
            .Where(s => s.column.SelectedItem is string c && c != None)
            .Select(s => new ReportSort
            {
                Column = (string)s.column.SelectedItem,
                Descending = s.order.SelectedIndex == 1,
            })
            .ToList();
        // An empty string means no grouping.
        Layout.GroupBy = GroupColumn.SelectedItem is string group && group != None ? group : "";
        DialogResult = true;
    }

    /// <summary>
    /// Index 1 is read as Descending in both Fill and Ok, so the order of these two strings
    /// matters.
    /// </summary>
    private static readonly string[] Orders = { "A to Z, lowest or earliest first", "Z to A, highest or latest first" };

    private void Tell(string message) =>
        MessageBox.Show(this, message, "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Information);
}
