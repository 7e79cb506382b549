using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace StaffFolio;

/// <summary>
/// The core of the main window: the company, the employee list, and the employee on screen
/// with the pay rate and checklist tabs.
/// </summary>
public partial class MainWindow : Window
{
    private void Tell(string message) =>
        MessageBox.Show(this, message, "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>True when an employee is on screen and has been saved.</summary>
    private bool HasSavedEmployee => _current != null && _current.Id != 0;

    /// <summary>The name with the characters Windows forbids in file names taken out.</summary>
    private static string SafeFileName(string name) =>
        new string(name.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()).Trim();

    private void MarkDirty()
    {
        // Changes made by code while an employee is being filled in are not edits.
        if (_loading) return;
        _dirty = true;
        SavedText.Text = "";
    }

    /// <summary>Asks to save unsaved edits. False means stay on the employee shown.</summary>
    private bool ConfirmLeave()
    {
        if (!_dirty || _current == null) return true;
        var answer = MessageBox.Show(this, "Save the changes to this employee?",
            "Staff Folio", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (answer == MessageBoxResult.Cancel) return false;
        // A refused save returns false, so the employee is not left.
        if (answer == MessageBoxResult.Yes) return SaveCurrent();
        // No throws the edits away; the boxes are refilled when the next employee is shown.
        _dirty = false;
        return true;
    }

    // ----- The company -----

    /// <summary>Opens a company's records. False when its key could not be had; the user has been told why.</summary>
    private bool OpenCompany(string path)
    {
        var key = PrepareCompany(path);
        if (key == null)
            return false;
        CloseCompany();
        _db = new Database(path, key);
        // Setting the key is what makes the stored files secure.
        Secure.Key = key;
        _company = _db.GetCompany();
        CompanyNameText.Text = _company.Name;
        // The custom fields' boxes must exist before any employee is shown.
        BuildCustomFields();
        UpdateConfidentialLock();
        ShowEmployee(null);
        RefreshList();
        LoadReminders();
        return true;
    }

    private void CompanyDetails_Click(object sender, RoutedEventArgs e)
    {
        if (_db == null) return;
        var window = new CompanyWindow(_db.GetCompany()) { Owner = this };
        if (window.ShowDialog() != true) return;
        _db.SaveCompany(window.Company);
        _company = _db.GetCompany();
        CompanyNameText.Text = _company.Name;
    }

    private void SwitchCompany_Click(object sender, RoutedEventArgs e)
    {
        // Cancelling the picker keeps the company that is open.
        if (_db == null || !ConfirmLeave()) return;
        ChooseCompany();
    }

    private void CreateNewHireForm_Click(object sender, RoutedEventArgs e)
    {
        if (_db is null) return;
        // The company is read again so the file name and HR email reflect the latest settings.
        _company = _db.GetCompany();

        var dialog = new SaveFileDialog
        {
            Title = "Save the blank form",
            Filter = "PDF form|*.pdf",
            FileName = SafeFileName(_company.Name) + " New-Hire Form.pdf"
        };
        if (dialog.ShowDialog(this) != true) return;

        if (DocumentStore.IsOneDrivePath(dialog.FileName))
        {
            Tell("That is a OneDrive folder. Staff Folio does not save to OneDrive.\n\nPlease choose a folder on this computer.");
            return;
        }

        NewHireForm.Create(dialog.FileName, _company);
        Tell("The blank form has been saved:\n\n" + dialog.FileName +
            "\n\nGive it to the new hire. They fill it in, save it, " +
            (_company.HrEmail.Length > 0 ? "and email it to " + _company.HrEmail + "." : "and return it to HR.") +
            "\n\nWhen it comes back, save it in the Incoming Forms folder. Staff Folio lists it in the Inbox.");
    }

    // ----- The employee list -----

    /// <summary>Reads the employees again and shows those the status filter and the search words let through.</summary>
    private void RefreshList()
    {
        _all = _db.GetEmployees();
        var words = SearchBox.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var status = StatusFilter.SelectedItem as string ?? AllStatuses;
        var shown = _all
            .Where(x => status == AllStatuses || x.Status == status)
            .Where(x => words.All(w => x.SearchText.Contains(w, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        // The list's own SelectionChanged is held off while it is swapped and reselected here.
        _suppress = true;
        EmployeeList.ItemsSource = shown;
        EmployeeList.SelectedItem = _current == null ? null : shown.FirstOrDefault(x => x.Id == _current.Id);
        _suppress = false;

        EmptyText.Visibility = shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        CountText.Text = shown.Count == _all.Count
            ? $"{_all.Count} {(_all.Count == 1 ? "employee" : "employees")}"
            : $"{shown.Count} of {_all.Count} employees";
    }

    /// <summary>Selects the employee on screen in the list, without reacting to it.</summary>
    private void Reselect()
    {
        _suppress = true;
        EmployeeList.SelectedItem = _current == null ? null
            : (EmployeeList.ItemsSource as List<Employee>)?.FirstOrDefault(x => x.Id == _current.Id);
        _suppress = false;
    }

    private void Filter_Changed(object sender, RoutedEventArgs e)
    {
        // The filter is set in the constructor, before any company is open.
        if (_db != null) RefreshList();
    }

    private void EmployeeList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppress || EmployeeList.SelectedItem is not Employee picked || picked.Id == _current?.Id) return;
        if (!ConfirmLeave())
        {
            Reselect();
            return;
        }
        // A save in ConfirmLeave reloads the list, so the picked employee is taken from _all.
        ShowEmployee(_all.FirstOrDefault(x => x.Id == picked.Id) ?? picked);
        Reselect();
    }

    private void AddEmployee_Click(object sender, RoutedEventArgs e)
    {
        if (_db == null || !ConfirmLeave()) return;
        ShowEmployee(new Employee());
        Reselect();
        Tabs.SelectedIndex = 0;
        FirstNameBox.Focus();
    }

    // ----- The employee on screen -----

    /// <summary>
    /// Shows an employee, or hides the form for none. It does not switch tabs or touch the list;
    /// callers do.
    /// </summary>
    private void ShowEmployee(Employee? emp)
    {
        // Filling the boxes raises their change events; _loading keeps these from marking the page
        // unsaved, and _dirty is reset at the end.
        _loading = true;
        try
        {
            ClearFlags();
            _current = emp!;
            _pendingFormPath = null!;
            SavedText.Text = "";
            EmployeeForm.Visibility = emp == null ? Visibility.Collapsed : Visibility.Visible;

            if (emp != null)
            {
                // Id 0 skips the first lookup, so a new employee starts from the standard terms.
                _agreement = _db.GetAgreementOrStandard(emp.Id);
                EmployeeHeading.Text = emp.Id == 0 ? "New employee" : emp.FirstName + " " + emp.LastName;
                FirstNameBox.Text = emp.FirstName;
                MiddleNameBox.Text = emp.MiddleName;
                LastNameBox.Text = emp.LastName;
                PreferredNameBox.Text = emp.PreferredName;
                DateOfBirthBox.SelectedDate = emp.DateOfBirth;
                EmployeeNumberBox.Text = emp.EmployeeNumber;
                PhoneBox.Text = emp.Phone;
                EmailBox.Text = emp.Email;
                Address1Box.Text = emp.Address1;
                Address2Box.Text = emp.Address2;
                CityBox.Text = emp.City;
                StateBox.Text = emp.State;
                ZipBox.Text = emp.Zip;
                Emergency1NameBox.Text = emp.Emergency1Name;
                Emergency1RelationshipBox.Text = emp.Emergency1Relationship;
                Emergency1PhoneBox.Text = emp.Emergency1Phone;
                Emergency2NameBox.Text = emp.Emergency2Name;
                Emergency2RelationshipBox.Text = emp.Emergency2Relationship;
                Emergency2PhoneBox.Text = emp.Emergency2Phone;
                PositionBox.Text = emp.Position;
                DepartmentBox.Text = emp.Department;
                HireDateBox.SelectedDate = emp.HireDate;
                // An unknown status is shown as the first status, and a save would store it that way.
                StatusBox.SelectedItem = Choices.Statuses.Contains(emp.Status) ? emp.Status : Choices.Statuses[0];
                EmploymentTypeBox.SelectedItem = emp.EmploymentType;
                ClassificationBox.Text = emp.Classification;
                JobCategoryBox.Text = emp.JobCategory;
                HoursBox.Text = emp.HoursPerWeek?.ToString() ?? "";

                TermPayBox.Text = _agreement.Pay;
                TermHoursBox.Text = _agreement.Hours;
                TermClassificationBox.Text = _agreement.Classification;
                TermProbationBox.Text = _agreement.Probation;
                TermNoticeBox.Text = _agreement.Notice;
                TermNonCompeteBox.Text = _agreement.NonCompete;
                TermBonusBox.Text = _agreement.Bonus;
                TermOtherBox.Text = _agreement.Other;
            }

            ShowCustomValues(emp);
            LoadPayRates();
            LoadChecklist();
            LoadHoursHistory();
            LoadDocuments();
            LoadRecords();
            LoadBenefits();
            LoadLeave();
            LoadAttendance();
            UpdateAgreementStatus();
        }
        finally { _loading = false; }
        _dirty = false;
    }

    /// <returns>false if the save was refused</returns>
    private bool SaveCurrent()
    {
        if (_current == null) return true;
        // Either name is enough; only both being blank is refused.
        if (FirstNameBox.Text.Trim().Length == 0 && LastNameBox.Text.Trim().Length == 0)
        {
            Tabs.SelectedIndex = 0;
            Tell("Please enter the employee's first or last name.");
            FirstNameBox.Focus();
            return false;
        }
        if (!ReadHours(out decimal? hours))
        {
            Tabs.SelectedIndex = 0;
            Tell("Please enter the hours a week as a number above 0 and up to 168, or leave it empty.");
            HoursBox.Focus();
            return false;
        }
        // ReadCustomValues shows its own message.
        if (!ReadCustomValues(out var customValues)) return false;

        var emp = _current;
        bool wasNew = emp.Id == 0;
        string oldType = emp.EmploymentType;
        decimal? oldHours = emp.HoursPerWeek;

        emp.FirstName = FirstNameBox.Text.Trim();
        emp.MiddleName = MiddleNameBox.Text.Trim();
        emp.LastName = LastNameBox.Text.Trim();
        emp.PreferredName = PreferredNameBox.Text.Trim();
        emp.DateOfBirth = DateOfBirthBox.SelectedDate;
        emp.EmployeeNumber = EmployeeNumberBox.Text.Trim();
        emp.Phone = PhoneBox.Text.Trim();
        emp.Email = EmailBox.Text.Trim();
        emp.Address1 = Address1Box.Text.Trim();
        emp.Address2 = Address2Box.Text.Trim();
        emp.City = CityBox.Text.Trim();
        emp.State = StateBox.Text.Trim();
        emp.Zip = ZipBox.Text.Trim();
        emp.Emergency1Name = Emergency1NameBox.Text.Trim();
        emp.Emergency1Relationship = Emergency1RelationshipBox.Text.Trim();
        emp.Emergency1Phone = Emergency1PhoneBox.Text.Trim();
        emp.Emergency2Name = Emergency2NameBox.Text.Trim();
        emp.Emergency2Relationship = Emergency2RelationshipBox.Text.Trim();
        emp.Emergency2Phone = Emergency2PhoneBox.Text.Trim();
        emp.Position = PositionBox.Text.Trim();
        emp.Department = (DepartmentBox.Text ?? "").Trim();
        emp.HireDate = HireDateBox.SelectedDate;
        emp.Status = StatusBox.SelectedItem as string ?? Choices.Statuses[0];
        emp.EmploymentType = EmploymentTypeBox.SelectedItem as string ?? "";
        emp.Classification = (ClassificationBox.Text ?? "").Trim();
        emp.JobCategory = (JobCategoryBox.Text ?? "").Trim();
        emp.HoursPerWeek = hours;

        _agreement.Pay = TermPayBox.Text.Trim();
        _agreement.Hours = TermHoursBox.Text.Trim();
        _agreement.Classification = TermClassificationBox.Text.Trim();
        _agreement.Probation = TermProbationBox.Text.Trim();
        _agreement.Notice = TermNoticeBox.Text.Trim();
        _agreement.NonCompete = TermNonCompeteBox.Text.Trim();
        _agreement.Bonus = TermBonusBox.Text.Trim();
        _agreement.Other = TermOtherBox.Text.Trim();

        _db.SaveEmployee(emp);
        _db.SaveCustomValues(emp.Id, customValues);
        _db.SaveAgreement(emp.Id, _agreement);
        _db.RecordHoursChange(emp, oldType, oldHours, wasNew, DateTime.Today);

        // A form brought in for this employee is filed now that the employee has an Id, as
        // FileForm files one.
        if (_pendingFormPath != null)
        {
            var document = new EmployeeDocument
            {
                EmployeeId = emp.Id,
                Section = _pendingSection,
                Category = _pendingCategory,
                Title = _pendingTitle,
                OriginalName = Path.GetFileName(_pendingFormPath)
            };
            document.StoredPath = DocumentStore.Import(_db, emp.Id, document.Section, _pendingFormPath, move: false);
            Vault.SaveNewDocument(_db, document);
            RemoveIfIncoming(_pendingFormPath);
        }

        if (!wasNew && oldHours != emp.HoursPerWeek)
            OfferBenefitChanges(emp);

        // ShowEmployee clears _dirty and blanks SavedText, which is why "Saved" is set afterwards.
        RefreshList();
        ShowEmployee(_all.FirstOrDefault(x => x.Id == emp.Id) ?? emp);
        Reselect();
        SavedText.Text = "Saved";
        return true;
    }

    private void Save_Click(object sender, RoutedEventArgs e) => SaveCurrent();

    private void DeleteEmployee_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;
        // An employee never saved has nothing stored, so it is dropped without asking.
        if (_current.Id != 0)
        {
            if (MessageBox.Show(this,
                    $"Delete {_current.FirstName} {_current.LastName} and everything kept for them: pay, leave, benefits, " +
                    "records, the employment agreement and stored documents?\n\nThis cannot be undone.",
                    "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            long id = _current.Id;
            try
            {
                // The files go first, so a file open elsewhere leaves the employee as they were.
                DocumentStore.DeleteEmployeeFolder(_db, id);
            }
            catch (IOException)
            {
                Tell("One of this employee's files is open in another program. Close it and try again.");
                return;
            }
            // These tables hold the employee's id without a link to it, so nothing cascades to them.
            _db.DeleteBenefitsOf(id);
            _db.DeleteLeaveOf(id);
            _db.DeleteRecordsOf(id);
            _db.DeleteAgreement(id);
            _db.DeleteEmployee(id);
        }
        _dirty = false;
        ShowEmployee(null);
        RefreshList();
        LoadReminders();
    }

    /// <summary>General or Confidential, from the Tag of the button or grid that was used.</summary>
    private static string SectionOf(object sender) =>
        (string)((FrameworkElement)sender).Tag == EmployeeDocument.Confidential ? EmployeeDocument.Confidential : EmployeeDocument.General;

    /// <summary>
    /// Shows a new-hire form from the Inbox as a new employee, not saved yet. Save files the
    /// form with the employee.
    /// </summary>
    private void ImportNewHireFormFile(string path)
    {
        NewHireForm.ReadResult? result;
        try
        {
            result = NewHireForm.Read(path);
        }
        catch (Exception ex)
        {
            Tell("That file could not be read:\n\n" + ex.Message);
            return;
        }
        if (result is null)
        {
            Tell("That file is not a Staff Folio new-hire form.");
            return;
        }
        if ((result.Employee.FirstName + result.Employee.LastName).Trim().Length == 0)
        {
            Tell("No name filled in. It is the blank form, or it was not saved after being filled in.");
            return;
        }

        ShowEmployee(result.Employee);
        Reselect();
        MarkFlags(result.Flags);
        _pendingFormPath = path;
        _pendingSection = EmployeeDocument.General;
        _pendingCategory = Choices.NewHireFormType;
        _pendingTitle = Choices.NewHireFormType;
        _dirty = true;
        EmployeeHeading.Text = result.Employee.FirstName + " " + result.Employee.LastName + "  (from a new-hire form, not saved yet)";
        Tabs.SelectedIndex = 0;

        Tell("The new-hire form has been read. " + IncomingForms.FlagLine(result.Flags.Count) +
            (result.Warnings.Count > 0 ? "\n\n" + string.Join("\n", result.Warnings) : "") +
            "\n\nCheck the details, then click Save. When you save, the form is filed in this employee's Documents.");
    }

    // ----- Pay rate history -----

    private void LoadPayRates()
    {
        // Pay rates are kept by the employee's id, so they wait until the employee is saved.
        PayButtons.IsEnabled = HasSavedEmployee;
        PaySaveFirstText.Visibility = HasSavedEmployee ? Visibility.Collapsed : Visibility.Visible;
        PayGrid.ItemsSource = HasSavedEmployee ? _db.GetPayRates(_current.Id) : new List<PayRate>();
    }

    private PayRate? SelectedPayRate()
    {
        if (PayGrid.SelectedItem is PayRate p) return p;
        Tell("Click a pay rate in the list first.");
        return null;
    }

    private void AddPayRate_Click(object sender, RoutedEventArgs e)
    {
        if (!HasSavedEmployee) return;
        var w = new PayRateWindow(new PayRate { EmployeeId = _current.Id }) { Owner = this };
        if (w.ShowDialog() != true) return;
        _db.SavePayRate(w.PayRate);
        LoadPayRates();
    }

    private void EditPayRate_Click(object sender, RoutedEventArgs e)
    {
        if (!HasSavedEmployee || SelectedPayRate() is not { } rate) return;
        var w = new PayRateWindow(rate) { Owner = this };
        if (w.ShowDialog() == true) _db.SavePayRate(w.PayRate);
        LoadPayRates();
    }

    private void PayGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (PayGrid.SelectedItem is PayRate) EditPayRate_Click(sender, e);
    }

    private void DeletePayRate_Click(object sender, RoutedEventArgs e)
    {
        if (!HasSavedEmployee || SelectedPayRate() is not { } rate) return;
        if (MessageBox.Show(this, $"Delete this pay rate?\n\n{rate.EffectiveDateText}   {rate.AmountText}   {rate.PayType}",
                "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        _db.DeletePayRate(rate.Id);
        LoadPayRates();
    }

    // ----- Onboarding checklist -----

    private void LoadChecklist()
    {
        // The first read for a saved employee gives them the standard checklist.
        var items = HasSavedEmployee ? _db.GetChecklist(_current.Id) : new List<ChecklistItem>();
        ChecklistGrid.ItemsSource = items;
        ChecklistProgressText.Text = HasSavedEmployee
            ? $"{items.Count(i => i.DateCompleted.HasValue)} of {items.Count} done"
            : "Save this employee before using the checklist.";
    }

    private ChecklistItem? SelectedChecklistItem()
    {
        if (ChecklistGrid.SelectedItem is ChecklistItem item) return item;
        Tell("Click an item in the list first.");
        return null;
    }

    private void AddChecklistItem_Click(object sender, RoutedEventArgs e)
    {
        if (!HasSavedEmployee) return;
        var w = new ChecklistItemWindow(new ChecklistItem { EmployeeId = _current.Id }) { Owner = this };
        if (w.ShowDialog() != true) return;
        _db.SaveChecklistItem(w.Item);
        LoadChecklist();
    }

    private void EditChecklistItem_Click(object sender, RoutedEventArgs e)
    {
        if (!HasSavedEmployee || SelectedChecklistItem() is not { } item) return;
        var w = new ChecklistItemWindow(item) { Owner = this };
        if (w.ShowDialog() == true) _db.SaveChecklistItem(w.Item);
        LoadChecklist();
    }

    private void ChecklistGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ChecklistGrid.SelectedItem is ChecklistItem) EditChecklistItem_Click(sender, e);
    }

    private void DeleteChecklistItem_Click(object sender, RoutedEventArgs e)
    {
        if (!HasSavedEmployee || SelectedChecklistItem() is not { } item) return;
        if (item.IsStandard)
        {
            Tell("\"" + item.Name + "\" is on the standard checklist, so it cannot be deleted here. Only items added for this employee can be.");
            return;
        }
        if (MessageBox.Show(this, "Delete \"" + item.Name + "\" from this employee's checklist?",
                "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        _db.DeleteChecklistItem(item.Id);
        LoadChecklist();
    }
}
