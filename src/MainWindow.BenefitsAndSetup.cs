/*
 * Handles the agreement summary printout, the attendance year grid, the employee's benefits, the
 * setup checklist, the confidential lock and the custom fields for the main window. The tabs share
 * _current, _db and the _loading flag. Each loader saves the old _loading value, sets it while it
 * fills controls, and puts it back in a finally block, so change handlers can tell a load from a
 * user edit. Adds, edits and deletes write to the database first and then reload the page from it,
 * so the screen always shows what is stored. BuildCustomFields must run before ShowCustomValues,
 * because values are matched to controls by field Id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Input;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using PdfSharp.Pdf;
using PdfSharp.Pdf.AcroForms;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;
using PdfSharp.Drawing;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Writer;

namespace StaffFolio
{
    public partial class MainWindow
    {
        // ------------------- Attendance -------------------

        private void PrintAgreementSummary_Click(object sender, RoutedEventArgs e)
        {
            // A fresh employee has not been saved yet, so there is nothing to print.
            if (!HasSavedEmployee) return;
            // A summary of what is on file. It does not read from the boxes, so anything
            // still being typed is saved first.
            if (_dirty && !SaveCurrent()) return;

            // These are read after the save above, so they hold the stored terms. The save also
            // happens before the print dialog, so it stays done even if printing is cancelled.
            var emp = _current;
            var ag = _agreement;
            var dialog = new PrintDialog();
            if (dialog.ShowDialog() != true) return;

            // Page size comes from the printer's printable area. Setting ColumnWidth to the full
            // width keeps the FlowDocument from splitting the text into side-by-side columns.
            var page = new FlowDocument
            {
                FontFamily = new FontFamily("Segoe UI"),
                FontSize = 12,
                PagePadding = new Thickness(60),
                PageWidth = dialog.PrintableAreaWidth,
                PageHeight = dialog.PrintableAreaHeight,
                ColumnWidth = dialog.PrintableAreaWidth
            };
            // Both helpers append to page.Blocks, so the order of the calls below is the order on
            // paper.
            void Heading(string text, double size)
            {
                page.Blocks.Add(new Paragraph(new Run(text))
                {
                    FontSize = size,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 12, 0, 4)
                });
            }
            void Item(string label, string value)
            {
                var p = new Paragraph { Margin = new Thickness(0, 2, 0, 2) };
                p.Inlines.Add(new Run(label + ":  ") { FontWeight = FontWeights.SemiBold });
                // An empty value prints as "(not entered)". For example, a missing hire date
                // becomes "" below and shows that text.
                p.Inlines.Add(new Run(value.Length > 0 ? value : "(not entered)"));
                page.Blocks.Add(p);
            }

            Heading("Employment Agreement Terms Summary", 20);
            page.Blocks.Add(new Paragraph(new Run(_company.Name))
                { Margin = new Thickness(0, 0, 0, 8) });

            Heading("Employee", 14);
            Item("Name", emp.FirstName + " " + emp.LastName);
            Item("Position", emp.Position);
            Item("Department", emp.Department);
            Item("Start date", emp.HireDate?.ToLongDateString() ?? "");

            Heading("Terms (as entered)", 14);
            Item("Pay", ag.Pay);
            Item("Hours", ag.Hours);
            Item("Classification", ag.Classification);
            Item("Probation period", ag.Probation);
            Item("Notice period", ag.Notice);
            Item("Non-compete", ag.NonCompete);
            Item("Bonus", ag.Bonus);
            Item("Other terms", ag.Other);

            Heading("Approval", 14);
            // The created date is shown only when AgreementDocument() returns something. Otherwise
            // "" is passed and the line reads "(not entered)".
            Item("Employment agreement created",
                AgreementDocument() == null ? "" : (ag.CreatedDate?.ToShortDateString() ?? ""));
            // The approval text is never empty, so these two lines never fall back to "(not
            // entered)". When a date is set, the line reads "approved by <name> on <short date>".
            Item("Department manager", ag.ManagerDate == null
                ? "not yet approved"
                : "approved by " + ag.ManagerName + " on " + ag.ManagerDate.Value.ToShortDateString());
            Item("HR", ag.HrDate == null
                ? "not yet approved"
                : "approved by " + ag.HrName + " on " + ag.HrDate.Value.ToShortDateString());

            page.Blocks.Add(new Paragraph(new Run("Printed " + DateTime.Today.ToShortDateString() +
                " from Staff Folio"))
            {
                FontSize = 9,
                Foreground = Brushes.Gray,
                Margin = new Thickness(0, 24, 0, 0)
            });

            // FlowDocument implements IDocumentPaginatorSource, and its paginator breaks the
            // content into pages of the size set above. The second argument is the job name shown
            // in the print queue.
            dialog.PrintDocument(((IDocumentPaginatorSource)page).DocumentPaginator,
                "Employment agreement summary - " + emp.FirstName + " " + emp.LastName);
        }

        // One row per kind, one column per month. It is set up in code because the
        // month names are only known at run time.
        void BuildAttendanceColumns()
        {
            // Columns are added only once, so LoadAttendance can call this on every load.
            if (AttendanceYearGrid.Columns.Count > 0) return;
            AttendanceYearGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "", Binding = new Binding("Kind"), Width = 120,
                FontWeight = FontWeights.SemiBold
            });
            for (int m = 0; m < 12; m++)
            {
                // Each column binds MonthText[m] on the row, with m from 0 (January) to 11.
                // AbbreviatedMonthNames holds 13 entries, so the loop stops before the last one.
                AttendanceYearGrid.Columns.Add(new DataGridTextColumn
                {
                    Header = CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedMonthNames[m],
                    Binding = new Binding("MonthText[" + m + "]"),
                    Width = new DataGridLength(1, DataGridLengthUnitType.Star)
                });
            }
            AttendanceYearGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Year", Binding = new Binding("Total"), Width = 60,
                FontWeight = FontWeights.SemiBold
            });
        }

        void LoadAttendance()
        {
            // The previous value is restored rather than set to false, so a load nested inside
            // another load leaves the outer one's flag in place. While the flag is set,
            // AttendanceYear_Changed ignores the ItemsSource and SelectedItem changes below.
            bool was = _loading;
            _loading = true;
            try
            {
                BuildAttendanceColumns();
                if (!HasSavedEmployee)
                {
                    _attendance = new List<AttendanceEntry>();
                    AttendanceYearBox.ItemsSource = null;
                    AttendanceYearGrid.ItemsSource = null;
                    AttendanceGrid.ItemsSource = null;
                    return;
                }
                _attendance = _db!.GetAttendance(_current.Id);
                // The year on screen is read before the year list is replaced. It is kept if the
                // new list still contains it; otherwise the box moves to the current year.
                int year = AttendanceYearBox.SelectedItem is int y ? y : DateTime.Today.Year;
                var years = Attendance.Years(_attendance, DateTime.Today);
                AttendanceYearBox.ItemsSource = years;
                AttendanceYearBox.SelectedItem = years.Contains(year) ? year : DateTime.Today.Year;
                ShowAttendanceYear();
            }
            finally { _loading = was; }
        }

        private void AttendanceYear_Changed(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a bubbling routed event, so it is marked handled here to keep it
            // from reaching any enclosing selector's handler.
            e.Handled = true;
            if (_loading || !HasSavedEmployee) return;
            ShowAttendanceYear();
        }

        void ShowAttendanceYear()
        {
            // With no year selected, for example after the list was cleared, the grids are left as
            // they are.
            if (!(AttendanceYearBox.SelectedItem is int year)) return;
            AttendanceYearGrid.ItemsSource = Attendance.YearView(_attendance, year);
            // The summary grid gets the per-kind month rows from Attendance.YearView. The list
            // grid gets only the entries whose Date falls in that year.
            AttendanceGrid.ItemsSource = _attendance.Where(x => x.Date.Year == year).ToList();
        }

        private void AddAttendance_Click(object sender, RoutedEventArgs e)
        {
            if (!HasSavedEmployee) return;
            int year = AttendanceYearBox.SelectedItem is int y ? y : DateTime.Today.Year;
            // New entries are dated today, or January 1 when another year is on screen.
            var w = new AttendanceWindow(new AttendanceEntry
            {
                EmployeeId = _current.Id,
                Date = year == DateTime.Today.Year ? DateTime.Today : new DateTime(year, 1, 1)
            }) { Owner = this };
            if (w.ShowDialog() != true) return;
            // After saving, a full reload rebuilds the entries, the year choices and both grids
            // from the database.
            _db!.SaveAttendance(w.Entry);
            LoadAttendance();
        }

        AttendanceEntry? SelectedAttendance()
        {
            if (AttendanceGrid.SelectedItem is AttendanceEntry a) return a;
            Tell("Click an entry in the list first."); return null;
        }

        private void EditAttendance_Click(object sender, RoutedEventArgs e)
        {
            if (!HasSavedEmployee) return;
            var a = SelectedAttendance(); if (a == null) return;
            var w = new AttendanceWindow(a) { Owner = this };
            // The reload runs whether or not the dialog was accepted, so the list is rebuilt from
            // stored data either way.
            if (w.ShowDialog() == true) _db!.SaveAttendance(w.Entry);
            LoadAttendance();
        }

        private void AttendanceGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Double-clicking where no row is selected does nothing, rather than showing the
            // "Click an entry" message.
            if (AttendanceGrid.SelectedItem is AttendanceEntry) EditAttendance_Click(sender, e);
        }

        private void DeleteAttendance_Click(object sender, RoutedEventArgs e)
        {
            if (!HasSavedEmployee) return;
            var a = SelectedAttendance(); if (a == null) return;
            // No is the default button, so pressing Enter does not delete.
            if (MessageBox.Show(this, "Delete this entry?\n\n" + a.DateText + "   " + a.Kind + "   " + a.Note,
                    "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                    MessageBoxResult.No) != MessageBoxResult.Yes) return;
            _db!.DeleteAttendance(a.Id);
            LoadAttendance();
        }

        // ------------------- Benefits -------------------

        // The benefits the company offers.
        private void BenefitsSetup_Click(object sender, RoutedEventArgs e)
        {
            if (_db == null) return;
            new BenefitsSetupWindow(_db) { Owner = this }.ShowDialog();
            // Once the package may have changed, StartBenefits runs over every employee in _all,
            // and then the current page is reloaded.
            _db.StartBenefits(_all!);
            LoadBenefits();
        }

        // The benefits on the employee's page.
        void LoadBenefits()
        {
            if (!HasSavedEmployee)
            {
                BenefitsGrid.ItemsSource = new List<Benefit>();
                BenefitsSummaryText.Text = "";
                return;
            }
            // StartBenefits runs for the current employee each time the page loads, before the
            // list is read.
            _db!.StartBenefits(new[] { _current });
            var list = _db.GetBenefits(_current.Id);
            BenefitsGrid.ItemsSource = list;
            // Only rows whose Status is exactly "Enrolled" are counted, while Waived and other
            // rows still count in the total. For example, 2 enrolled among 5 rows gives "Enrolled
            // in 2 of 5 benefits".
            int enrolled = list.Count(b => b.Status == "Enrolled");
            BenefitsSummaryText.Text = list.Count == 0
                ? "No benefits yet. Enter your standard package in Company Settings, Benefits Package, or click Add Benefit."
                : "Enrolled in " + enrolled + " of " + list.Count + " benefits";
        }

        Benefit? SelectedBenefit()
        {
            if (BenefitsGrid.SelectedItem is Benefit b) return b;
            Tell("Click a benefit in the list first."); return null;
        }

        private void AddBenefit_Click(object sender, RoutedEventArgs e)
        {
            if (!HasSavedEmployee) return;
            var w = new BenefitWindow(new Benefit { OwnerId = _current.Id }) { Owner = this };
            if (w.ShowDialog() != true) return;
            _db!.SaveBenefit(w.Benefit);
            LoadBenefits();
        }

        private void EditBenefit_Click(object sender, RoutedEventArgs e)
        {
            if (!HasSavedEmployee) return;
            var b = SelectedBenefit(); if (b == null) return;
            var w = new BenefitWindow(b) { Owner = this };
            if (w.ShowDialog() == true) _db!.SaveBenefit(w.Benefit);
            LoadBenefits();
        }

        private void BenefitsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (BenefitsGrid.SelectedItem is Benefit) EditBenefit_Click(sender, e);
        }

        private void DeleteBenefit_Click(object sender, RoutedEventArgs e)
        {
            if (!HasSavedEmployee) return;
            var b = SelectedBenefit(); if (b == null) return;
            if (MessageBox.Show(this, "Delete \"" + b.Name + "\" from this employee's benefits?\n\n"
                    + "If the employee turned the benefit down, you can set its status to Waived instead.",
                    "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Warning,
                    MessageBoxResult.No) != MessageBoxResult.Yes) return;
            _db!.DeleteBenefit(b.Id);
            LoadBenefits();
        }

        // Any benefit from the standard package this employee does not already have.
        private void AddStandardBenefits_Click(object sender, RoutedEventArgs e)
        {
            if (!HasSavedEmployee) return;
            // The standard package is read as the benefits stored under owner id 0. When it is
            // empty, the user is told where to enter it and nothing is added.
            if (_db!.GetBenefits(0L).Count == 0)
            {
                Tell("Your standard benefits package is empty.\n\n"
                    + "Click Company Settings at the top, then Benefits Package, to enter it.");
                return;
            }
            // AddMissingStandardBenefits returns how many rows it added. Zero picks the "already
            // has every benefit" message.
            int added = _db.AddMissingStandardBenefits(_current);
            LoadBenefits();
            Tell(added == 0
                ? "This employee already has every benefit in the standard package."
                : added + " benefits from the standard package were added.");
        }

        // ------------------- Setup checklist -------------------

        // The lines the checklist shows, built from what was found and what was marked.
        List<SetupChecklist.Line> ChecklistLines()
        {
            // If the user store cannot be read because of an IO or access error, the count stays
            // at 1. Any other exception still propagates.
            int users = 1;
            try { users = Users.Load(UserStore.Default).Users.Count; }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
            // Build combines what was found in the database with the marks stored as settings, one
            // per job key. A job with no setting reads as "".
            return SetupChecklist.Build(
                SetupChecklist.Found(_db, users),
                key => _db!.GetSetting(SetupChecklist.SettingName(key), ""));
        }

        // The line under the row of buttons, so the manager can see at a glance how
        // far along setup is. It takes itself off once every job is finished.
        void UpdateChecklistBanner()
        {
            if (_db == null) { ChecklistBanner.Visibility = Visibility.Collapsed; return; }
            var lines = ChecklistLines();
            // The banner text is set even when the banner is hidden.
            ChecklistBanner.Visibility = SetupChecklist.AllFinished(lines)
                ? Visibility.Collapsed : Visibility.Visible;
            ChecklistBannerText.Text = "Setup checklist: " + SetupChecklist.Summary(lines);
        }

        // Shown while setup is not finished, unless it has been turned off.
        void OfferSetupChecklist()
        {
            if (_db == null) return;
            if (SetupChecklist.AllFinished(ChecklistLines())) return;
            // Setup being finished is checked first, then the do-not-show setting. Only the exact
            // value "Yes" suppresses the offer.
            if (_db.GetSetting(SetupChecklist.DoNotShowSetting, "") == "Yes") return;
            ShowSetupChecklist();
        }

        // From the Company menu, when it has been turned off and the manager wants it.
        private void SetupChecklist_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is shown unless ConfirmLeave returns true.
            if (_db == null || !ConfirmLeave()) return;
            ShowSetupChecklist();
        }

        // Shows the checklist until the manager is done with it. Each job opens the
        // same screen as its button at the top.
        void ShowSetupChecklist()
        {
            // The loop reopens the checklist after each job, so it shows freshly built lines. db
            // keeps the database this window was made with, and the lambda writes marks to that
            // same database.
            while (_db != null)
            {
                var db = _db;
                // ChecklistLines is passed as a method, so the window can rebuild its lines
                // itself. The lambda stores NotNeededMark when a job is marked not needed and ""
                // when that mark is cleared.
                var w = new SetupChecklistWindow(ChecklistLines,
                    (key, notNeeded) => db.SetSetting(SetupChecklist.SettingName(key),
                        notNeeded ? SetupChecklist.NotNeededMark : ""), db.GetSetting(SetupChecklist.DoNotShowSetting, "") == "Yes")
                { Owner = this };
                w.ShowDialog();
                // The do-not-show choice is written every time the window closes, as "Yes" or
                // "No".
                db.SetSetting(SetupChecklist.DoNotShowSetting, w.DoNotShow ? "Yes" : "No");
                // No chosen job means the manager closed the checklist, which ends the loop.
                if (w.OpenKey == null) break;
                OpenChecklistJob(w.OpenKey);
                // A restore opened from here replaces the database, and then it is the
                // checklist of that database that belongs on screen, not this one.
                if (!ReferenceEquals(_db, db)) break;
                if (SetupChecklist.AllFinished(ChecklistLines()))
                {
                    Tell("Setup is complete.\n\nThe checklist will not be shown again. "
                        + "Everything you entered is in Company Settings, where you can "
                        + "change it at any time.\n\nYou can now add your employees.");
                    break;
                }
            }
            // The banner is updated however the loop ended, including when _db became null.
            UpdateChecklistBanner();
        }

        void OpenChecklistJob(string key)
        {
            // The setup handlers are called directly with an empty RoutedEventArgs, just as their
            // buttons would call them.
            var none = new RoutedEventArgs();
            switch (key)
            {
                case SetupChecklist.Benefits: BenefitsSetup_Click(this, none); break;
                case SetupChecklist.LeaveAllowances: LeaveSetup_Click(this, none); break;
                case SetupChecklist.Departments: Departments_Click(this, none); break;
                case SetupChecklist.Template: AgreementSetup_Click(this, none); break;
                case SetupChecklist.Package: PackageSetup_Click(this, none); break;
                case SetupChecklist.OtherUsers: Users_Click(this, none); break;
                case SetupChecklist.Confidential: ConfidentialPasswordSetup_Click(this, none); break;
                case SetupChecklist.Restore: Restore_Click(this, none); break;
                // Opening the manual counts as doing that job. Its setting is written with
                // DoneMark as soon as Help returns.
                case SetupChecklist.Manual: Help_Click(this, none); _db?.SetSetting(SetupChecklist.SettingName(SetupChecklist.Manual), SetupChecklist.DoneMark); break;
            }
        }

        void Departments_Click(object? sender, RoutedEventArgs e)
        {
            if (_db == null) return;
            new AgreementSetupWindow(_db, _all!, true) { Owner = this }.ShowDialog();
        }

        // ------------------- Confidential -------------------

        bool ShowingConfidentialPassword => ConfidentialShowBox.IsChecked == true;

        void UpdateConfidentialLock()
        {
            // Three states come out of this: no password set shows the content and the no-password
            // note; set and locked shows only the lock panel; set and unlocked shows the content
            // and the Lock button.
            bool set = _db != null && ConfidentialPassword.IsSet(_db!);
            bool locked = set && !_confidentialUnlocked;
            ConfidentialContent.Visibility = locked ? Visibility.Collapsed : Visibility.Visible;
            ConfidentialLockPanel.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
            ConfidentialLockButton.Visibility = set && !locked ? Visibility.Visible : Visibility.Collapsed;
            ConfidentialNoPasswordText.Visibility = set ? Visibility.Collapsed : Visibility.Visible;
            // Every change of lock state clears anything typed and returns to the masked box.
            ClearConfidentialPassword();
            ConfidentialShowBox.IsChecked = false;
            // With the box unchecked, this copies the now-empty text box into the password box and
            // shows the masked one.
            ConfidentialShow_Click(this, new RoutedEventArgs()); // back to the hidden box
        }

        void ClearConfidentialPassword()
        {
            ConfidentialPasswordBox.Clear();
            ConfidentialPasswordText.Clear();
        }

        // One box is shown at a time, with the same text in it, so switching back and
        // forth does not lose what was typed.
        private void ConfidentialShow_Click(object sender, RoutedEventArgs e)
        {
            // The copy runs in the direction of the new state. Checking the box copies the masked
            // password into the plain text box; unchecking it copies back.
            if (ShowingConfidentialPassword)
                ConfidentialPasswordText.Text = ConfidentialPasswordBox.Password;
            else
                ConfidentialPasswordBox.Password = ConfidentialPasswordText.Text;
            ConfidentialPasswordText.Visibility =
                ShowingConfidentialPassword ? Visibility.Visible : Visibility.Collapsed;
            ConfidentialPasswordBox.Visibility =
                ShowingConfidentialPassword ? Visibility.Collapsed : Visibility.Visible;
        }

        private void ConfidentialPasswordText_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // TextChanged bubbles, so it is stopped here and does not reach handlers on parent
            // elements.
            e.Handled = true;
        }

        private void ConfidentialUnlock_Click(object sender, RoutedEventArgs e)
        {
            if (_db == null) return;
            // The password is read from whichever box is currently shown.
            string typed = ShowingConfidentialPassword
                ? ConfidentialPasswordText.Text : ConfidentialPasswordBox.Password;
            // ConfidentialSession.Unlock decides whether the password is right. On failure the
            // boxes are cleared and focus goes back to the visible one.
            if (!ConfidentialSession.Unlock(this, _db, typed))
            {
                Tell("That password is not right.");
                ClearConfidentialPassword();
                if (ShowingConfidentialPassword) ConfidentialPasswordText.Focus();
                else ConfidentialPasswordBox.Focus();
                return;
            }
            // The flag must be set before UpdateConfidentialLock, which reads it to pick the
            // state.
            _confidentialUnlocked = true;
            UpdateConfidentialLock();
            ReloadConfidential();
        }

        void LockConfidential()
        {
            _confidentialUnlocked = false;
            // The order matters: the flag is cleared first, then the session is locked, then the
            // screen updates, and only then are documents and records reloaded under the locked
            // state.
            ConfidentialSession.Lock(_db);
            UpdateConfidentialLock();
            ReloadConfidential();
        }

        // The screens behind the confidential tabs are loaded again whenever the lock changes.
        void ReloadConfidential()
        {
            bool was = _loading;
            _loading = true;
            // Both loads run with _loading set, so their change handlers treat the refill as a
            // load.
            try { LoadDocuments(); LoadRecords(); }
            finally { _loading = was; }
        }

        // Pressing Enter on the password box is the same as clicking Unlock.
        private void ConfidentialPasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter is intercepted; every other key reaches the box as usual.
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            ConfidentialUnlock_Click(sender, e);
        }

        private void ConfidentialLock_Click(object sender, RoutedEventArgs e) => LockConfidential();

        private void ConfidentialForgot_Click(object sender, RoutedEventArgs e)
        {
            if (_db == null) return;
            // Without a recovery code, the reset window is not opened at all.
            if (!ConfidentialPassword.HasRecoveryCode(_db))
            {
                Tell("No recovery code was made for this password, so it cannot be reset here.");
                return;
            }
            new ConfidentialPasswordWindow(_db, true) { Owner = this }.ShowDialog();
            // The records are locked again whatever the reset window returned.
            LockConfidential();
        }

        private void ConfidentialPasswordSetup_Click(object sender, RoutedEventArgs e)
        {
            if (_db == null) return;
            if (new ConfidentialPasswordWindow(_db, false) { Owner = this }.ShowDialog() != true) return;
            // A new password locks the records again.
            LockConfidential();
        }

        private void CustomFieldsSetup_Click(object sender, RoutedEventArgs e)
        {
            if (_db == null || !ConfirmLeave()) return;
            new CustomFieldsWindow(_db) { Owner = this }.ShowDialog();
            // The controls are rebuilt before values are shown, because ShowCustomValues finds
            // each control by field Id.
            BuildCustomFields();
            ShowCustomValues(_current);
        }

        // Pulled from the database again, and the controls are rebuilt to match.
        void BuildCustomFields()
        {
            bool was = _loading;
            _loading = true;
            try
            {
                // Without a database the list is empty, so the panel is cleared and the empty note
                // shown.
                _customFields = _db?.GetCustomFields() ?? new List<CustomField>();
                _customControls.Clear();
                CustomPanel.Children.Clear();
                CustomEmptyText.Visibility = _customFields.Count == 0
                    ? Visibility.Visible : Visibility.Collapsed;

                foreach (var field in _customFields)
                {
                    // The control is chosen by the Type string, and any unknown type gets a
                    // 260-wide text box. The "Pick from a list" combo gets its items later in
                    // ShowCustomValues, while "Yes or No" has fixed items with a blank first.
                    Control input = field.Type switch
                    {
                        "Date" => new DatePicker { Width = 180 },
                        "Yes or No" => new ComboBox
                            { Width = 120, ItemsSource = new[] { "", "Yes", "No" } },
                        "Pick from a list" => new ComboBox { Width = 260 },
                        "Number" => new TextBox { Width = 140 },
                        _ => new TextBox { Width = 260 }
                    };
                    input.HorizontalAlignment = HorizontalAlignment.Left;
                    var card = new StackPanel { Style = (Style)FindResource("Field"), MinWidth = 280 };
                    card.Children.Add(new TextBlock { Style = (Style)FindResource("FieldLabel"), Text = field.Name });
                    card.Children.Add(input);
                    CustomPanel.Children.Add(card);
                    // Each control is stored under its field Id, the key ShowCustomValues uses.
                    _customControls[field.Id] = input;
                }
            }
            finally { _loading = was; }
        }

        void ShowCustomValues(Employee? emp)
        {
            bool was = _loading;
            _loading = true;
            try
            {
                // Values are read only for a saved employee (Id not 0) when there is a database.
                // Otherwise every control gets "" and so is cleared.
                var values = emp != null && emp.Id != 0 && _db != null
                    ? _db.GetCustomValues(emp.Id) : new Dictionary<long, string>();
                foreach (var field in _customFields)
                {
                    // A field with no stored value is treated as "".
                    string stored = values.GetValueOrDefault(field.Id, "");
                    // Every field in _customFields needs a control here, which holds only after
                    // BuildCustomFields has run for the same list.
                    switch (_customControls[field.Id])
                    {
                        case DatePicker dp:
                            dp.SelectedDate = CustomFields.StoredDate(stored);
                            break;
                        case ComboBox cb:
                            if (field.Type == "Pick from a list")
                            {
                                // The blank first item lets the field be cleared. For example,
                                // choices A and B with a stored C give the items "", A, B, C.
                                var choices = new List<string> { "" }.Concat(field.ChoiceList).ToList();
                                // A choice that was deleted from the list is still shown,
                                // rather than quietly reverting to blank.
                                if (stored.Length > 0 && !choices.Contains(stored)) choices.Add(stored);
                                cb.ItemsSource = choices;
                            }
                            // For "Yes or No", a stored value other than "", "Yes" or "No" is not
                            // among the items, so nothing appears selected.
                            cb.SelectedItem = stored;
                            break;
                        case TextBox tb:
                            // CustomFields.ForScreen turns the stored text into what the box
                            // shows, for both Number and plain text fields.
                            tb.Text = CustomFields.ForScreen(field, stored);
                            break;
                    }
                }
            }
            finally { _loading = was; }
        }
    }
}
