using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace StaffFolio;

/// <summary>
/// The Incoming Forms folder, opened: what is in it, and whether each file can be
/// brought in.
/// </summary>
public partial class IncomingFormsWindow : Window
{
    private readonly string _folder;

    /// The form chosen to open.
    public string? ChosenPath { get; private set; }

    public IncomingFormsWindow(string folder)
    {
        InitializeComponent();
        _folder = folder;
        FolderBox.Text = folder;
        // This runs before the Activated handler is attached, so the first listing does not depend
        // on the window being activated.
        Reload();
        // Coming back to the window should mean "what is there now": a file just saved
        // into the folder is the one she came back to find.
        Activated += (_, _) => Reload();
    }

    /// Reads the folder again. The current choice is kept if the file is still there;
    /// failing that, the first form that can be imported, because a grid with nothing
    /// selected is a trap: Import does nothing until a row is highlighted.
    private void Reload()
    {
        // Setting ItemsSource drops the selection, so the chosen path is read first. Rows are
        // matched again by Path because every reload builds new records.
        var keep = (Grid.SelectedItem as IncomingForms.Waiting)?.Path;
        var waiting = IncomingForms.List(_folder);
        Grid.ItemsSource = waiting;
        // If nothing is kept and no row can be imported, the grid is left with no row selected.
        Grid.SelectedItem = waiting.FirstOrDefault(w => w.Path == keep) ?? waiting.FirstOrDefault(w => w.CanImport);

        var importable = waiting.Count(w => w.CanImport);
        // For example, 3 files of which 2 can be imported reads "3 files are in the folder; 2 can
        // be brought in."
        SummaryText.Text = waiting.Count == 0
            ? "No forms are waiting."
            : importable == waiting.Count
                ? importable == 1 ? "1 form is waiting." : $"{importable} forms are waiting."
                : $"{waiting.Count} files are in the folder; {importable} can be brought in.";
    }

    private IncomingForms.Waiting? Selected()
    {
        if (Grid.SelectedItem is IncomingForms.Waiting w) return w;
        Tell("Click a form in the list first.");
        return null;
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is { } w) Choose(w);
    }

    /// Double-clicking a row is Import: the table is the thing the eye goes to.
    /// A double-click that lands outside the rows (the header, the blank area below
    /// them) does nothing.
    private void Grid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // ContainerFromElement finds a row only when the click fell inside one. This stops a
        // double-click on a header from importing whatever row happens to be selected.
        if (e.OriginalSource is DependencyObject src &&
            ItemsControl.ContainerFromElement(Grid, src) is System.Windows.Controls.DataGridRow &&
            Grid.SelectedItem is IncomingForms.Waiting w) Choose(w);
    }

    /// Hand the chosen file back. A file Staff Folio cannot use says why, next to the
    /// Import button that could not.
    private void Choose(IncomingForms.Waiting w)
    {
        // DialogResult stays unset here, so the window stays open.
        if (!w.CanImport) { Tell("This file cannot be brought in.\n\n" + w.Note); return; }
        ChosenPath = w.Path;
        // Setting DialogResult closes the window. In WPF that works only when the window was
        // opened with ShowDialog.
        DialogResult = true;
    }

    /// Dropping a saved attachment straight onto the window is the other fast path: no
    /// navigating to the folder in Explorer first. Several files may be dropped at once;
    /// a dropped folder is not opened.
    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Data that carries no file paths gets None, so the cursor shows that this drop will be
        // refused.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        // A drop with no file paths, or an empty list, ends here before anything is copied.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] dropped || dropped.Length == 0)
        {
            Tell("Staff Folio can take only a file saved on this PC.\n\nSave the attachment from your mail program first, then drag the saved file here.");
            return;
        }

        var skipped = new List<string>();
        string? last = null;
        foreach (var p in dropped)
        {
            var name = Path.GetFileName(p);
            if (Directory.Exists(p)) { skipped.Add(name + ": this is a folder. Drag the files themselves."); continue; }
            if (DocumentStore.IsOneDrivePath(p)) { skipped.Add(name + ": this file is in a OneDrive folder. Staff Folio does not read from OneDrive. Save it to a folder on this computer first."); continue; }
            // Each failure is collected rather than thrown, so the remaining files are still
            // copied. last holds the copy made most recently.
            try { last = IncomingForms.Add(_folder, p); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { skipped.Add(name + ": could not be copied. " + ex.Message); }
        }

        Reload();
        // The newest copy is selected in place of whatever Reload kept. If it is not found, the
        // existing selection stays.
        if (last is not null && Grid.ItemsSource is List<IncomingForms.Waiting> all)
            Grid.SelectedItem = all.FirstOrDefault(w => string.Equals(w.Path, last, StringComparison.OrdinalIgnoreCase)) ?? Grid.SelectedItem;
        // The files were dragged from another window, so focus is brought back here.
        Activate();

        if (skipped.Count > 0) Tell("Not added:\n\n" + string.Join("\n\n", skipped));
    }

    /// The folder itself, in Explorer, should there be a reason to look at it.
    private void OpenFolder_Click(object sender, RoutedEventArgs e)
        => Process.Start(new ProcessStartInfo("explorer.exe", "\"" + _folder + "\"") { UseShellExecute = true });

    /// The ordinary dialog, for a form that is not sitting in this folder.
    private void ChooseFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "Choose the completed form", Filter = "PDF form|*.pdf" };
        if (dialog.ShowDialog(this) != true) return;
        if (DocumentStore.IsOneDrivePath(dialog.FileName))
        {
            Tell("That file is in a OneDrive folder. Staff Folio does not read from OneDrive.\n\n" +
                 "Save the form to a folder on this computer and try again.");
            return;
        }
        // A chosen file is checked where it lies and is not copied into the folder. ChosenPath
        // points at its own location.
        var look = IncomingForms.Look(dialog.FileName);
        if (!look.CanImport) { Tell("That file cannot be brought in.\n\n" + look.Note); return; }
        ChosenPath = dialog.FileName;
        DialogResult = true;
    }

    /// Takes the form back out of the folder. The file is deleted from this PC, and
    /// nothing from it was ever recorded, so there is nothing to unwind in the database.
    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is not { } w) return;
        if (MessageBox.Show(this,
                "Remove this file from the Incoming Forms folder?\n\n" + w.FileName +
                "\n\nIt is deleted from this PC and nothing from it is recorded.",
                "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        // Only IO and access errors get this message, and other exceptions propagate. The list is
        // reloaded whether or not the delete worked.
        try { Database.Wipe(w.Path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Tell("The file is open in another program. Close it and try again."); }
        Reload();
    }

    private void Tell(string message)
        => MessageBox.Show(this, message, "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Information);
}
