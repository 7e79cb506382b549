/*
 * Lets someone attach general documents and job descriptions by position to the new-hire package,
 * and edit its message. Positions come from employees whose status is not the last entry of
 * Choices.Statuses. Each add or remove goes through NewHirePackage and the database, and then
 * LoadFiles reads every package file again, so both grids and the missing-positions line match
 * what is stored. A replacement stores the new file first and removes the old one only if storing
 * worked. Save writes the message setting and closes with a true DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace StaffFolio;

/// <summary>Sets up the new-hire package: the general documents, once, and a job description per position.</summary>
public partial class PackageSetupWindow : Window
{
    private readonly Database _db;
    private readonly Company _company;
    private readonly List<string> _positions;

    public PackageSetupWindow(Database db, Company company, IReadOnlyList<Employee> employees)
    {
        InitializeComponent();
        _db = db;
        _company = company;
        // Positions are trimmed, blanks are dropped, and case is ignored when removing repeats and
        // sorting, so "Clerk ", "clerk" and "Driver" become two entries, with the first spelling
        // seen kept.
        _positions = employees.Where(e => e.Status != Choices.Statuses[^1])
            .Select(e => e.Position.Trim()).Where(p => p.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();

        KindBox.ItemsSource = NewHirePackage.GeneralKinds;
        KindBox.SelectedIndex = 0;
        PositionBox.ItemsSource = _positions;
        // An empty setting shows the company's default message, and Save stores "" when the text
        // equals that default, so the two stay paired.
        MessageTextBox.Text = string.IsNullOrEmpty(db.GetSetting(NewHirePackage.MessageSetting)) ? NewHirePackage.DefaultMessage(company) : db.GetSetting(NewHirePackage.MessageSetting);
        LoadFiles();
    }

    private void LoadFiles()
    {
        var all = _db.GetPackageFiles();
        // General files are grouped in GeneralKinds order rather than storage order. A file whose
        // kind is neither a general kind nor a job description appears in neither grid.
        GeneralGrid.ItemsSource = NewHirePackage.GeneralKinds
            .SelectMany(kind => all.Where(f => f.Kind == kind)).ToList();
        JobGrid.ItemsSource = all.Where(f => f.Kind == NewHirePackage.JobDescription)
            .OrderBy(f => f.Position, StringComparer.OrdinalIgnoreCase).ToList();

        // Uses the same JobDescriptionFor lookup that AddJob_Click uses to find an existing file,
        // so the list and the replace prompt agree.
        var missing = _positions.Where(p => NewHirePackage.JobDescriptionFor(all, p) == null).ToList();
        MissingText.Text = missing.Count == 0 ? ""
            : "Positions with no job description yet:  " + string.Join(",  ", missing);
    }

    private string? ChooseFile(string title)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = title, Filter = "Documents (*.pdf;*.docx;*.doc)|*.pdf;*.docx;*.doc|All files (*.*)|*.*" };
        if (dialog.ShowDialog(this) != true) return null;
        // The file is refused before anything is stored or replaced.
        if (DocumentStore.IsOneDrivePath(dialog.FileName))
        {
            Tell("That file is in a OneDrive folder. Staff Folio does not read from OneDrive.\n\nSave the file to a folder on this computer and try again.");
            return null;
        }
        return dialog.FileName;
    }

    private bool Store(string kind, string position, string source)
    {
        try
        {
            // The name returned by NewHirePackage.Store is what the record keeps. Only IO and
            // access errors are caught here, and any other exception propagates.
            _db.AddPackageFile(new PackageFile { Kind = kind, Position = position, FileName = NewHirePackage.Store(_db, source) });
            return true;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            Tell("The file could not be stored:\n\n" + ex.Message);
            return false;
        }
    }

    private void AddGeneral_Click(object sender, RoutedEventArgs e)
    {
        var kind = KindBox.SelectedItem as string ?? NewHirePackage.Handbook;
        // "Other document" never asks about replacing, so it can hold several files. For any other
        // kind, the first file of that kind is the one offered for replacement.
        var existing = kind == "Other document" ? null
            : _db.GetPackageFiles().FirstOrDefault(f => f.Kind == kind);
        if (existing != null && MessageBox.Show(this, $"There is already a file for \"{kind}\":\n\n{existing.FileName}\n\nReplace it with a new file?",
            "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        var source = ChooseFile("Choose the file: " + kind);
        if (source == null) return;
        // The old file is removed only after the new one has been stored, so a failed store leaves
        // the old file in the package.
        if (Store(kind, "", source) && existing != null) RemoveReplaced(existing);
        LoadFiles();
    }

    private void AddJob_Click(object sender, RoutedEventArgs e)
    {
        // Reads Text rather than SelectedItem, so a typed position that no current employee holds
        // can also get a job description.
        var position = (PositionBox.Text ?? "").Trim();
        if (position.Length == 0) { Tell("Choose or type the position first, then click Add File."); PositionBox.Focus(); return; }

        var existing = NewHirePackage.JobDescriptionFor(_db.GetPackageFiles(), position);
        if (existing != null && MessageBox.Show(this, $"\"{existing.Position}\" already has a job description:\n\n{existing.FileName}\n\nReplace it with a new file?",
            "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        var source = ChooseFile("Choose the job description for " + position);
        if (source == null) return;
        if (Store(NewHirePackage.JobDescription, position, source) && existing != null) RemoveReplaced(existing);
        PositionBox.Text = "";
        LoadFiles();
    }

    // The new file is already stored, so an old one that is open elsewhere stays listed beside it.
    private void RemoveReplaced(PackageFile existing)
    {
        try { NewHirePackage.Remove(_db, existing); }
        catch (System.IO.IOException) { Tell("The new file was added, but the old one is open in another program. Close it, then remove the old file from the list."); }
    }

    private PackageFile? Selected(object sender)
    {
        // A sender with Tag "Job" targets JobGrid, and any other string tag targets GeneralGrid.
        var grid = (string)((FrameworkElement)sender).Tag == "Job" ? JobGrid : GeneralGrid;
        if (grid.SelectedItem is PackageFile file) return file;
        Tell("Click a file in the list first.");
        return null;
    }

    // Picking a file shows you what it is. Both panes share this handler.
    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if ((sender as DataGrid)?.SelectedItem is not PackageFile file) return;
        // Filling the add controls from the selection means the next Add click asks to replace
        // that same kind or position.
        if (file.Kind == NewHirePackage.JobDescription) PositionBox.Text = file.Position;
        else KindBox.SelectedItem = file.Kind;
    }

    private void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var grid = (DataGrid)sender;
        // A double-click on a header or on empty space is ignored. Only a click inside a row opens
        // the selected file.
        if (e.OriginalSource is not DependencyObject source || ItemsControl.ContainerFromElement(grid, source) is not DataGridRow) return;
        if (grid.SelectedItem is PackageFile file) OpenFile(file);
    }

    private void Grid_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Delete) return;
        // The key is marked handled even when nothing is selected, so the grid does not act on
        // Delete itself.
        e.Handled = true;
        // The grid is passed as the sender, so Selected reads the grid's own Tag, and the job grid
        // needs Tag "Job" for this to act on it.
        if ((sender as DataGrid)?.SelectedItem is PackageFile) Remove_Click(sender, e);
    }

    private void Review_Click(object sender, RoutedEventArgs e)
    {
        // The preview shows the unsaved message text, not the stored setting.
        new PackagePreviewWindow(_company, MessageTextBox.Text, _db.GetPackageFiles()) { Owner = this }.ShowDialog();
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if (Selected(sender) is { } file) OpenFile(file);
    }

    private void OpenFile(PackageFile file)
    {
        var path = NewHirePackage.FullPath(_db, file.FileName);
        // Checks the stored path before any copy is made, so a file missing from the package
        // folder gets this advice instead of an exception.
        if (!Secure.Exists(path))
        {
            Tell("That file is no longer in Staff Folio's package folder. Remove it from the list and add it again."); return;
        }
        try
        {
            // Opens the working copy from Secure.WorkingCopy rather than the stored path, through
            // the shell so the default program for the file type handles it.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                Secure.WorkingCopy(_db, path, file.FileName)) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or
                                        System.Security.Cryptography.CryptographicException or
                                        System.ComponentModel.Win32Exception)
        {
            Tell("That file could not be opened:\n\n" + ex.Message);
        }
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (Selected(sender) is not { } file) return;
        if (MessageBox.Show(this, "Remove this file from the new-hire package?\n\n" + file.FileName,
            "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        // LoadFiles runs even when removal fails, so the grids show what is actually left.
        try { NewHirePackage.Remove(_db, file); }
        catch (System.IO.IOException) { Tell("The file is open in another program. Close it and try again."); }
        LoadFiles();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var message = MessageTextBox.Text.Trim();
        // Stores the trimmed text, or "" when it equals the current default, so a later change to
        // the company's default message still shows.
        _db.SetSetting(NewHirePackage.MessageSetting, message == NewHirePackage.DefaultMessage(_company) ? "" : message);
        DialogResult = true;
    }

    private void Tell(string message) => MessageBox.Show(this, message, "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Information);
}
