/*
 * Catches every unhandled exception on the UI thread, shows its message, and marks it handled so
 * the application keeps running.
 */
using System.Windows;

namespace StaffFolio;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        DispatcherUnhandledException += (_, args) =>
        {
            MessageBox.Show("Something went wrong:\n\n" + args.Exception.Message, "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };
        base.OnStartup(e);
    }
}
