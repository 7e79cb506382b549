/*
 * Sets up the main window's form and start-up sequence, then handles an employee's HR records and
 * separation, company backup and restore, and user sign-in. On first render, acceptance, sign-in,
 * license and company choice run in that order, and the window closes if any of them fails.
 * Sign-in sets Secure.PcKey, which PrepareCompany needs to get a company's database key.
 * CloseCompany drops the open database and clears Secure.Key, and the Closed handler also clears
 * the PC key. Record and separation views are read from the open database for the current saved
 * employee and are reloaded after every change. Backup and restore run through BackupService
 * inside a working window and keep their folder and dates as database settings.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;

namespace StaffFolio;

public partial class MainWindow : Window
{
    private Company _company = new();
    private List<Employee> _all = new();
    private List<CustomField> _customFields = new();
    private readonly Dictionary<long, Control> _customControls = new();
    private List<AttendanceEntry> _attendance = new();
    private List<LeaveEntry> _leaveEntries = new();
    private List<HrRecord> _records = new();
    private LicenseStatus _license = new(LicenseState.Licensed, 0);
    /// <summary>
    /// Status-bar text that ShowStatus puts after the signed-in user's name.
    /// </summary>
    private string _statusBase = "";
    private string _pendingSection = EmployeeDocument.General;
    private string _pendingCategory = Choices.NewHireFormType;
    private string _pendingTitle = Choices.NewHireFormType;

    private readonly List<(Control Box, Brush? Colour, object Tip)> _flagged = new();
    private Agreement _agreement = new();

    public MainWindow()
    {
        InitializeComponent();
        // The filter list is AllStatuses followed by every status, so selecting index 0 starts
        // with no status filter.
        StatusFilter.ItemsSource = new[] { AllStatuses }.Concat(Choices.Statuses).ToList();
        StatusFilter.SelectedIndex = 0;
        StatusBox.ItemsSource = Choices.Statuses;
        EmploymentTypeBox.ItemsSource = Choices.EmploymentTypes;
        ClassificationBox.ItemsSource = Choices.Classifications;

        // Any change in the form means that something has been typed.
        EmployeeForm.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => MarkDirty()));
        // SelectionChanged bubbles up from any Selector inside the form, so only changes that
        // start in a ComboBox count as edits.
        EmployeeForm.AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler((_, e) =>
        {
            if (e.OriginalSource is ComboBox)
                MarkDirty();
        }));
        EmployeeForm.AddHandler(DatePicker.SelectedDateChangedEvent,
            new EventHandler<SelectionChangedEventArgs>((_, _) => MarkDirty()));

        // The setup checklist is refreshed when the program gets the focus back.
        Activated += (_, _) =>
        {
            // Runs only while a company is open and the empty-state text is showing.
            if (_db != null && EmptyText.Visibility == Visibility.Visible)
            {
                UpdateChecklistBanner();
                UpdateFormsBanner();
            }
        };

        // Sign-in first (and any required setup), then the license, then the company.
        ContentRendered += (_, _) =>
        {
            // The checks short-circuit, so each step runs only if every earlier one returned true,
            // and the first false closes the window.
            if (!CheckAcceptance() || !CheckLogIn() || !CheckLicense() || !ChooseCompany())
                Close();
        };
    }

    private bool ChooseCompany()
    {
        // If databases exist the user picks one. With none, or if the picker gives no path, a new
        // company is created.
        var companies = AppPaths.FindCompanyDatabases();
        string? path = null;
        if (companies.Count > 0)
        {
            var picker = new CompanyPickerWindow(companies) { Owner = this };
            // Cancelling the picker ends start-up with false.
            if (picker.ShowDialog() != true)
                return false;
            path = picker.SelectedPath;
        }

        if (path == null)
        {
            var companyWindow = new CompanyWindow(null) { Owner = this };
            if (companyWindow.ShowDialog() != true)
                return companies.Count > 0 && ChooseCompany();
            path = AppPaths.NewCompanyDatabasePath(companyWindow.Company.Name);
            // A new company needs its encryption key before anything is saved.
            var key = PrepareCompany(path);
            if (key == null)
                return false;
            // The company details are saved into the new encrypted database before OpenCompany
            // opens it.
            var database = new Database(path, key);
            database.SaveCompany(companyWindow.Company);
        }

        // A company that fails to open sends the user back to choosing, recursively, until one
        // opens or they cancel.
        if (!OpenCompany(path))
            return ChooseCompany();
        // The backup reminder comes before the setup checklist offer.
        RemindToBackUp();
        OfferSetupChecklist();
        return true;
    }

    // ----- HR records and separation -----

    private void LoadRecords()
    {
        // Each stored record goes through Vault.ForScreen. With no saved employee the list is
        // empty, which clears all four grids.
        _records = HasSavedEmployee ? _db!.GetRecords(_current!.Id).Select(Vault.ForScreen).ToList() : new List<HrRecord>();
        ReviewGrid.ItemsSource = _records.Where(x => x.Kind == HrRecord.Review).ToList();
        DisciplineGrid.ItemsSource = _records.Where(x => x.Kind == HrRecord.Discipline).ToList();
        // OrderBy on !HasValue puts dated training first, in ascending Date2 order, and undated
        // training last.
        TrainingGrid.ItemsSource = _records.Where(x => x.Kind == HrRecord.Training)
            .OrderBy(x => !x.Date2.HasValue).ThenBy(x => x.Date2).ToList();
        // Equipment without a Date2 comes first. Date2 missing is what ShowSeparation treats as
        // not returned. The stable sort keeps the database order within each group.
        EquipmentGrid.ItemsSource = _records.Where(x => x.Kind == HrRecord.Equipment)
            .OrderBy(x => x.Date2.HasValue).ToList();
        // Must run after _records is set, because ShowSeparation reads it for the unreturned
        // equipment.
        ShowSeparation();
    }

    private void ShowSeparation()
    {
        var separation = HasSavedEmployee ? _db!.GetSeparation(_current!.Id) : null;
        // The buttons switch between recording and changing a separation, and removal is enabled
        // only when one exists.
        SeparationButton.Content = separation == null ? "Record Separation..." : "Change...";
        RemoveSeparationButton.IsEnabled = separation != null;
        if (separation == null)
        {
            SeparationText.Text = "No separation recorded. This employee has not left the company.";
            SeparationEquipmentText.Text = "";
            return;
        }

        var lines = new List<string> { "Separation date:  " + separation.SeparationDate.ToLongDateString() };
        // Adds a "label:  value" line only when the value is non-empty, so unset fields leave no
        // blank lines.
        void Line(string label, string value)
        {
            if (!string.IsNullOrEmpty(value))
                lines.Add(label + ":  " + value);
        }

        Line("Type", separation.Type);
        Line("Reason", separation.Reason);
        // Missing dates become "" and are therefore skipped by Line.
        Line("Notice given", separation.NoticeDate?.ToShortDateString() ?? "");
        Line("Last day worked", separation.LastDayWorked?.ToShortDateString() ?? "");
        Line("Final pay date", separation.FinalPayDate?.ToShortDateString() ?? "");
        Line("Exit interview", separation.ExitInterviewDate?.ToShortDateString() ?? "");
        Line("Eligible for rehire", separation.Rehire);
        Line("Note", separation.Note);
        SeparationText.Text = string.Join("\n", lines);

        // For example, a laptop with reference SN1 and no return date appears as "Laptop (SN1)".
        // Without a reference, only the title appears.
        var unreturned = _records.Where(x => x.Kind == HrRecord.Equipment && !x.Date2.HasValue)
            .Select(x => x.Reference.Length > 0 ? x.Title + " (" + x.Reference + ")" : x.Title)
            .ToList();
        SeparationEquipmentText.Text = unreturned.Count == 0 ? "" : "Equipment not yet returned:  " + string.Join(",  ", unreturned);
    }

    /// <summary>
    /// Any kind not listed, including Review, maps to the review grid.
    /// </summary>
    private DataGrid RecordGridFor(string kind) => kind switch
    {
        HrRecord.Discipline => DisciplineGrid,
        HrRecord.Training => TrainingGrid,
        HrRecord.Equipment => EquipmentGrid,
        _ => ReviewGrid,
    };

    /// <summary>
    /// The button's Tag must hold the record kind as a string. That string picks both the grid and
    /// the kind for a new record.
    /// </summary>
    private static string KindOf(object sender) => (string)((FrameworkElement)sender).Tag;

    private void AddRecord_Click(object sender, RoutedEventArgs e)
    {
        if (!HasSavedEmployee)
            return;
        var kind = KindOf(sender);
        // Training starts undated, and every other kind starts dated today.
        var record = new HrRecord
        {
            EmployeeId = _current!.Id,
            Kind = kind,
            Date = kind == HrRecord.Training ? null : DateTime.Today,
        };
        EditRecord(record);
    }

    private void EditRecord_Click(object sender, RoutedEventArgs e)
    {
        if (!HasSavedEmployee)
            return;
        // The selection is read from the grid that matches the clicked button's kind.
        if (RecordGridFor(KindOf(sender)).SelectedItem is not HrRecord record)
        {
            Tell("Click a record in the list first.");
            return;
        }
        EditRecord(record);
    }

    private void RecordGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (HasSavedEmployee && ((DataGrid)sender).SelectedItem is HrRecord record)
            EditRecord(record);
    }

    private void EditRecord(HrRecord record)
    {
        // Discipline categories are stored sealed. They are shown through Vault.Show, with
        // unreadable ones dropped, then deduplicated and sorted.
        var categories = _db!.GetRecordCategories(record.Kind);
        if (record.Kind == HrRecord.Discipline)
            categories = categories.Select(Vault.Show).Where(c => c != Vault.CannotBeRead).Distinct().OrderBy(c => c).ToList();
        var window = new HrRecordWindow(record, categories) { Owner = this };
        if (window.ShowDialog() == true)
        {
            var saved = window.Record;
            // A discipline record is sealed before saving only when a vault key is present.
            if (saved.Kind == HrRecord.Discipline && Vault.Key != null)
                Vault.SealRecord(Vault.Key, saved);
            _db.SaveRecord(saved);
        }
        // Reloads whether the dialog was saved or cancelled, so the grids show what is stored.
        LoadRecords();
    }

    private void DeleteRecord_Click(object sender, RoutedEventArgs e)
    {
        if (!HasSavedEmployee)
            return;
        if (RecordGridFor(KindOf(sender)).SelectedItem is not HrRecord record)
        {
            Tell("Click a record in the list first.");
            return;
        }
        // Joins the non-empty date, title and category with three spaces for the confirmation.
        var summary = string.Join("   ", new[] { record.DateText, record.Title, record.Category }.Where(x => x.Length > 0));
        if (MessageBox.Show(this, "Delete this record?\n\n" + summary, "Staff Folio",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        _db!.DeleteRecord(record.Id);
        LoadRecords();
    }

    private void Separation_Click(object sender, RoutedEventArgs e)
    {
        if (!HasSavedEmployee)
            return;
        // Edits the stored separation, or starts a new one for this employee.
        var separation = _db!.GetSeparation(_current!.Id) ?? new Separation { EmployeeId = _current.Id };
        var window = new SeparationWindow(separation, _current.FirstName + " " + _current.LastName) { Owner = this };
        if (window.ShowDialog() != true)
            return;
        _db.SaveSeparation(window.Separation);

        // The last entry in Choices.Statuses is taken as the separated status.
        var separated = Choices.Statuses[^1];
        // Asks only when the form does not already show that status.
        if (StatusBox.SelectedItem as string != separated &&
            MessageBox.Show(this, "Change the employment status to \"" + separated + "\"?", "Staff Folio",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            StatusBox.SelectedItem = separated;
            // When SaveCurrent returns true the method ends here. Otherwise, or if the status was
            // left as it was, the separation panel and leave are refreshed directly.
            if (SaveCurrent())
                return;
        }
        ShowSeparation();
        LoadLeave();
    }

    private void RemoveSeparation_Click(object sender, RoutedEventArgs e)
    {
        if (!HasSavedEmployee)
            return;
        if (MessageBox.Show(this,
                "Remove the separation record?\n\nThe employment status is not changed. Change it on the Employment tab if the employee is staying.",
                "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        // Only the separation is deleted, and the employee's status stays as it is.
        _db!.DeleteSeparation(_current!.Id);
        ShowSeparation();
        LoadLeave();
    }

    // ----- Backup and restore -----

    /// <summary>Reminds the user to back the company up if it is a month or more since its last backup.</summary>
    private void RemindToBackUp()
    {
        // No reminder is shown without an open company or while it has no employees.
        if (_db == null || _all.Count == 0)
            return;
        var today = DateTime.Today;
        // A missing or unreadable setting becomes null, which BackupService.ReminderDue receives
        // as no backup.
        var last = SettingAsDate(_db.GetSetting(LastBackupSetting, ""));
        if (!BackupService.ReminderDue(today, last))
            return;
        // The reminder is shown at most once a day.
        var lastReminder = SettingAsDate(_db.GetSetting(LastReminderSetting, ""));
        if (lastReminder.HasValue && lastReminder.Value == today)
            return;
        // The reminder date is written before asking, so answering No still holds the reminder
        // back until the next day.
        _db.SetSetting(LastReminderSetting, today.ToString(SettingDate));
        var when = last.HasValue ? $"The last backup was made on {last.Value.ToLongDateString()}." : "This company has never been backed up.";
        if (MessageBox.Show(this,
                $"It is time for the month-end backup of \"{_company.Name}\".\n\n{when}\n\nBack up now?",
                "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            Backup_Click(this, new RoutedEventArgs());
    }

    /// <summary>
    /// Accepts only the exact SettingDate format in the invariant culture. Anything else, including
    /// "", gives null.
    /// </summary>
    private static DateTime? SettingAsDate(string value) =>
        DateTime.TryParseExact(value, SettingDate, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var date) ? date : null;

    private void Help_Click(object sender, RoutedEventArgs e) => new HelpWindow { Owner = this }.ShowDialog();

    private void Contractors_Click(object sender, RoutedEventArgs e)
    {
        if (_db == null || !ConfirmLeave())
            return;
        // The current unlock state is passed in, and the window's final state is taken back
        // afterwards.
        var window = new ContractorsWindow(_db, _all, _confidentialUnlocked) { Owner = this };
        window.ShowDialog();
        // Carry the unlock into the open record, and re-check it.
        _confidentialUnlocked = window.Unlocked;
        UpdateConfidentialLock();
        ReloadConfidential();
    }

    private void Reports_Click(object sender, RoutedEventArgs e)
    {
        if (_db == null || !ConfirmLeave())
            return;
        new ReportsWindow(_db, _company) { Owner = this }.ShowDialog();
    }

    private void Backup_Click(object sender, RoutedEventArgs e)
    {
        if (_db == null || !ConfirmLeave())
            return;
        var folderDialog = new OpenFolderDialog
        {
            Title = "Choose the folder to save the backup in (this computer or a USB drive)",
        };
        // The last backup folder is offered again only if it still exists.
        var recent = _db.GetSetting(BackupFolderSetting, "");
        if (recent.Length > 0 && Directory.Exists(recent))
            folderDialog.InitialDirectory = recent;
        if (folderDialog.ShowDialog(this) != true)
            return;
        var folder = folderDialog.FolderName;

        // A OneDrive folder is refused before any other check.
        if (DocumentStore.IsOneDrivePath(folder))
        {
            Tell("Staff Folio does not save to OneDrive. Please choose a folder on this computer or on a USB drive.");
            return;
        }
        // Both paths are made full and compared by prefix, ignoring case, so a relative path or a
        // different letter case still matches the working data folder. Each ends in a separator,
        // so a sibling folder whose name only begins the same way does not match.
        if ((Path.GetFullPath(folder).TrimEnd('\\') + "\\").StartsWith(Path.GetFullPath(AppPaths.DataRoot) + "\\", StringComparison.OrdinalIgnoreCase))
        {
            Tell("That folder is where Staff Folio keeps its working data. A backup kept there would be lost along with it.\n\n" +
                 "Please choose a different folder, ideally on a USB drive.");
            return;
        }

        string? password = null;
        // A backup password is asked for only when the database has a key. Otherwise null goes to
        // BackupService.Create.
        if (_db.Key != null)
        {
            var asking = new PasswordWindow(choosing: true, "Choose a password for this backup",
                "The backup is encrypted, like the records themselves. On this PC it can be restored without a password. " +
                "To restore it on another PC, for example if this PC is lost or replaced, this password is needed.",
                "Write the password down and keep it with the backup, but not on this PC. Staff Folio cannot show it or recover it later.") { Owner = this };
            if (asking.ShowDialog() != true)
                return;
            password = asking.Password;
        }

        string saved;
        try
        {
            // The work is passed as a lambda over these locals, not over the fields.
            var db = _db;
            var name = _company.Name;
            saved = WorkingWindow.Run(this, "Backing up this company...", () => BackupService.Create(db, name, folder, DateTime.Now, password));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Tell("The backup could not be made.\n\n" + ex.Message);
            return;
        }
        // The folder and last-backup date are recorded only after the backup succeeds, so a failed
        // one leaves the reminder due.
        _db.SetSetting(BackupFolderSetting, folder);
        _db.SetSetting(LastBackupSetting, DateTime.Today.ToString(SettingDate));
        Tell("Backup saved:\n\n" + saved + "\n\nIt holds this company's records and all of its stored documents" +
             (password != null ? ", encrypted. Keep the backup password safe: it is needed to restore this backup on another PC." : "."));
        // explorer.exe with /select opens the folder with the new backup file highlighted.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "/select,\"" + saved + "\"") { UseShellExecute = true });
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (_db == null || !ConfirmLeave())
            return;
        var fileDialog = new OpenFileDialog
        {
            Title = "Choose the Staff Folio backup file to restore",
            Filter = "Staff Folio backup (*.zip)|*.zip",
        };
        var recent = _db.GetSetting(BackupFolderSetting, "");
        if (recent.Length > 0 && Directory.Exists(recent))
            fileDialog.InitialDirectory = recent;
        if (fileDialog.ShowDialog(this) != true)
            return;
        if (DocumentStore.IsOneDrivePath(fileDialog.FileName))
        {
            Tell("Staff Folio does not read from OneDrive. Please copy the backup file to this computer first.");
            return;
        }

        // Inspect returns null for a file that is not a backup, and the restore stops there.
        var inspected = BackupService.Inspect(fileDialog.FileName);
        if (inspected == null)
        {
            Tell("This file is not a Staff Folio backup.");
            return;
        }
        // Company names are compared ignoring case, and the warning is added only when they
        // differ.
        var warning = string.Equals(inspected.CompanyName, _company.Name, StringComparison.OrdinalIgnoreCase)
            ? ""
            : $"WARNING: this backup is of a different company, \"{inspected.CompanyName}\".\n\n";
        if (MessageBox.Show(this,
                $"{warning}Replace everything in \"{_company.Name}\" with this backup?\n\n" +
                $"Backup of:  {inspected.CompanyName}\nMade:  {inspected.Made:f}\nStored documents:  {inspected.Documents:N0}\n\n" +
                "Everything entered since that backup will be replaced. A copy of the data as it is now is saved first, so this can be undone.",
                "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        // A backup made by someone else's account cannot be opened without its own
        // password; a backup made here opens without one.
        string? password = null;
        try
        {
            // The backup's lock kind decides whether a password must be entered before restoring.
            if (BackupService.LockOf(fileDialog.FileName) == BackupLock.Password)
            {
                var asking = new PasswordWindow(choosing: false, "This backup needs its password",
                    "This backup was not made by the users on this PC, so its backup password is needed to open it.", "") { Owner = this };
                if (asking.ShowDialog() != true)
                    return;
                password = asking.Password;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            Tell("The backup file could not be read.\n\n" + ex.Message);
            return;
        }

        // The path is kept before restoring so the same company can be reopened whatever happens.
        var databasePath = _db.FilePath;
        string kept;
        try
        {
            var db = _db;
            var name = _company.Name;
            var zip = fileDialog.FileName;
            kept = WorkingWindow.Run(this, "Restoring the backup...", () => BackupService.Restore(db, name, zip, DateTime.Now, password));
        }
        catch (BackupPasswordException ex)
        {
            Tell(ex.Message);
            return;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException or Microsoft.Data.Sqlite.SqliteException or System.Security.Cryptography.CryptographicException)
        {
            // The company is reopened from its path before the failure is reported.
            OpenCompany(databasePath);
            Tell("The backup could not be restored. Nothing was changed if the message below says so; otherwise check the data.\n\n" + ex.Message);
            return;
        }
        OpenCompany(databasePath);
        Tell("The backup has been restored.\n\nThe data as it was before the restore is saved here:\n\n" + kept);
    }

    // ----- User accounts and sign-in history -----

    private bool CheckLogIn()
    {
        // CheckLogIn runs again after every log-out, so this flag makes sure the Closed and
        // Activated handlers are attached only once.
        if (!_historyOpened)
        {
            _historyOpened = true;
            _history = LogInHistory.OpenDefault();
            // On closing, the close is noted, the company closed and the key cleared.
            Closed += (_, _) =>
            {
                // _closeNoted keeps a close from being written to the history twice.
                if (_user != null && !_closeNoted)
                    LogInHistory.Note(_history, _user.Name, "Closed Staff Folio", "");
                _closeNoted = true;
                CloseCompany();
                Secure.PcKey = null;
            };
            // Coming back to the window takes in edits made to documents opened from here.
            Activated += (_, _) =>
            {
                if (_db == null || Secure.Key == null)
                    return;
                // SaveBackEdits returns how many edits it took in, and the agreement status is
                // refreshed only when that count is above zero and a saved employee is shown.
                if (Secure.SaveBackEdits(_db) > 0 && HasSavedEmployee)
                    UpdateAgreementStatus();
            };
        }
        // The previous user and PC key are cleared before anyone signs in again.
        _user = null;
        Secure.PcKey = null;
        var store = UserStore.Default;
        var users = Users.Load(store);

        // After a log-out the window is hidden, so dialogs get no owner and are centred on the
        // screen instead.
        var tie = IsVisible ? this : null;
        if (users.Users.Count == 0)
        {
            // The first user on this PC; a new key is made for it.
            var firstKey = Vault.NewKey();
            var first = new UserWindow(UserWindowMode.First, users, null, null, firstKey) { Owner = tie };
            if (tie == null)
                first.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            if (first.ShowDialog() != true || first.User == null)
                return false;
            var recovery = Users.NewRecoveryCode(users, firstKey);
            first.User.LastLogIn = DateTime.Now;
            // If the user list cannot be saved, sign-in fails and start-up ends.
            try { Users.Save(store, users); }
            catch (IOException ex)
            {
                MessageBox.Show(ex.Message, "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            LogInHistory.Note(_history, first.User.Name, "User added", first.User.Name + " (" + first.User.Role + "), the first user on this PC");
            LogInHistory.Note(_history, first.User.Name, "New recovery code made", "");
            LogInHistory.Note(_history, first.User.Name, "Logged in", "");
            // The recovery code is shown once, right after the first user is saved.
            var shown = new RecoveryCodeWindow(recovery, RecoveryCodeWindow.ForLogIn)
            {
                Owner = tie
            };
            if (tie == null)
                shown.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            shown.ShowDialog();
            _user = first.User;
            Secure.PcKey = firstKey;
            ShowStatus();
            return true;
        }

        var login = new LoginWindow(users, store, _history) { Owner = tie };
        // Sign-in counts only when the window returns both a user and a PC key.
        if (login.ShowDialog() != true || login.User == null || login.PcKey == null)
            return false;
        _user = login.User;
        Secure.PcKey = login.PcKey;
        ShowStatus();
        return true;
    }

    private void ShowStatus() =>
        StatusText.Text = (_user == null ? "" : "Logged in: " + _user.Name + "   ·   ") + _statusBase;

    /// <summary>
    /// Gets the database key of the chosen company, encrypting its records in place first if
    /// they still need converting. Returns null if it cannot.
    /// </summary>
    private byte[]? PrepareCompany(string dbPath)
    {
        // Without a PC key from sign-in, no company key can be obtained.
        var pcKey = Secure.PcKey;
        if (pcKey == null)
            return null;

        try
        {
            // The conversion runs inside WorkingWindow, which returns a string here. The key bytes
            // are therefore passed through Base64 and decoded again.
            if (File.Exists(dbPath) && Secure.NeedsConverting(dbPath))
            {
                // Encrypting the whole database can take a while the first time.
                var converted = WorkingWindow.Run(this, "Encrypting this company's records. This is done once and can take a few minutes. Please do not turn off the PC...",
                    () => Convert.ToBase64String(Secure.PrepareCompany(dbPath, pcKey)));
                return Convert.FromBase64String(converted);
            }
            return Secure.PrepareCompany(dbPath, pcKey);
        }
        catch (CannotOpenCompanyException ex)
        {
            Tell(ex.Message);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or Microsoft.Data.Sqlite.SqliteException or System.Security.Cryptography.CryptographicException)
        {
            Tell("This company's records could not be opened.\n\n" + ex.Message +
                 "\n\nIf one of its documents is open in another program, close it and try again.");
            return null;
        }
    }

    private void CloseCompany()
    {
        if (_db == null)
            return;
        // Failing to clear the work folders does not stop the company from closing.
        try { Secure.ClearWorkFolders(_db); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // The confidential session is locked and the unlock flag reset before the files are
        // released and the key cleared.
        ConfidentialSession.Lock(_db);
        _confidentialUnlocked = false;
        Database.ReleaseFiles();
        _db = null;
        Secure.Key = null;
    }

    private void Users_Click(object sender, RoutedEventArgs e)
    {
        if (_user == null)
            return;
        new UsersWindow(UserStore.Default, _user, _history, _company?.Name ?? "Staff Folio") { Owner = this }.ShowDialog();
        // The administrator may have changed their own role.
        _user = Users.Find(Users.Load(UserStore.Default), _user.Name) ?? _user;
        ShowStatus();
    }

    private void LogOut_Click(object sender, RoutedEventArgs e)
    {
        if (_user == null || !ConfirmLeave())
            return;
        // The log-out is noted while the user is still known.
        LogInHistory.Note(_history, _user.Name, "Logged out", "");
        ShowEmployee(null);
        CloseCompany();
        Hide();
        if (!CheckLogIn())
        {
            // If no one signs in again, the window closes and the close is treated as already
            // noted.
            _closeNoted = true;
            Close();
            return;
        }
        Show();
        Activate();
        // After a new sign-in, the license and company are chosen again, as at start-up.
        if (!CheckLicense() || !ChooseCompany())
            Close();
    }
}
