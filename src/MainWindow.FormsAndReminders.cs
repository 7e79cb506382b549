/*
 * Turns completed PDF forms and scanned documents into employee data and supports the other tools
 * on the More menu and the reminders list. Blank forms go out either as a saved file or as an
 * email draft in an outbox folder next to the database. Returned forms come in through a file
 * dialog or the incoming forms folder, are matched to an employee, and go to a time-off,
 * details-update or review-acknowledgment handler. Each handler either saves at once and files the
 * PDF through FileForm, or fills the boxes through ApplyValues and leaves the form in the _pending
 * fields. Those fields file it when the employee is saved. The reminders grid opens the employee
 * tab or tool that each reminder points to.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace StaffFolio
{
    public partial class MainWindow
    {
        /// <summary>
        /// Converts each custom field's control into its stored text, in _customFields order, and
        /// expects _customControls to hold a control under every field's Id. It returns false at
        /// the first value that cannot be read, so on false the dictionary holds only the fields
        /// before that one and should not be saved.
        /// </summary>
        private bool ReadCustomValues(out Dictionary<long, string> values)
        {
            values = new Dictionary<long, string>();

            foreach (var field in _customFields)
            {
                Control control = _customControls[field.Id];
                string stored;

                switch (control)
                {
                    case DatePicker date:
                        // A picked date is formatted with SettingDate before conversion. With no
                        // picked date the typed text is tried instead, so text the picker could
                        // not parse still ends up as an error rather than being dropped.
                        stored = date.SelectedDate is { } picked ? CustomFields.ToStored(field, picked.ToString(SettingDate)) : DateTyped(date, field);
                        break;
                    case ComboBox box:
                        // A combo box with no selection, or with a non-string item, stores an
                        // empty value rather than failing.
                        stored = box.SelectedItem as string ?? "";
                        break;
                    case TextBox text:
                        stored = CustomFields.ToStored(field, text.Text);
                        break;
                    default:
                        stored = "";
                        break;
                }

                // Null is the only result that blocks the save; an empty string means the field
                // was left blank, which is allowed.
                if (stored == null)
                {
                    // The Custom tab is selected before the message and the Focus call, so the
                    // control that needs fixing is the one on screen.
                    Tabs.SelectedItem = CustomTab;
                    MessageBox.Show(this, field.Type == "Number"
                        ? $"Please enter \"{field.Name}\" as a number, or leave it empty."
                        : $"Please enter \"{field.Name}\" as a date, for example 3/15/2026, or leave it empty.",
                        "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Information);
                    control.Focus();
                    return false;
                }

                values[field.Id] = stored;
            }

            return true;
        }

        /// <summary>
        /// Blank or whitespace typed text counts as an empty field and gives "". Any other text
        /// goes through the same conversion as a text box, which can give null.
        /// </summary>
        private static string DateTyped(DatePicker date, CustomField field) =>
            string.IsNullOrWhiteSpace(date.Text) ? "" : CustomFields.ToStored(field, date.Text);

        /// <summary>
        /// The menu item's Tag carries the form kind, which picks the form, its file name and the
        /// text passed to OtherForms.
        /// </summary>
        private void CreateOtherForm_Click(object sender, RoutedEventArgs e)
        {
            if (_db is null) return;
            string kind = (string)((MenuItem)sender).Tag;
            // The company is reloaded here so the file name, the form and the HR email in the
            // closing message use the current settings.
            _company = _db.GetCompany();

            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save the blank form",
                Filter = "PDF form|*.pdf",
                FileName = SafeFileName(_company.Name) + " " + OtherForms.FileName(kind) + ".pdf"
            };
            if (dialog.ShowDialog(this) != true) return;

            // The chosen path is checked before anything is written, and a OneDrive location stops
            // the command with an explanation.
            if (DocumentStore.IsOneDrivePath(dialog.FileName))
            {
                Tell("That is a OneDrive folder. Staff Folio does not save to OneDrive.\n\nPlease choose a folder on this computer.");
                return;
            }

            OtherForms.Create(kind, dialog.FileName, _company, LeaveUnit);
            // The return instructions name the company HR email only when one is set; with an
            // empty HrEmail the employee is told to return the form to HR.
            Tell("The blank form has been saved:\n\n" + dialog.FileName +
                "\n\nGive it to the employee. They fill it in, save it, " +
                (_company.HrEmail.Length > 0 ? "and email it to " + _company.HrEmail + "." : "and return it to HR.") +
                "\n\nTo email a form to one employee instead, click More, then Email a Form to an Employee." +
                "\n\nWhen it comes back, save it on this computer and click More, then Import a Completed Form.");
        }

        /// <summary>
        /// Prepares one form, already filled with an employee's name, as an attachment in a mail
        /// draft. The user sends it; nothing here sends mail.
        /// </summary>
        private void EmailOtherForm_Click(object sender, RoutedEventArgs e)
        {
            if (_db is null) return;
            if (_all.Count == 0) { Tell("There are no employees yet. Add an employee first."); return; }
            _company = _db.GetCompany();

            // The current employee is passed as the preselected choice only when saved. The lambda
            // lets the window load the remembered message for whichever kind the user picks.
            var window = new SendOtherFormWindow(_company, _all, HasSavedEmployee ? _current : null,
                kind => _db.GetSetting(OtherForms.MessageSetting(kind), "")) { Owner = this };

            // Both a confirmed dialog and a chosen employee are required; otherwise nothing is
            // written.
            if (window.ShowDialog() != true || window.Employee is null) return;

            string kind = window.Kind;
            // The message is saved under a per-kind setting before the file work, so the wording
            // is remembered even if the form cannot be prepared.
            _db.SetSetting(OtherForms.MessageSetting(kind), window.MessageToKeep);

            string folder;
            string path;
            try
            {
                // The outbox folder sits beside the database file and is deleted and rebuilt each
                // time, so the folder handed to the mail step holds only this one form.
                folder = Path.Combine(Path.GetDirectoryName(_db.FilePath)!, "outbox", "form for an employee");
                if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
                Directory.CreateDirectory(folder);
                // The name is trimmed after joining, so an empty last name leaves no trailing
                // space before ".pdf".
                path = Path.Combine(folder,
                    SafeFileName($"{OtherForms.FileName(kind)} {window.Employee.FirstName} {window.Employee.LastName}".Trim()) + ".pdf");
                // NameValues pre-fills the employee's name on the form, which is what lets the
                // returned copy be matched by FindEmployee later.
                OtherForms.Create(kind, path, _company, LeaveUnit, OtherForms.NameValues(window.Employee));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Tell("The form for the email could not be prepared:\n\n" + ex.Message);
                return;
            }

            // The greeting uses the preferred name unless it is blank after trimming; a preferred
            // name of "  " falls back to the first name.
            string first = window.Employee.PreferredName.Trim().Length > 0 ? window.Employee.PreferredName : window.Employee.FirstName;

            bool opened;
            try
            {
                // Open returns true or false for the two ways a draft can be started, and each has
                // its own instructions below. An exception means no mail program could be used at
                // all.
                opened = EmailDraft.Open(
                    new[] { window.Email },
                    OtherForms.Subject(kind, _company),
                    OtherForms.Body(window.Message, _company, first),
                    new[] { path },
                    folder);
            }
            catch (Exception)
            {
                // The folder path is wrapped in quotes so a path with spaces reaches Explorer as
                // one argument, leaving the user with the file to attach by hand.
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
                Tell("Staff Folio could not open a mail program on this computer.\n\n" +
                    "The form is in the folder that has just opened. Email it to:\n   " + window.Email);
                return;
            }

            Tell((opened
                    ? "An email with the form attached is ready in Outlook.\n\nCheck it and press Send. Staff Folio itself sends nothing."
                    : "An email has been started in your mail program, and a folder holding the form has opened.\n\n" +
                      "Drag the form into the email, then press Send. Staff Folio itself sends nothing.") +
                "\n\nWhen the completed form is emailed back, save the attachment in the Incoming Forms folder" +
                " (Import Completed Form, then Open Folder). If it comes back on paper, scan or upload it on" +
                " the employee's Documents tab.");
        }

        /// <summary>
        /// ConfirmLeave is checked before the file dialog, because importing can switch to another
        /// employee.
        /// </summary>
        private void ImportOtherForm_Click(object sender, RoutedEventArgs e)
        {
            if (_db is null || !ConfirmLeave()) return;

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Choose the completed form",
                Filter = "PDF form|*.pdf"
            };
            if (dialog.ShowDialog(this) != true) return;

            if (DocumentStore.IsOneDrivePath(dialog.FileName))
            {
                Tell("That file is in a OneDrive folder. Staff Folio does not read from OneDrive.\n\nSave the form to a folder on this computer and try again.");
                return;
            }
            ImportOtherFormFile(dialog.FileName);
        }

        /// <summary>
        /// Shared by the Import Completed Form command and the incoming forms window. It recognises
        /// the form, picks the employee, makes that employee current and then passes the answers on
        /// by form kind.
        /// </summary>
        private void ImportOtherFormFile(string formPath)
        {
            OtherForms.Answers? answers;
            try
            {
                answers = OtherForms.Read(formPath);
                // A file that OtherForms does not recognise is tried as a new-hire form only to
                // point the user to the right command. It is never imported here.
                if (answers is null && NewHireForm.Read(formPath) is not null)
                {
                    Tell("That is a new-hire form. Bring it in with the Import Completed Form button on the top bar.");
                    return;
                }
            }
            catch (Exception ex)
            {
                // Any exception from either reader ends the import with its message; nothing has
                // been changed at this point.
                Tell("That file could not be read:\n\n" + ex.Message);
                return;
            }

            if (answers is null)
            {
                Tell("That file is not a Staff Folio time-off request, personal details update or review acknowledgment form.");
                return;
            }
            // A recognised form with no name usually means a blank copy or one that was never
            // saved after filling in.
            if (!answers.HasName)
            {
                Tell("This form has no name filled in. It looks like the blank form, or it was not saved after being filled in.");
                return;
            }

            // With no match, the open employee is offered only after an explicit Yes; the question
            // defaults to No, and with no saved employee open the import stops.
            Employee? employee = OtherForms.FindEmployee(answers, _all);
            if (employee is null)
            {
                if (!HasSavedEmployee)
                {
                    Tell($"No employee named {answers.First} {answers.Last} was found.\n\nOpen the employee this form is from, then import it again.");
                    return;
                }

                if (MessageBox.Show(this,
                    $"The form says it is from {answers.First} {answers.Last}, and no employee has exactly that name.\n\n" +
                    $"Use it for the employee who is open, {_current.FirstName} {_current.LastName}?",
                    "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                    return;

                employee = _current;
            }

            // The matched employee is made current before the handlers run, because they and
            // FileForm all work on _current. The copy in _all is preferred when one exists.
            if (_current?.Id != employee.Id)
            {
                ShowEmployee(_all.FirstOrDefault(x => x.Id == employee.Id) ?? employee);
                Reselect();
            }

            // Any kind other than the first two strings is treated as a review acknowledgment,
            // because Read returned answers for one of the three known forms.
            switch (answers.Kind)
            {
                case "Time-off request":
                    ImportTimeOff(answers, formPath);
                    break;
                case "Personal details update":
                    ImportDetailsUpdate(answers, formPath);
                    break;
                default:
                    ImportReviewAcknowledgment(answers, formPath);
                    break;
            }
        }

        /// <summary>
        /// Files a returned form in the current employee's General documents under "Other". The
        /// caller must already have saved the data the form brought in.
        /// </summary>
        private void FileForm(string path, string title)
        {
            var document = new EmployeeDocument
            {
                EmployeeId = _current.Id,
                Section = EmployeeDocument.General,
                Category = "Other",
                Title = title,
                OriginalName = Path.GetFileName(path)
            };
            // The file is copied (move: false) into the store before the record is saved, because
            // the record needs StoredPath. The source is removed only afterwards, and only if it
            // came from the incoming folder.
            document.StoredPath = DocumentStore.Import(_db!, document.EmployeeId, document.Section, path, move: false);
            Vault.SaveNewDocument(_db!, document);

            RemoveIfIncoming(path);
            LoadDocuments();
        }

        /// <summary>
        /// The form becomes a leave entry that the user reviews in the leave editor before anything
        /// is saved.
        /// </summary>
        private void ImportTimeOff(OtherForms.Answers answers, string path)
        {
            var (entry, issues) = OtherForms.ToLeaveEntry(answers, _current.Id);
            Tabs.SelectedItem = LeaveTab;

            // Problems found while reading, such as values that could not be used, are listed
            // before the editor opens so the user can correct them there.
            string note = issues.Count > 0
                ? "The form has been read. Please check these:\n\n" + string.Join("\n", issues)
                : "";
            if (issues.Count > 0) Tell(note);

            var window = new LeaveEntryWindow(entry, LeaveUnit) { Owner = this };
            if (window.ShowDialog() != true)
            {
                Tell("Nothing was saved. The form was not filed.");
                return;
            }

            // The entry from the window is saved, not the one read from the form, so the user's
            // edits win. The filed title uses that entry's start date.
            _db!.SaveLeaveEntry(window.Entry);
            FileForm(path, "Time-off request (" + window.Entry.StartDate.ToShortDateString() + ")");
            LoadLeave();

            Tell("The leave has been recorded and the form is filed in this employee's Documents.");
        }

        /// <summary>
        /// Unlike the other handlers, this one saves nothing itself. It fills the employee boxes
        /// and marks the record unsaved, and the form is filed only when the user clicks Save.
        /// </summary>
        private void ImportDetailsUpdate(OtherForms.Answers answers, string path)
        {
            Dictionary<string, string> values = OtherForms.ChangedDetails(answers);
            if (values.Count == 0)
            {
                Tell("This form has a name but no changed details filled in. Nothing was changed.");
                return;
            }

            // Values that could not be applied are collected and shown at the end instead of
            // stopping the import.
            List<string> notFilled = ApplyValues(values);

            // These pending fields tell the save step which file to file and where. For example, a
            // signed date of 3/15/2026 gives the title "Personal details update (3/15/2026)", and
            // an empty date gives the bare title.
            _pendingFormPath = path;
            _pendingSection = EmployeeDocument.General;
            _pendingCategory = "Other";
            _pendingTitle = "Personal details update" + (answers.Get("sf_signed_date").Length > 0 ? " (" + answers.Get("sf_signed_date") + ")" : "");
            // Setting _dirty and clearing SavedText show the record as changed, so leaving it goes
            // through the usual confirmation instead of losing the filled values.
            _dirty = true;
            SavedText.Text = "";
            Tabs.SelectedIndex = 0;

            string message = $"{values.Count} details from the form have been filled in. Check them on the Personal and Emergency Contacts tabs, " +
                "then click Save. When you save, the form is filed in this employee's Documents.";
            if (notFilled.Count > 0) message += "\n\nNot filled in:\n" + string.Join("\n", notFilled);
            Tell(message);
        }

        private void ImportReviewAcknowledgment(OtherForms.Answers answers, string path)
        {
            // The acknowledgment is added to a review FindReview picks from this employee's HR
            // records. If it finds none the user must add the review first.
            HrRecord? review = OtherForms.FindReview(answers, _db!.GetRecords(_current.Id));
            if (review is null)
            {
                Tell("This employee has no performance review on file.\n\nAdd the review on the HR Records tab first, then import the form again.");
                return;
            }

            string line = OtherForms.AcknowledgmentLine(answers);
            bool commentsEmpty = OtherForms.Comments(answers).Length == 0;
            string reviewDate = answers.Get("sf_review_date");

            // The note is raised only when the form gives a review date and it does not match the
            // chosen review's calendar day. The review is not changed to match it.
            bool dateDiffers = reviewDate.Length > 0 &&
                FormPdf.ParseDate(reviewDate) != review.Date?.Date;

            // The prompt names the review by date and title, shows the exact line to be added, and
            // warns about empty comments so the user can refuse the form and send it back.
            string prompt = "Add this to the review dated " + review.Date?.ToShortDateString() +
                (review.Title.Length > 0 ? " (" + review.Title + ")" : "") + "?\n\n" + line +
                (commentsEmpty ? "\n\nNote: the Comments box was left empty. The form asks for comments. Click No to send it back to the employee." : "") +
                (dateDiffers ? "\n\nNote: the form gives the review date as \"" + reviewDate + "\". The newest review on file is being used." : "");

            if (MessageBox.Show(this, prompt, "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                Tell("Nothing was saved. The form was not filed.");
                return;
            }

            // The line is appended after a blank line to any existing detail, which is trimmed
            // first. An empty or whitespace detail is replaced by the line alone.
            review.Detail = review.Detail.Trim().Length > 0 ? review.Detail.Trim() + "\n\n" + line : line;
            _db!.SaveRecord(review);
            FileForm(path, "Review acknowledgment (" + review.Date?.ToShortDateString() + ")");
            LoadRecords();
            Tabs.SelectedItem = RecordsTab;
            // Index 0 of RecordTabs is the reviews list, the same one OpenReminder uses for review
            // reminders.
            RecordTabs!.SelectedIndex = 0;

            Tell("The acknowledgment has been added to the review and the form is filed in this employee's Documents.");
        }

        /// <summary>
        /// The banners are refreshed even when no database is open, and the grid and summary are
        /// cleared in that case.
        /// </summary>
        private void LoadReminders()
        {
            UpdateChecklistBanner();
            UpdateFormsBanner();

            if (_db is null)
            {
                ReminderGrid.ItemsSource = null;
                ReminderSummary.Text = "";
                return;
            }

            var data = ReportData.Load(_db);
            DateTime? lastBackup = SettingAsDate(_db.GetSetting(LastBackupSetting, ""));
            // The backup reminder is raised only when at least one employee exists and
            // BackupService says one is due, based on the last backup date in settings.
            bool backupIsOld = data.Employees.Count > 0 && BackupService.ReminderDue(DateTime.Today, lastBackup);

            List<Reminder> reminders = Reminders.Build(data, Reminders.Load(_db), DateTime.Today, _db.GetEmployeeIdsWithDocuments(), backupIsOld, lastBackup);
            ReminderGrid.ItemsSource = reminders;

            // The count is formatted with thousands separators, so 1234 reminders read "1,234
            // items"; exactly one gets singular wording.
            ReminderSummary.Text = reminders.Count == 0
                ? "Nothing needs attention today."
                : reminders.Count == 1 ? "1 item. Double-click it to open the record." : $"{reminders.Count:N0} items. Double-click one to open the record.";
        }

        private void Home_Click(object sender, RoutedEventArgs e)
        {
            if (_db is null || !ConfirmLeave()) return;
            // Passing null to ShowEmployee clears the employee view, and Reselect brings the list
            // in line with it.
            ShowEmployee(null);
            Reselect();
        }

        private void PayrollExport_Click(object sender, RoutedEventArgs e)
        {
            if (_db is null || !ConfirmLeave()) return;
            new PayrollExportWindow(_db) { Owner = this }.ShowDialog();
        }

        private void InjuryLog_Click(object sender, RoutedEventArgs e)
        {
            if (_db is null || !ConfirmLeave()) return;

            // The injury log opens only if no confidential password is set or Confidential Records
            // were unlocked earlier in this session.
            if (ConfidentialPassword.IsSet(_db) && !_confidentialUnlocked)
            {
                Tell("The injury log is part of Confidential Records, which is locked.\n\nOpen any employee, click the Confidential Records tab and type the password. Then open the injury log again.");
                return;
            }

            new InjuryLogWindow(_db, _company, _all) { Owner = this }.ShowDialog();
        }

        private void OrgChart_Click(object sender, RoutedEventArgs e)
        {
            if (_db is null || !ConfirmLeave()) return;
            new OrgChartWindow(_db.GetCompany(), _db.GetEmployees(), _db.GetDepartments()) { Owner = this }.ShowDialog();
        }

        private void Applicants_Click(object sender, RoutedEventArgs e)
        {
            if (_db is null || !ConfirmLeave()) return;
            var window = new ApplicantsWindow(_db, _all) { Owner = this };
            window.ShowDialog();

            // The list is refreshed before the hired employee is looked up, since _all must
            // contain the new record for the lookup to find it.
            if (window.HiredEmployeeId is not { } hired) return;

            RefreshList();
            ShowEmployee(_all.FirstOrDefault(x => x.Id == hired));
            Reselect();
            Tabs.SelectedIndex = 0;
        }

        private void ReminderSetup_Click(object sender, RoutedEventArgs e)
        {
            if (_db is null) return;
            // Reminders are rebuilt only when the setup window returns true; a cancelled setup
            // leaves the list as it was.
            if (new ReminderSetupWindow(_db) { Owner = this }.ShowDialog() == true) LoadReminders();
        }

        private void ReminderGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            OpenReminder();
        }

        private void OpenReminder_Click(object sender, RoutedEventArgs e)
        {
            OpenReminder();
        }

        /// <summary>
        /// Reminders that point to a tool run that tool and then rebuild the list. All other
        /// reminders open their employee and jump to the tab that matches the reminder.
        /// </summary>
        private void OpenReminder()
        {
            if (ReminderGrid.SelectedItem is not Reminder reminder)
            {
                Tell("Click a line in the list first.");
                return;
            }

            switch (reminder.Target)
            {
                case Reminders.ToBackup:
                    Backup_Click(this, new RoutedEventArgs());
                    // The list is rebuilt after the tool closes, since the backup or contractor
                    // work may have cleared this reminder.
                    LoadReminders();
                    return;
                case Reminders.ToContractors:
                    Contractors_Click(this, new RoutedEventArgs());
                    LoadReminders();
                    return;
            }

            Employee? employee = _all.FirstOrDefault(x => x.Id == reminder.EmployeeId);
            // A reminder for an employee no longer in _all does nothing, with no message.
            if (employee is null) return;

            ShowEmployee(employee);
            Reselect();

            switch (reminder.Target)
            {
                case Reminders.ToOnboarding:
                    Tabs.SelectedItem = OnboardingTab;
                    break;
                case Reminders.ToDocuments:
                    Tabs.SelectedItem = DocumentsTab;
                    break;
                case Reminders.ToTraining:
                    Tabs.SelectedItem = RecordsTab;
                    // Index 1 of RecordTabs is the training list, and index 0 the reviews list.
                    RecordTabs!.SelectedIndex = 1;
                    break;
                case Reminders.ToReviews:
                    Tabs.SelectedItem = RecordsTab;
                    RecordTabs!.SelectedIndex = 0;
                    break;
                default:
                    // Every other reminder target opens the main tab at index 2.
                    Tabs.SelectedIndex = 2;
                    break;
            }
        }
        /// <summary>
        /// Opens the button's context menu below it on an ordinary click. The button must have a
        /// ContextMenu assigned, or the null-forgiving access fails.
        /// </summary>
        private void MenuButton_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            button.ContextMenu!.PlacementTarget = button;
            button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            button.ContextMenu.IsOpen = true;
        }

        private void ImportSpreadsheet_Click(object sender, RoutedEventArgs e)
        {
            if (_db is null || !ConfirmLeave()) return;

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Choose the spreadsheet of employees",
                Filter = "Excel or CSV file|*.xlsx;*.xlsm;*.xls;*.csv"
            };
            if (dialog.ShowDialog(this) != true) return;

            if (DocumentStore.IsOneDrivePath(dialog.FileName))
            {
                Tell("That file is in a OneDrive folder. Staff Folio does not read from OneDrive.\n\nCopy the file to a folder on this computer and try again.");
                return;
            }

            List<string[]> sheet;
            try
            {
                // NotSupportedException is caught first and its message shown as it stands, since
                // the reader uses it for files it refuses. Other errors get a general wrapper.
                sheet = SpreadsheetReader.Read(dialog.FileName);
            }
            catch (NotSupportedException ex)
            {
                Tell(ex.Message);
                return;
            }
            catch (Exception ex)
            {
                Tell("That file could not be read:\n\n" + ex.Message);
                return;
            }

            // One row is taken to be the headings, so at least two rows are needed for one
            // employee.
            if (sheet.Count < 2)
            {
                Tell("The spreadsheet needs a row of headings (such as First Name, Last Name, Hire Date) with at least one employee below it, on its first sheet.");
                return;
            }

            var window = new SpreadsheetImportWindow(_db, dialog.FileName, sheet, _all) { Owner = this };
            if (window.ShowDialog() != true) return;

            // After a confirmed import the view goes home and the list reloads so the new
            // employees appear.
            ShowEmployee(null);
            RefreshList();
        }

        /// <summary>
        /// Runs the document read asynchronously while the window is disabled and shows the wait
        /// cursor. The cursor and window are restored on both the failure path and the normal path
        /// before any message or dialog is shown.
        /// </summary>
        private async void ImportScan_Click(object sender, RoutedEventArgs e)
        {
            if (_db is null) return;

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Choose the scanned document (PDF)",
                Filter = "PDF file|*.pdf"
            };
            if (dialog.ShowDialog(this) != true) return;

            if (DocumentStore.IsOneDrivePath(dialog.FileName))
            {
                Tell("That file is in a OneDrive folder. Staff Folio does not read from OneDrive.\n\nCopy the file to a folder on this computer and try again.");
                return;
            }

            IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;
            DocumentReader.ReadResult result;
            try
            {
                result = await DocumentReader.ReadAsync(dialog.FileName);
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                IsEnabled = true;
                Tell("That document could not be read:\n\n" + ex.Message);
                return;
            }
            Mouse.OverrideCursor = null;
            IsEnabled = true;

            string? currentEmployee = HasSavedEmployee ? _current.FirstName + " " + _current.LastName : null;
            var window = new ScanImportWindow(dialog.FileName, result, DocumentReader.Suggest(result.Lines), currentEmployee)
            {
                Owner = this
            };

            if (window.ShowDialog() != true) return;

            // A scan for someone new starts a blank, unsaved employee, after ConfirmLeave.
            // ApplyValues runs after this so the blank record does not wipe the scanned values.
            if (!window.ForCurrentEmployee)
            {
                if (!ConfirmLeave()) return;
                ShowEmployee(new Employee());
                Reselect();
            }

            List<string> notFilled = ApplyValues(window.Values);

            // As with a details update, the scanned PDF is filed only when the user saves.
            // Confidential scans get the "Other confidential" category, and all others "Other".
            _pendingFormPath = dialog.FileName;
            _pendingSection = window.Section;
            _pendingCategory = window.Section == EmployeeDocument.Confidential ? "Other confidential" : "Other";
            _pendingTitle = "Scanned record";
            _dirty = true;
            SavedText.Text = "";

            // An Id of 0 marks the unsaved new employee, and the heading is built from the name
            // boxes just filled in.
            if (_current.Id == 0) EmployeeHeading.Text = FirstNameBox.Text + " " + LastNameBox.Text + "  (from a scanned document, not saved yet)";
            Tabs.SelectedIndex = 0;

            string message = $"{window.Values.Count} values have been filled in. Check them, then click Save.\n\n" +
                "When you save, the document is filed under " +
                (window.Section == EmployeeDocument.Confidential ? "Confidential Records." : "Documents.");

            if (notFilled.Count > 0)
            {
                message += "\n\nNot filled in:\n" + string.Join("\n", notFilled);
            }

            Tell(message);
        }

        /// <summary>Fills in the boxes from the given values. Returns the values that could not be used.</summary>
        private List<string> ApplyValues(Dictionary<string, string> values)
        {
            // Keys in plainBoxes are copied as they are; the others in the switch are parsed or
            // tidied first. A key matching neither is skipped without being reported.
            var notUsed = new List<string>();

            var plainBoxes = new Dictionary<string, TextBox>
            {
                ["FirstName"] = FirstNameBox,
                ["MiddleName"] = MiddleNameBox,
                ["LastName"] = LastNameBox,
                ["PreferredName"] = PreferredNameBox,
                ["EmployeeNumber"] = EmployeeNumberBox,
                ["Phone"] = PhoneBox,
                ["Email"] = EmailBox,
                ["Address1"] = Address1Box,
                ["Address2"] = Address2Box,
                ["City"] = CityBox,
                ["State"] = StateBox,
                ["Zip"] = ZipBox,
                ["Position"] = PositionBox,
                ["Emergency1Name"] = Emergency1NameBox,
                ["Emergency1Relationship"] = Emergency1RelationshipBox,
                ["Emergency1Phone"] = Emergency1PhoneBox,
                ["Emergency2Name"] = Emergency2NameBox,
                ["Emergency2Relationship"] = Emergency2RelationshipBox,
                ["Emergency2Phone"] = Emergency2PhoneBox,
                ["TermPay"] = TermPayBox,
                ["TermHours"] = TermHoursBox,
                ["TermProbation"] = TermProbationBox,
                ["TermNotice"] = TermNoticeBox,
                ["TermNonCompete"] = TermNonCompeteBox,
                ["TermBonus"] = TermBonusBox
            };

            foreach (var (key, value) in values)
            {
                if (plainBoxes.TryGetValue(key, out TextBox? box))
                {
                    box.Text = value;
                    continue;
                }

                switch (key)
                {
                    case "Department":
                        DepartmentBox.Text = value;
                        break;
                    case "DateOfBirth":
                    case "HireDate":
                        // A value that does not parse leaves the date picker unchanged and is
                        // reported with the field's display name from ImportFields.
                        DateTime? date = ImportFields.ParseDate(value);
                        if (date is null)
                        {
                            notUsed.Add(ImportFields.Get(key).Name + ": \"" + value + "\" was not understood as a date.");
                            break;
                        }
                        if (key == "DateOfBirth") DateOfBirthBox.SelectedDate = date; else HireDateBox.SelectedDate = date;
                        break;
                    case "Status":
                        // Status is assigned from the tidied value with no empty check, unlike
                        // employment type and classification below.
                        StatusBox.SelectedItem = ImportFields.TidyStatus(value);
                        break;
                    case "EmploymentType":
                        string type = ImportFields.TidyEmploymentType(value);
                        // An empty tidied result means the text matched none of the allowed
                        // choices, so the box keeps its value and the text is reported.
                        if (type.Length > 0) EmploymentTypeBox.SelectedItem = type;
                        else notUsed.Add("Employment type: \"" + value + "\" is not one of Staff Folio's choices.");
                        break;
                    case "Classification":
                        string classification = ImportFields.TidyClassification(value);
                        if (classification.Length > 0) ClassificationBox.SelectedItem = classification;
                        else notUsed.Add("Classification: \"" + value + "\" is not Exempt or Non-exempt.");
                        break;
                }
            }

            return notUsed;
        }


        // ---- Incoming forms ----

        private void UpdateFormsBanner()
        {
            // With no database the count is 0 and the banner is collapsed; its text is set only
            // when it will be shown.
            int count = _db is null ? 0 : IncomingForms.Count(IncomingForms.Folder(_db));
            FormsBanner.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
            if (count > 0) FormsBannerText.Text = IncomingForms.CountLine(count);
        }

        private void IncomingForms_Click(object sender, RoutedEventArgs e)
        {
            if (_db is null || !ConfirmLeave()) return;

            var window = new IncomingFormsWindow(IncomingForms.Folder(_db)) { Owner = this };
            // The banner is refreshed before the result is checked, so it shows the folder's state
            // after the window closes, even on cancel.
            bool opened = window.ShowDialog() == true && window.ChosenPath is not null;
            UpdateFormsBanner();
            if (!opened) return;

            string path = window.ChosenPath!;
            // The chosen file goes to the new-hire import or the other-forms import, depending on
            // what kind IncomingForms finds in it.
            if (IncomingForms.Look(path).Kind == IncomingForms.NewHire)
                ImportNewHireFormFile(path);
            else
                ImportOtherFormFile(path);

            UpdateFormsBanner();
        }

        /// <summary>Used after a form has been filed. Removes it if it came from the incoming forms folder.</summary>
        private void RemoveIfIncoming(string path)
        {
            // Only files inside the incoming folder are removed, so a form picked from elsewhere
            // is left in place.
            if (_db is null || !IncomingForms.IsInside(IncomingForms.Folder(_db), path)) return;
            // A file that cannot be removed is left behind without a message, because the form is
            // already filed. It stays in the folder and keeps counting in the banner.
            try { Database.Wipe(path); } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
            UpdateFormsBanner();
        }
    }
}
