/*
 * Shows the setup checklist as rows the user can work through. It asks the caller-supplied
 * function for fresh lines whenever it draws, passes Not needed ticks back through the other
 * callback, and when a row's link is clicked closes with a true result and that job's key in
 * OpenKey. The caller reads OpenKey and DoNotShow after the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace StaffFolio;

public partial class SetupChecklistWindow : Window
{
    /// <summary>
    /// Status colours: green for done, gray for not needed, amber for still to do.
    /// </summary>
    private static readonly Brush Green = new SolidColorBrush(Color.FromRgb(0x2F, 0x7D, 0x4F));
    private static readonly Brush Gray = new SolidColorBrush(Color.FromRgb(0x6B, 0x72, 0x80));
    private static readonly Brush Amber = new SolidColorBrush(Color.FromRgb(0x9A, 0x5B, 0x00));

    private readonly Func<List<SetupChecklist.Line>> _lines;
    private readonly Action<string, bool> _setNotNeeded;

    // Which job's own "go there" link was clicked.
    public string? OpenKey { get; private set; }

    public bool DoNotShow => DoNotShowBox.IsChecked == true;

    public SetupChecklistWindow(Func<List<SetupChecklist.Line>> lines, Action<string, bool> setNotNeeded,
        bool doNotShow)
    {
        InitializeComponent();
        _lines = lines;
        _setNotNeeded = setNotNeeded;
        DoNotShowBox.IsChecked = doNotShow;
        Show(lines());
    }

    // The checklist changes while this window is open, so the counter and the rows have to be
    // able to rebuild themselves.
    private void Show(List<SetupChecklist.Line> lines)
    {
        SummaryText.Text = SetupChecklist.Summary(lines);
        JobList.ItemsSource = lines.Select(l => new Row
        {
            Key = l.Job.Key,
            Title = l.Job.Title,
            Where = l.Job.Where,
            StatusText = l.Done ? "✔  Done" : l.NotNeeded ? "Not needed" : "To do",
            StatusBrush = l.Done ? Green : l.NotNeeded ? Gray : Amber,
            NotNeeded = l.NotNeeded,
            // A job that is done is never waved off. Everything else that can be skipped can be.
            SkipVisibility = l.Job.CanSkip && !l.Done ? Visibility.Visible : Visibility.Collapsed,
        }).ToList();
    }

    private void NotNeeded_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox box || box.DataContext is not Row row) return;
        // The caller stores the change first, and only then are the lines fetched again, so the
        // redrawn row and counter reflect the new mark.
        _setNotNeeded(row.Key, box.IsChecked == true);
        Show(_lines());
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not Row row) return;
        OpenKey = row.Key;
        // Setting DialogResult closes the dialog, and OpenKey stays null if the window is closed
        // any other way.
        DialogResult = true;
    }

    public class Row
    {
        public string Key { get; init; } = "";
        public string Title { get; init; } = "";
        public string Where { get; init; } = "";
        public string StatusText { get; init; } = "";
        public Brush StatusBrush { get; init; } = Brushes.Black;
        public bool NotNeeded { get; init; }
        public Visibility SkipVisibility { get; init; }
    }
}
