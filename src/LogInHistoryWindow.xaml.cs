/*
 * Lists this PC's log-in history in a grid and prints it as a four-column report. The file is read
 * again at print time, so lines added since the window opened are included, and a completed print
 * is itself noted in the history under the current user's name.
 */
using System.Windows;

namespace StaffFolio;

/// <summary>Who logged in on this PC and what each administrator did, newest first.</summary>
public partial class LogInHistoryWindow : Window
{
    private readonly LogInHistory _history;
    private readonly UserAccount _current;
    private readonly string _companyName;

    public LogInHistoryWindow(LogInHistory history, UserAccount current, string companyName)
    {
        InitializeComponent();
        _history = history;
        _current = current;
        _companyName = companyName;
        // Filled once, newest first as Read returns it, and never refreshed, so the note a print
        // adds shows only when the window is opened again.
        Grid.ItemsSource = history.Read();
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        var report = new Report
        {
            Title = "Log in history",
            Subtitle = "Staff Folio on this PC   ·   printed " + DateTime.Today.ToLongDateString(),
            Columns = ["When", "User name", "What happened", "Detail"],
        };
        foreach (var entry in _history.Read())
            report.Rows.Add([entry.WhenText, entry.User, entry.What, entry.Detail]);
        // Noted only when the print went ahead.
        if (ReportPrinter.Print(_companyName, report))
            LogInHistory.Note(_history, _current.Name, "Log in history printed", "");
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
