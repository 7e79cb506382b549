using System.ComponentModel;
using System.Windows;

namespace StaffFolio;

/// <summary>A small window that says what is being done while the work runs, and cannot be closed until it is done.</summary>
public partial class WorkingWindow : Window
{
    private bool _done;

    private WorkingWindow(string message)
    {
        InitializeComponent();
        MessageText.Text = message;
    }

    /// <summary>
    /// Runs the work off the UI thread while the window shows the message, and returns what
    /// the work returned. An exception the work throws reaches the caller unchanged, so it can
    /// be caught by its type.
    /// </summary>
    public static string Run(Window owner, string message, Func<string> work)
    {
        var window = new WorkingWindow(message) { Owner = owner };
        Task<string>? task = null;
        // The work starts once the window is up, so it cannot finish before the window is shown.
        window.Loaded += async (_, _) =>
        {
            task = Task.Run(work);
            try { await task; }
            catch (Exception) { /* rethrown below, once the window has closed */ }
            window._done = true;
            window.Close();
        };
        window.ShowDialog();
        return task!.GetAwaiter().GetResult();
    }

    /// <summary>Closing is refused while the work runs.</summary>
    private void Window_Closing(object? sender, CancelEventArgs e) => e.Cancel = !_done;
}
