/*
 * Code-behind for a WPF window that lists contractors, edits one at a time, and keeps each
 * contractor's onboarding checklist and stored documents. RefreshList loads every contractor and
 * ApplyFilter narrows the list. Picking a row passes through ConfirmLeave before Show fills the
 * form. The _loading flag is raised around each change made by code, so control events neither
 * mark the page dirty nor re-enter list selection; _dirty records user edits until a save, a
 * discard or the next Show. Checklist and document actions need a saved contractor (Id not 0), and
 * document actions also need the password lock open, which UpdateDocumentLock mirrors in the
 * controls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace StaffFolio;

/// <summary>
/// Contractors with a check-list for onboarding and their stored documents.
/// </summary>
public partial class ContractorsWindow : Window
{
    private readonly Database _db;
    /// <summary>
    /// Department names offered in the department box, built once from the employees passed in and
    /// merged with contractor departments each time Show runs.
    /// </summary>
    private readonly List<string> _departments;
    /// <summary>
    /// Every contractor from the last RefreshList, before filtering; the counts and the department
    /// choices are also taken from it.
    /// </summary>
    private List<Contractor> _all = new();
    /// <summary>
    /// The contractor in the form, or null when the page is blank; an Id of 0 means a new
    /// contractor not yet saved.
    /// </summary>
    private Contractor? _current;
    /// <summary>
    /// Set by MarkDirty on a user edit and cleared by Show, by a discard in ConfirmLeave and by
    /// Delete_Click.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// True while code fills controls or moves the list selection, so MarkDirty and
    /// List_SelectionChanged ignore the events this raises.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// True when the documents may be shown in this session.
    /// </summary>
    public bool Unlocked { get; private set; }

    public ContractorsWindow(Database db, IReadOnlyList<Employee> employees, bool unlocked)
    {
        InitializeComponent();
        _db = db;
        // Says whether the documents start unlocked for this session; the unlock and lock buttons
        // change it later.
        Unlocked = unlocked;
        _departments = db.DepartmentChoices(employees.Select(e => e.Department));

        StatusBox.ItemsSource = Contractors.Statuses;
        DocTypeBox.ItemsSource = Contractors.DocumentTypes;
        // The first document type is preselected so an upload always has a category.
        DocTypeBox.SelectedIndex = 0;
        ItemDateBox.SelectedDate = DateTime.Today;

        // Any change to a box puts the page in "unsaved" state.
        DetailsPanel.AddHandler(TextBoxBase.TextChangedEvent,
            new System.Windows.Controls.TextChangedEventHandler((_, _) => MarkDirty()));
        // Handlers on DetailsPanel catch these routed events as they bubble up from any box inside
        // it, so no box needs its own handler.
        DetailsPanel.AddHandler(Selector.SelectionChangedEvent,
            new SelectionChangedEventHandler((_, _) => MarkDirty()));
        DetailsPanel.AddHandler(DatePicker.SelectedDateChangedEvent,
            new EventHandler<SelectionChangedEventArgs>((_, _) => MarkDirty()));

        // No contractor is shown yet, so the list has no selection and the form stays blank until
        // one is picked or New is clicked.
        RefreshList();
        UpdateDocumentLock();
    }

    /// <summary>
    /// The documents stay hidden while a password is set and has not been typed.
    /// </summary>
    private bool DocumentsLocked => ConfidentialPassword.IsSet(_db) && !Unlocked;

    private void UpdateDocumentLock()
    {
        bool commonPassword = ConfidentialPassword.IsSet(_db);

        // The document content and the lock panel are shown one at a time, swapped by
        // DocumentsLocked.
        DocContent.Visibility = DocumentsLocked ? Visibility.Collapsed : Visibility.Visible;
        DocLockPanel.Visibility = DocumentsLocked ? Visibility.Visible : Visibility.Collapsed;
        // Lock is offered only when a password has been set.
        DocLockButton.Visibility = commonPassword ? Visibility.Visible : Visibility.Collapsed;

        // A typed password never stays in the boxes.
        DocPasswordBox.Clear();
        DocPasswordText.Clear();
        DocShowBox.IsChecked = false;
        // With the check box now cleared, this puts the hidden password box back in view and the
        // plain text box out of view; both are already empty, so no password moves between them.
        DocShow_Click(this, new RoutedEventArgs());
    }

    private void DocShow_Click(object sender, RoutedEventArgs e)
    {
        // The show check box swaps a PasswordBox for a plain TextBox, and the value is copied into
        // whichever one becomes visible so the typed text survives the toggle.
        bool show = DocShowBox.IsChecked == true;
        if (show) DocPasswordText.Text = DocPasswordBox.Password;
        else DocPasswordBox.Password = DocPasswordText.Text;
        DocPasswordText.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        DocPasswordBox.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
    }

    private void DocUnlock_Click(object sender, RoutedEventArgs e)
    {
        bool show = DocShowBox.IsChecked == true;
        // The password is read from whichever box is visible; on a false result both boxes are
        // emptied and focus goes back to that visible box.
        if (!ConfidentialSession.Unlock(this, _db, show ? DocPasswordText.Text : DocPasswordBox.Password))
        {
            Tell("That password is not right.");
            DocPasswordBox.Clear();
            DocPasswordText.Clear();
            if (show) DocPasswordText.Focus();
            else DocPasswordBox.Focus();
            return;
        }
        // Unlocked is set only after a good password, then the controls are refreshed, which also
        // clears the boxes.
        Unlocked = true;
        UpdateDocumentLock();
    }

    private void DocPassword_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter) return;
        // Enter in a password box acts like the Unlock button and is marked handled so it goes no
        // further.
        e.Handled = true;
        DocUnlock_Click(sender, e);
    }

    private void DocLock_Click(object sender, RoutedEventArgs e)
    {
        // Locking clears this window's flag and the shared session, then hides the documents
        // again.
        Unlocked = false;
        ConfidentialSession.Lock(_db);
        UpdateDocumentLock();
    }

    private void MarkDirty()
    {
        // Changes made by code while _loading is set are ignored; a real edit also clears the
        // "Saved" note.
        if (_loading) return;
        _dirty = true;
        SavedText.Text = "";
    }

    /// <summary>True when the contractor being shown has been saved.</summary>
    private bool IsSaved => _current != null && _current.Id != 0;

    // ────────────────────────────────────────────────────────────────────
    // The list
    // ────────────────────────────────────────────────────────────────────
    private void RefreshList()
    {
        _all = _db.GetContractors();
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        // Each space-separated word must appear somewhere in SearchText, ignoring case; for
        // example "ann plumb" matches a contractor whose SearchText holds both "Ann" and
        // "Plumbing". An empty search gives no words, so All is true and every contractor passes.
        var words = SearchBox.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        bool showEnded = ShowEndedBox.IsChecked == true;

        // Ended contracts are shown only when asked for.
        var shown = _all
            .Where(c => showEnded || c.Status == Contractors.Statuses[0])
            .Where(c => words.All(w => c.SearchText.Contains(w, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        // Replacing ItemsSource and reselecting raise SelectionChanged, which _loading suppresses;
        // if the current contractor is filtered out, the selection becomes null while the form
        // still shows that contractor.
        _loading = true;
        List.ItemsSource = shown;
        List.SelectedItem = _current == null ? null : shown.FirstOrDefault(c => c.Id == _current.Id);
        _loading = false;

        // Statuses[0] counts as active and any other status as ended; counts cover _all, not the
        // filtered list, so 5 contractors with 2 in another status read "3 active, 2 ended".
        int ended = _all.Count(c => c.Status != Contractors.Statuses[0]);
        CountText.Text = $"{_all.Count - ended} active, {ended} ended";
    }

    private void Filter_Changed(object sender, RoutedEventArgs e)
    {
        // Filter changes are ignored until the window has loaded.
        if (IsLoaded) ApplyFilter();
    }

    private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        var picked = List.SelectedItem as Contractor;
        // Clearing the selection or picking the contractor already shown does nothing.
        if (picked == null || picked.Id == _current?.Id) return;

        if (!ConfirmLeave())
        {
            _loading = true;
            // When the user cancels, the row of the current contractor is selected again, or
            // nothing if that contractor is not in the filtered list.
            List.SelectedItem = _current == null ? null
                : (List.ItemsSource as List<Contractor>)?.FirstOrDefault(c => c.Id == _current.Id);
            _loading = false;
            return;
        }

        // A save reloads the list and selects the saved contractor again, so the pick is put back.
        _loading = true;
        List.SelectedItem = (List.ItemsSource as List<Contractor>)?.FirstOrDefault(c => c.Id == picked.Id);
        _loading = false;
        Show(picked);
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        if (!ConfirmLeave()) return;

        // A new contractor has Id 0 and today as its start date; it is not in the list, so the
        // selection is cleared quietly.
        var fresh = new Contractor { StartDate = DateTime.Today };
        _loading = true;
        List.SelectedItem = null;
        _loading = false;

        Show(fresh);
        // The first tab holds the details; the other tabs are disabled for an unsaved contractor.
        Tabs.SelectedIndex = 0;
        NameBox.Focus();
    }

    /// <summary>Shows a contractor, or blanks the page when there is none.</summary>
    private void Show(Contractor? c)
    {
        // _loading stays up for the whole fill so no box marks the page dirty, and _dirty is
        // cleared at the end so a freshly shown page has no unsaved changes.
        _loading = true;
        _current = c;
        SavedText.Text = "";

        Form.Visibility = c == null ? Visibility.Collapsed : Visibility.Visible;
        EmptyText.Visibility = c == null ? Visibility.Visible : Visibility.Collapsed;

        if (c != null)
        {
            HeaderText.Text = c.Id == 0 ? "New contractor" : c.DisplayName;
            NameBox.Text = c.Name;
            BusinessBox.Text = c.Business;
            EmailBox.Text = c.Email;
            PhoneBox.Text = c.Phone;
            Address1Box.Text = c.Address1;
            Address2Box.Text = c.Address2;
            CityBox.Text = c.City;
            StateBox.Text = c.State;
            ZipBox.Text = c.Zip;
            ServicesBox.Text = c.Services;

            // Employee departments and every department already used by a contractor, with blanks
            // dropped, duplicates merged ignoring case and sorted; "Sales" and "sales" keep only
            // the first one seen.
            DepartmentBox.ItemsSource = _departments
                .Concat(_all.Select(x => x.Department))
                .Where(d => d.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(d => d, StringComparer.OrdinalIgnoreCase)
                .ToList();
            DepartmentBox.Text = c.Department;

            StartBox.SelectedDate = c.StartDate;
            EndBox.SelectedDate = c.EndDate;
            // A status that is not in the known list falls back to the active status.
            StatusBox.SelectedItem = Contractors.Statuses.Contains(c.Status)
                ? c.Status : Contractors.Statuses[0];
            RateBox.Text = c.Rate;
            NoteBox.Text = c.Note;

            // The onboarding checklist and the documents are read by the id of the
            // contractor, so they do not exist until the contractor has been saved once.
            OnboardingTab.IsEnabled = DocumentsTab.IsEnabled = c.Id != 0;
            if (c.Id == 0) Tabs.SelectedIndex = 0;
            // Both loaders give an empty list for an unsaved contractor, so leftover rows from the
            // previous contractor are cleared.
            LoadItems();
            LoadDocuments();
        }

        _dirty = false;
        _loading = false;
    }

    // ────────────────────────────────────────────────────────────────────
    // The contractor
    // ────────────────────────────────────────────────────────────────────
    /// <returns>false if the save was refused</returns>
    private bool SaveCurrent()
    {
        // Nothing shown means nothing to save, which counts as success so ConfirmLeave lets the
        // user go on.
        if (_current == null) return true;
        // A contractor needs a personal name or a business name; either one alone is enough.
        if (NameBox.Text.Trim().Length == 0 && BusinessBox.Text.Trim().Length == 0)
        {
            Tabs.SelectedIndex = 0;
            Tell("Please enter the contractor's name or their business name.");
            NameBox.Focus();
            return false;
        }
        // The date order is checked only when both dates are filled in; an open-ended contract
        // passes.
        if (StartBox.SelectedDate != null && EndBox.SelectedDate != null
            && EndBox.SelectedDate < StartBox.SelectedDate)
        {
            Tabs.SelectedIndex = 0;
            Tell("The contract end date is before the start date. Please check the dates.");
            return false;
        }

        var c = _current!;
        c.Name = NameBox.Text.Trim();
        c.Business = BusinessBox.Text.Trim();
        c.Email = EmailBox.Text.Trim();
        c.Phone = PhoneBox.Text.Trim();
        c.Address1 = Address1Box.Text.Trim();
        c.Address2 = Address2Box.Text.Trim();
        c.City = CityBox.Text.Trim();
        c.State = StateBox.Text.Trim();
        c.Zip = ZipBox.Text.Trim();
        c.Services = ServicesBox.Text.Trim();
        // The department box takes typed text as well as picks from the list, so its text is what
        // gets saved.
        c.Department = (DepartmentBox.Text ?? "").Trim();
        c.StartDate = StartBox.SelectedDate;
        c.EndDate = EndBox.SelectedDate;
        c.Status = StatusBox.SelectedItem as string ?? Contractors.Statuses[0];
        c.Rate = RateBox.Text.Trim();
        c.Note = NoteBox.Text.Trim();

        _db.SaveContractor(c);
        // RefreshList reloads and reselects by Id, then Show refills the form from c, clearing
        // _dirty and enabling the extra tabs when c has an Id.
        RefreshList();
        Show(c);
        // Set after Show, because Show clears this note.
        SavedText.Text = "Saved";
        return true;
    }

    private bool ConfirmLeave()
    {
        // With no edits, or nothing shown, leaving needs no question.
        if (!_dirty || _current == null) return true;
        var answer = MessageBox.Show(this, "Save the changes to this contractor?",
            "Staff Folio", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (answer == MessageBoxResult.Cancel) return false;
        // Yes returns the result of the save, so a save refused for a missing name or bad dates
        // keeps the user on the page.
        if (answer == MessageBoxResult.Yes) return SaveCurrent();
        // No throws away the edits by clearing the flag; the form is refilled by whatever Show
        // comes next.
        _dirty = false;
        return true;
    }

    private void Save_Click(object sender, RoutedEventArgs e) => SaveCurrent();

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;
        // A contractor that was never saved has nothing stored, so it is only removed from the
        // page.
        if (_current.Id != 0)
        {
            var sure = MessageBox.Show(this,
                $"Delete {_current.DisplayName} and all of their checklist items and stored documents?" +
                $"\n\nThis cannot be undone.",
                "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
            if (sure != MessageBoxResult.Yes) return;
            try
            {
                // If a file is held open elsewhere, the IOException is reported and the contractor
                // stays shown.
                Contractors.Delete(_db, _current.Id);
            }
            catch (IOException)
            {
                Tell("One of this contractor's files is open in another program. Close it and try again.");
                return;
            }
        }
        _dirty = false;
        Show(null);
        RefreshList();
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        // Closing is cancelled when the user picks Cancel or when the save they asked for is
        // refused.
        if (!ConfirmLeave()) e.Cancel = true;
    }

    // ────────────────────────────────────────────────────────────────────
    // The onboarding checklist
    // ────────────────────────────────────────────────────────────────────
    private void LoadItems()
    {
        ItemGrid.ItemsSource = IsSaved ? _db.GetContractorItems(_current!.Id) : new List<ContractorItem>();
    }

    private ContractorItem? SelectedItem()
    {
        // The shared row lookup for the checklist buttons; it prompts the user and returns null
        // when no row is picked.
        if (ItemGrid.SelectedItem is ContractorItem picked) return picked;
        Tell("Click an item in the list first.");
        return null;
    }

    /// <summary>Marks the chosen item done on the chosen date.</summary>
    private void ItemDone_Click(object sender, RoutedEventArgs e)
    {
        if (!IsSaved) return;
        var item = SelectedItem();
        if (item == null) return;

        // A completion date is required; it comes from the date picker, which starts on today.
        if (ItemDateBox.SelectedDate == null)
        {
            Tell("Choose the date completed first.");
            return;
        }

        item.DateCompleted = ItemDateBox.SelectedDate;
        // Each change is saved at once and the grid reloaded, so the checklist does not go through
        // the Save button or the dirty flag.
        _db.SaveContractorItem(item);
        LoadItems();
    }

    private void ItemNotDone_Click(object sender, RoutedEventArgs e)
    {
        if (!IsSaved) return;
        var item = SelectedItem();
        if (item == null) return;
        // Clearing the date is what marks an item as not done.
        item.DateCompleted = null;
        _db.SaveContractorItem(item);
        LoadItems();
    }

    private void ItemAdd_Click(object sender, RoutedEventArgs e)
    {
        if (!IsSaved) return;

        string name = NewItemBox.Text.Trim();
        if (name.Length == 0)
        {
            Tell("Type the name of the item first.");
            NewItemBox.Focus();
            return;
        }

        // The same save call adds the new item, built with only its contractor Id and name.
        _db.SaveContractorItem(new ContractorItem { ContractorId = _current!.Id, Name = name });
        NewItemBox.Text = "";
        LoadItems();
    }

    private void ItemDelete_Click(object sender, RoutedEventArgs e)
    {
        if (!IsSaved) return;
        var item = SelectedItem();
        if (item == null) return;

        var sure = MessageBox.Show(this,
            "Delete this checklist item?\n\n" + item.Name,
            "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (sure != MessageBoxResult.Yes) return;

        // The item is deleted only after the user confirms.
        _db.DeleteContractorItem(item.Id);
        LoadItems();
    }

    // ────────────────────────────────────────────────────────────────────
    // The documents
    // ────────────────────────────────────────────────────────────────────
    private void LoadDocuments()
    {
        DocGrid.ItemsSource = IsSaved ? _db.GetContractorDocuments(_current!.Id) : new List<ContractorDocument>();
    }

    private ContractorDocument? SelectedDocument()
    {
        if (DocGrid.SelectedItem is ContractorDocument picked) return picked;
        Tell("Click a document in the list first.");
        return null;
    }

    private void DocUpload_Click(object sender, RoutedEventArgs e)
    {
        // An upload needs a saved contractor and unlocked documents; otherwise the click does
        // nothing.
        if (!IsSaved || DocumentsLocked) return;

        var dialog = new OpenFileDialog
        {
            Title = "Choose the file to add",
            Filter = "All files (*.*)|*.*"   // any type
        };
        if (dialog.ShowDialog(this) != true) return;

        // OneDrive paths are refused before any file is copied.
        if (DocumentStore.IsOneDrivePath(dialog.FileName))
        {
            Tell("That file is in a OneDrive folder. Staff Folio does not read from OneDrive." +
                 "\n\nSave the file to a folder on this computer and try again.");
            return;
        }

        try
        {
            // Contractors.Store puts the chosen file into this contractor's storage and returns
            // the name kept as StoredName, which FullPath then uses to find it.
            var doc = new ContractorDocument
            {
                ContractorId = _current!.Id,
                Category = DocTypeBox.SelectedItem as string ?? "Other",
                StoredName = Contractors.Store(_db, _current.Id, dialog.FileName)
            };
            // When the vault is in use, the stored copy is sealed where it lies.
            if (Vault.Key != null)
                Vault.SealFile(Vault.Key, Contractors.FullPath(_db, doc), Contractors.FullPath(_db, doc));
            // The record is added only after storing, and sealing when a key is present, have
            // succeeded; a caught failure skips it.
            _db.AddContractorDocument(doc);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Tell("The file could not be stored:\n\n" + ex.Message);
        }

        // The grid is reloaded whether or not the upload worked.
        LoadDocuments();
    }

    private void DocOpen_Click(object sender, RoutedEventArgs e)
    {
        if (!IsSaved || DocumentsLocked) return;
        var doc = SelectedDocument();
        if (doc == null) return;

        string path = Contractors.FullPath(_db, doc);
        // A record whose file is gone gets a message instead of an error.
        if (!Secure.Exists(path))
        {
            Tell("That file is no longer in Staff Folio's folder for this contractor.");
            return;
        }

        try
        {
            if (Vault.IsSealedFile(path))
            {
                // A sealed file cannot be opened without the vault key, so the click quietly does
                // nothing.
                if (Vault.Key == null) return;
                // An unsealed copy for viewing, under the document's stored name.
                path = Vault.ViewCopy(_db, Vault.Key, path, doc.StoredName);
            }
            else
            {
                // A working copy under the document's stored name.
                path = Secure.WorkingCopy(_db, path, doc.StoredName);
            }
            // The copy opens in the program the shell links to its file type; Win32Exception from
            // Process.Start is among the errors caught below.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException
            or System.ComponentModel.Win32Exception)
        {
            Tell("This document could not be opened:\n\n" + ex.Message);
        }
    }

    private void DocGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only a double-click that leaves a document selected opens it, so the "Click a document"
        // prompt is not shown.
        if (DocGrid.SelectedItem is ContractorDocument) DocOpen_Click(sender, e);
    }

    private void DocDelete_Click(object sender, RoutedEventArgs e)
    {
        if (!IsSaved || DocumentsLocked) return;
        var doc = SelectedDocument();
        if (doc == null) return;

        var sure = MessageBox.Show(this,
            $"Delete this document?\n\n{doc.StoredName}\n\nThis cannot be undone.",
            "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (sure != MessageBoxResult.Yes) return;

        try
        {
            // A file held open elsewhere is reported; the grid is reloaded either way so it shows
            // what remains.
            Contractors.DeleteDocument(_db, doc);
        }
        catch (IOException)
        {
            Tell("The file is open in another program. Close it and try again.");
        }
        LoadDocuments();
    }

    private void Tell(string message)
    {
        // Every message in this window goes through this one information box, owned by the window.
        MessageBox.Show(this, message, "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
