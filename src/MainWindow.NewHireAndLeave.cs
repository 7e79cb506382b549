/*
 * Handles the actions behind the main screen for several areas: flagged form fields, emailing the
 * blank new-hire form and the new-hire package, the leave tab, licence and legal-document checks,
 * and part-time hours with their effect on benefits. Most handlers first return if no database is
 * open or no saved employee is on screen. They then show a dialog, write the result through _db
 * and reload the affected grid, so the display is rebuilt from stored data. Both email paths write
 * their files to a fresh outbox folder and ask EmailDraft.Open for a draft. If that throws, they
 * open the folder in Explorer and tell the user to send the files by hand. Shared fields carry
 * state between calls: _flagged restores the fields' looks, _loading mutes selection handlers
 * during reloads, and _license and _paymentAsked drive the licence prompts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace StaffFolio
{
    /// <summary>Staff Folio's screen. All the rules are in the other classes.</summary>
    public partial class MainWindow : Window
    {
        // ------------------------------------------------------ data to review
        /// <summary>Marks the box behind each flagged field. Lookup only, so it works for either form.</summary>
        private void MarkFlags(IReadOnlyList<NewHireForm.Flag> flags)
        {
            // ClearFlags runs first so a second call replaces the earlier marks instead of
            // stacking on them. Without it, the colour saved as "original" would be the flag brush
            // itself.
            ClearFlags();
            // Flags are grouped by box, so a field with several problems gets one _flagged record
            // and one tooltip. For example, two flags on "Phone" give "To review: " followed by
            // both problems, separated by two spaces.
            foreach (var group in flags.GroupBy(f => f.Box))
            {
                // The control is found by the flag's Box name plus "Box". A flag whose control
                // does not exist, or is not a Control, is skipped with no message.
                if (FindName(group.Key + "Box") is not Control box) continue;
                // Saves the box, its locally set background, and its current tooltip. The
                // background is stored as null when it comes from a style or a default rather than
                // a local value.
                _flagged.Add((box, box.ReadLocalValue(Control.BackgroundProperty) == DependencyProperty.UnsetValue
                    ? null : box.Background, box.ToolTip));
                box.Background = FlagBrush;
                box.ToolTip = "To review: " + string.Join("  ", group.Select(f => f.Problem));
            }
        }

        /// <summary>The boxes' own colours are put back, and so are their tooltips.</summary>
        private void ClearFlags()
        {
            foreach (var f in _flagged)
            {
                // A null colour means no local value had been set. ClearValue then lets the
                // style's background show again instead of pinning a fixed brush.
                if (f.Colour != null) f.Box.Background = f.Colour;
                else f.Box.ClearValue(Control.BackgroundProperty);
                f.Box.ToolTip = f.Tip;
            }
            // Emptying the list stops a later ClearFlags from restoring the same boxes again over
            // newer values.
            _flagged.Clear();
        }
        // ----------------------------------------- emailing the new-hire form

        /// <summary>
        /// Emails the blank form to a new hire, with a short note telling them to fill
        /// it in and return it. Staff Folio prepares the message and the form; the
        /// user presses Send. Nothing leaves this computer without that.
        /// </summary>
        private void EmailNewHireForm_Click(object sender, RoutedEventArgs e)
        {
            if (_db == null) return;
            // The company is read again so that an HR address entered since the last load is seen.
            _company = _db.GetCompany();
            if (_company.HrEmail.Length == 0)
            {
                var answer = MessageBox.Show(this,
                    "No HR email address has been entered yet, so the form cannot tell the new hire where to send it.\n\n" +
                    "Add it now in Company Details?",
                    "Staff Folio", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                // Cancel stops here. No carries on and prepares the form even though no HR address
                // is set.
                if (answer == MessageBoxResult.Cancel) return;
                if (answer == MessageBoxResult.Yes)
                {
                    CompanyDetails_Click(sender, e);
                    // This test reads _company again, so it passes only if _company holds an HR
                    // address once the details dialog has closed.
                    if (_company.HrEmail.Length == 0) return;
                }
            }

            // The dialog starts from the message kept in settings, or an empty one when none is
            // stored.
            var dialog = new SendFormWindow(_company, _db.GetSetting(IncomingForms.MessageSetting, "")) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            // The message is saved only after the dialog is accepted, so cancelling leaves the
            // stored text as it was.
            _db.SetSetting(IncomingForms.MessageSetting, dialog.MessageToKeep);

            string folder;
            string file;
            try
            {
                // The outbox is placed next to the database file, in its own subfolder for this
                // form.
                folder = Path.Combine(Path.GetDirectoryName(_db.FilePath)!, "outbox", "new-hire form");
                // Deleting and recreating the folder means the folder shown to the user holds only
                // the form made just now.
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
                Directory.CreateDirectory(folder);
                file = Path.Combine(folder, SafeFileName(_company.Name) + " New-Hire Form.pdf");
                NewHireForm.Create(file, _company, null);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Only IO and access errors are caught here. Any other exception is not handled in
                // this method.
                Tell("The form for the email could not be prepared:\n\n" + ex.Message); return;
            }
            var body = IncomingForms.Body(dialog.Message, _company, dialog.FirstName);

            bool drafted;
            try
            {
                // The result picks the closing message: true means a draft with the form attached,
                // false means the user drags the form in from the opened folder.
                drafted = EmailDraft.Open(new[] { dialog.Email }, IncomingForms.Subject(_company), body,
                    new[] { file }, folder);
            }
            catch (Exception)
            {
                // Any exception from the mail step falls back to showing the folder in Explorer.
                // The path is quoted so that a folder name with spaces stays one argument.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + folder + "\"")
                    { UseShellExecute = true });
                Tell("Staff Folio could not open a mail program on this computer.\n\nThe blank form is in the folder " +
                    "that has just opened. Email it to:\n   " + dialog.Email);
                return;
            }
            // Both messages end with the same instructions for saving the returned form, because
            // the completed form comes back by email outside this program.
            Tell((drafted
                    ? "An email with the blank form attached is ready in Outlook.\n\nCheck it and press Send. " +
                      "Staff Folio itself sends nothing."
                    : "An email has been started in your mail program, and a folder holding the blank form has opened.\n\n" +
                      "Drag the form into the email, then press Send. Staff Folio itself sends nothing.") +
                "\n\nWhen the completed form comes back, save the attachment in the Incoming Forms folder " +
                "(Import Completed Form, then Open Folder). Staff Folio will list it on the home screen.");
        }
        // -------------------------------------------------------------- leave

        /// <summary>How this company measures leave, with the first unit as the fallback.</summary>
        private string LeaveUnit =>
            _db.GetSetting(Leave.UnitSetting, Leave.Units[0]);

        private void LeaveSetup_Click(object sender, RoutedEventArgs e)
        {
            if (_db == null) return;
            // LoadLeave runs once the window closes, whatever its result, so anything saved inside
            // the window appears at once.
            new LeaveSetupWindow(_db, null) { Owner = this }.ShowDialog();
            LoadLeave();
        }

        private void ChangeLeaveAllowances_Click(object sender, RoutedEventArgs e)
        {
            if (!HasSavedEmployee) return;
            // Passing _current instead of null ties the setup window to the employee on screen.
            new LeaveSetupWindow(_db, _current) { Owner = this }.ShowDialog();
            LoadLeave();
        }

        /// <summary>
        /// Reads the leave for the employee on screen. The balances are worked out afresh each
        /// time, so they are never stored.
        /// </summary>
        private void LoadLeave()
        {
            // The previous _loading value is restored rather than reset to false. If this load
            // runs inside another one, handlers stay muted until the outer load ends.
            bool wasLoading = _loading;
            _loading = true;
            try
            {
                if (!HasSavedEmployee)
                {
                    // With no saved employee, every leave display is emptied and the entry list is
                    // replaced, so no earlier employee's data stays visible.
                    _leaveEntries = new List<LeaveEntry>();
                    LeaveYearBox.ItemsSource = null;
                    LeaveBalanceGrid.ItemsSource = null;
                    LeaveEntryGrid.ItemsSource = null;
                    FmlaText.Text = LeaveAsOfText.Text = "";
                    return;
                }

                _leaveEntries = _db.GetLeaveEntries(_current.Id);
                int thisYear = DateTime.Today.Year;
                // The year already chosen is kept across reloads, for example after editing an
                // entry in an earlier year. The current year is used when nothing is selected.
                int keep = (LeaveYearBox.SelectedItem as int?) ?? thisYear;

                // The years offered are each year that has an entry, plus last year, this year and
                // next year, listed newest first. With entries only in this year, the list has
                // three items.
                var years = _leaveEntries.Select(x => x.StartDate.Year)
                    .Append(thisYear).Append(thisYear + 1).Append(thisYear - 1)
                    .Distinct().OrderByDescending(y => y).ToList();
                LeaveYearBox.ItemsSource = years;
                // Setting SelectedItem raises LeaveYear_Changed, which returns early because
                // _loading is true. ShowLeaveYear is then called once here, directly.
                LeaveYearBox.SelectedItem = years.Contains(keep) ? keep : thisYear;
                ShowLeaveYear();
            }
            finally { _loading = wasLoading; }
        }

        private void LeaveYear_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Marking the event handled stops this routed selection event from bubbling up to
            // parent selectors.
            e.Handled = true;
            if (_loading || !HasSavedEmployee) return;
            ShowLeaveYear();
        }

        private void ShowLeaveYear()
        {
            // With no year selected, the grids are left as they are.
            if (LeaveYearBox.SelectedItem is not int year) return;
            var today = DateTime.Today;
            string unit = LeaveUnit;
            decimal full = PartTime.FullTimeHours(_db);
            // share is this employee's part of full-time hours. PlansFor combines the plans stored
            // under id 0 with the employee's own and scales them by that share.
            decimal share = PartTime.LeaveProportion(_current, PartTime.ProRata(_db), full);
            var plans = PartTime.PlansFor(_db.GetLeavePlans(0), _db.GetLeavePlans(_current.Id), share);

            // The separation date is passed when one is recorded, and null otherwise.
            LeaveBalanceGrid.ItemsSource = Leave.Balances(plans, _leaveEntries, _current.HireDate,
                year, today, unit, _db.GetSeparation(_current.Id)?.SeparationDate);
            // Only entries that start in the chosen year are listed. An entry that crosses into a
            // new year appears under its start year.
            LeaveEntryGrid.ItemsSource = _leaveEntries.Where(x => x.StartDate.Year == year).ToList();
            LeaveAmountColumn.Header = "Amount (" + unit + ")";

            // The part-time sentence appears only when share is below 1. For example, 20 of 40
            // hours gives share 0.5.
            LeaveAsOfText.Text = $"Balances in {unit}, worked out as of {Leave.AsOf(year, today).ToShortDateString()}"
                + (share < 1 ? $".  Part-time: standard allowances are {PartTime.Percent(share)} "
                            + $"({Leave.Number(_current.HoursPerWeek ?? 0)} of {Leave.Number(full)} hours a week)." : "");

            // FMLA is worked out in weeks of the company's working week.
            decimal week = decimal.TryParse(_db.GetSetting(Leave.WorkWeekSetting, unit == "hours" ? "40" : "5"),
                   System.Globalization.NumberStyles.Number,
                   System.Globalization.CultureInfo.InvariantCulture, out decimal w) && w > 0 ? w : unit == "hours" ? 40 : 5;
            // An amount in weeks of that working week.
            string Weeks(decimal amount) => Leave.Number(amount / week);
            // The working week above falls back to 40 in hours and 5 otherwise, both when the
            // setting is missing and when it is not a positive number. With a stored "37.5" in
            // hours, Weeks(75) shows 2. Rolling is true only when the stored period equals the
            // second option, so a missing setting means the calendar year.
            bool rolling = _db.GetSetting(Leave.FmlaPeriodSetting, Leave.FmlaPeriods[0]) == Leave.FmlaPeriods[1];
            var f = Leave.FmlaFor(_leaveEntries, year, today, week, rolling);
            // The paid-alongside clause is added only when that amount is above zero.
            FmlaText.Text = $"{(rolling ? "The 12 months before today" : $"Calendar year {year}")}:  " +
                $"entitlement 12 weeks ({Leave.Number(f.Entitlement)} {unit}).  " +
                $"Used {Leave.Number(f.Used)} {unit} ({Weeks(f.Used)} weeks)" +
                (f.PaidAlongside > 0 ? $", of which {Leave.Number(f.PaidAlongside)} {unit} was paid leave used alongside it" : "") +
                $".  Remaining {Leave.Number(f.Remaining)} {unit} ({Weeks(f.Remaining)} weeks).";
        }

        /// <summary>
        /// The two buttons share one path and differ only in the entry kind they pass.
        /// </summary>
        private void AddLeaveTaken_Click(object sender, RoutedEventArgs e) => AddLeaveEntry(LeaveEntry.Taken);
        private void AddLeaveAdjustment_Click(object sender, RoutedEventArgs e) => AddLeaveEntry(LeaveEntry.Adjustment);

        private void AddLeaveEntry(string kind)
        {
            if (!HasSavedEmployee) return;
            // A new entry starts today when the current year is shown, and on 1 January of the
            // shown year otherwise, so it falls within the year on screen.
            int year = (LeaveYearBox.SelectedItem as int?) ?? DateTime.Today.Year;
            var dialog = new LeaveEntryWindow(new LeaveEntry
            {
                EmployeeId = _current.Id,
                Kind = kind,
                StartDate = year == DateTime.Today.Year ? DateTime.Today : new DateTime(year, 1, 1)
            }, LeaveUnit) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            // The entry is saved only when the dialog is accepted. The reload that follows brings
            // the new entry into the list.
            _db.SaveLeaveEntry(dialog.Entry);
            LoadLeave();
        }

        private LeaveEntry SelectedLeaveEntry()
        {
            // This returns null after telling the user. Callers match it with a pattern and stop.
            if (LeaveEntryGrid.SelectedItem is LeaveEntry e) return e;
            Tell("Click an entry in the list first.");
            return null;
        }

        private void EditLeaveEntry_Click(object sender, RoutedEventArgs e)
        {
            if (!HasSavedEmployee || SelectedLeaveEntry() is not { } entry) return;
            var dialog = new LeaveEntryWindow(entry, LeaveUnit) { Owner = this };
            // LoadLeave runs whether or not the dialog was accepted, so the grids are rebuilt from
            // stored data either way.
            if (dialog.ShowDialog() == true) _db.SaveLeaveEntry(dialog.Entry);
            LoadLeave();
        }

        private void LeaveEntryGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The edit opens only when a row is selected. A double-click on empty grid space does
            // not bring up the "Click an entry" prompt.
            if (LeaveEntryGrid.SelectedItem is LeaveEntry) EditLeaveEntry_Click(sender, e);
        }

        private void DeleteLeaveEntry_Click(object sender, RoutedEventArgs e)
        {
            if (!HasSavedEmployee || SelectedLeaveEntry() is not { } entry) return;
            // The default button is No, so pressing Enter does not delete. The prompt shows the
            // entry's dates, type and amount with the leave unit.
            if (MessageBox.Show(this, $"Delete this entry?\n\n{entry.DatesText}   {entry.LeaveType}   {entry.AmountText} {LeaveUnit}",
                    "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            _db.DeleteLeaveEntry(entry.Id);
            LoadLeave();
        }
        // ---------------------------------------------------------- the licence

        private static LicenseStatus LicenseToday() => License.Check(
            DateTime.Today, LicenseStore.Default, License.PcCode(),
            // The builder's public key. Public keys are not secret -
            // they can only check a licence, never make one - so the whole program ships safely.
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEI/Oy+BwmHcXrWfdT1xidxNqKg++/gioyWwbTFSW0GCX8LOyS+cpq832TnIQtRKPuhcbvJzQLZmo8aaZhWpgDCA==");

        /// <summary>Makes sure the person may keep working. False means Staff Folio should close.</summary>
        private bool CheckLicense()
        {
            // The status is worked out again unless it is already Licensed and a database is open.
            if (_license.State != LicenseState.Licensed || _db == null) _license = LicenseToday();
            ShowLicenseInTitle();

            // Payment-due never closes the program. The licence window is shown at most once while
            // _paymentAsked stays set.
            if (_license.State == LicenseState.PaymentDue)
            {
                if (_paymentAsked) return true;
                _paymentAsked = true;
                var after = new LicenseWindow(_license) { Owner = this };
                after.ShowDialog();
                // A successful licence window sets the status to Licensed in memory, and the title
                // is updated to match.
                if (after.Licensed) _license = new LicenseStatus(LicenseState.Licensed, 0);
                ShowLicenseInTitle();
                return true;
            }

            // Only TrialEnded can make this method return false, and only if the licence window
            // does not end licensed.
            if (_license.State != LicenseState.TrialEnded) return true;
            var window = new LicenseWindow(_license) { Owner = this };
            window.ShowDialog();
            if (!window.Licensed) return false;
            _license = new LicenseStatus(LicenseState.Licensed, 0);
            ShowLicenseInTitle();
            return true;
        }

        /// <summary>False means the documents are not yet accepted and Staff Folio should close.</summary>
        private bool CheckAcceptance()
        {
            var docs = LegalDocuments.Read(LegalDocuments.DefaultFolder);
            // When the documents are already accepted, no window is shown and the program keeps
            // running.
            if (LegalDocuments.IsAccepted(LicenseStore.Default, docs)) return true;
            // toAccept is true here, so the window's result decides whether Staff Folio keeps
            // running. From the menu the documents are only shown.
            var window = new AcceptanceWindow(docs, toAccept: true) { Owner = this };
            window.ShowDialog();
            return window.Accepted;
        }

        private void LegalDocuments_Click(object sender, RoutedEventArgs e)
        {
            // Passing false for toAccept means the result of this window is not read.
            new AcceptanceWindow(LegalDocuments.Read(LegalDocuments.DefaultFolder), false) { Owner = this }.ShowDialog();
        }

        private void License_Click(object sender, RoutedEventArgs e)
        {
            var window = new LicenseWindow(_license) { Owner = this };
            window.ShowDialog();
            // Only a successful licence window changes _license. The title is refreshed either
            // way.
            if (window.Licensed) _license = new LicenseStatus(LicenseState.Licensed, 0);
            ShowLicenseInTitle();
        }

        private void ShowLicenseInTitle()
        {
            // One day left reads "last day", and more reads, for example, "3 days left". The
            // payment-due state uses DaysLeftToPay in the same way. Any other state shows the
            // plain name.
            Title = _license.State switch
            {
                LicenseState.Trial => $"Staff Folio   (free trial: {(_license.DaysLeft == 1 ? "last day" : _license.DaysLeft + " days left")})",
                LicenseState.PaymentDue => $"Staff Folio   (payment due: {(_license.DaysLeftToPay == 1 ? "last day to pay" : _license.DaysLeftToPay + " days left to pay")})",
                _ => "Staff Folio"
            };
        }

        // ------------------------------------------------ new-hire package

        private void PackageSetup_Click(object sender, RoutedEventArgs e)
        {
            if (_db == null) return;
            // The setup window is given the database, _company and _all, and nothing is reloaded
            // afterwards.
            new PackageSetupWindow(_db, _company, _all) { Owner = this }.ShowDialog();
        }

        /// <summary>True when both the manager and HR have approved the agreement.</summary>
        private bool AgreementFullyApproved => _agreement.ManagerDate != null && _agreement.HrDate != null;

        /// <summary>
        /// Called once the agreement is fully approved: if the new-hire package is ready to
        /// send and has not been sent, ask whether to open the email now.
        /// </summary>
        private void OfferNewHirePackage()
        {
            // The offer appears only for a saved employee whose agreement is fully approved, whose
            // package is not yet recorded as sent, and when at least one package file is set up.
            if (!HasSavedEmployee || !AgreementFullyApproved) return;
            if (_db.GetPackageSent(_current.Id) != null) return;
            if (_db.GetPackageFiles().Count == 0) return;

            if (MessageBox.Show(this,
                    $"The employment agreement is now fully approved.\n\nOpen the new-hire package email to " +
                    $"{_current.FirstName} {_current.LastName} now?",
                    "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                EmailPackage_Click(this, new RoutedEventArgs());
        }

        /// <summary>Opens an email to the employee with the new-hire package attached.</summary>
        private void EmailPackage_Click(object sender, RoutedEventArgs e)
        {
            if (!HasSavedEmployee) return;
            // Unsaved edits are saved first. If saving fails, no email is prepared.
            if (_dirty && !SaveCurrent()) return;   // send the employee as he is on screen

            var employee = _current;
            var company = _db.GetCompany();
            string person = $"{employee.FirstName} {employee.LastName}";

            if (employee.Email.Trim().Length == 0)
            {
                Tell($"No email address is on file for {person}.\n\n" +
                     "Enter it on the Personal tab, click Save, and try again.");
                return;
            }

            // The list keeps only files chosen for this employee whose stored copy exists. A
            // missing file is dropped instead of failing the export.
            var files = NewHirePackage.FilesFor(_db.GetPackageFiles(), employee)
                .Where(f => Secure.Exists(NewHirePackage.FullPath(_db, f.FileName))).ToList();
            if (files.Count == 0)
            {
                Tell("The new-hire package has no files yet.\n\n" +
                     "Click Company Settings, then New-Hire Package, and add your handbook, benefits enrollment package and job descriptions.");
                return;
            }
            // Both warnings default to No. An unapproved agreement or a missing job description
            // stops the email unless the user presses Yes.
            if (!AgreementFullyApproved &&
                MessageBox.Show(this,
                    $"The employment agreement for {person} has not been approved by both the department manager and HR.\n\n" +
                    "The new-hire package is meant to go out after approval. Open the email anyway?",
                    "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            // This check passes when none of the chosen files has the JobDescription kind.
            if (files.All(f => f.Kind != NewHirePackage.JobDescription) &&
                MessageBox.Show(this,
                    $"No job description is stored for the position \"{employee.Position}\".\n\n" +
                    "Open the email without a job description?",
                    "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            // The files are placed in a folder of their own: that is what the email opens, so
            // the folder contains nothing that did not just go out.
            string folder;
            var attach = new List<string>();
            try
            {
                folder = AgreementService.OutboxFolder(_db, employee);
                foreach (var f in files)
                {
                    string file = Path.Combine(folder, f.FileName);
                    // Each stored file is exported into the outbox under its own name, and attach
                    // collects those paths for the draft.
                    Secure.Export(NewHirePackage.FullPath(_db, f.FileName), file);
                    attach.Add(file);
                }
            }
            catch (Exception ex) { Tell("The files for the email could not be prepared:\n\n" + ex.Message); return; }

            // The body starts from the stored package message, or an empty one when none is
            // stored.
            string body = NewHirePackage.Body(_db.GetSetting(NewHirePackage.MessageSetting, ""), company, employee, files);

            // noMailProgram suppresses the closing message, because the user was already told in
            // the fallback.
            bool drafted, noMailProgram = false;
            try
            {
                drafted = EmailDraft.Open(new[] { employee.Email.Trim() }, NewHirePackage.Subject(company),
                    body, attach, folder);
            }
            catch (Exception)
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + folder + "\"")
                    { UseShellExecute = true });
                Tell($"Staff Folio could not open a mail program on this computer.\n\nThe package files are in the folder " +
                     $"that has just opened. Email them to:\n   {employee.Email.Trim()}");
                // When no mail program could be opened, the package is still recorded as sent
                // below. It was handed to the user through the opened folder, and the user has been
                // told so.
                drafted = false;
                noMailProgram = true;
            }

            // Record that they have been offered out. "Sent by us" - we cannot see delivery.
            _db.SetPackageSent(employee.Id, DateTime.Today, string.Join(", ", files.Select(f => f.FileName)));
            // The agreement status is refreshed after the sending is recorded, so the screen shows
            // the new record.
            UpdateAgreementStatus();

            // With one file the text reads "1 file", and with three it reads "3 files".
            string count = files.Count == 1 ? "1 file" : $"{files.Count} files";
            if (!noMailProgram)
                Tell(drafted
                    ? $"An email to {person} is ready in Outlook with {count} attached.\n\nCheck it and press Send. " +
                      "Staff Folio itself sends nothing."
                    : $"An email to {person} has been started in your mail program, and a folder holding {count} has opened.\n\n" +
                      "Drag the files into the email, then press Send. Staff Folio itself sends nothing.");
        }
        // ---------------------------------------------- Part-time and hours

        /// <summary>Reads the hours per week. Blank means unknown; the number must be sensible.</summary>
        private bool ReadHours(out decimal? hours)
        {
            // hours is null when the box is blank and when reading fails. Blank returns true
            // because it means unknown. A number at or below zero, or above the weekly maximum,
            // returns false.
            hours = null;
            string text = HoursBox.Text.Trim();
            if (text.Length == 0) return true;
            // The current culture is used here, unlike the invariant working-week setting, so
            // "37,5" is read correctly under a comma-decimal culture.
            if (decimal.TryParse(text, System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.CurrentCulture, out decimal value) &&
                value > 0 && value <= PartTime.MostHoursInAWeek)
            { hours = value; return true; }
            return false;
        }

        private void Hours_Changed(object sender, TextChangedEventArgs e) => UpdateHoursShare();

        /// <summary>
        /// Shows what a part-time schedule does to the leave allowance, before Save is clicked,
        /// so the person is not surprised by it afterwards.
        /// </summary>
        private void UpdateHoursShare()
        {
            // The text element can still be null while the window is being built, because
            // TextChanged can fire during initialisation.
            if (_db == null || HoursShareText == null) return;
            decimal full = PartTime.FullTimeHours(_db);
            // For example, 30 hours with a 40-hour full week shows Percent(0.75). Text that cannot
            // be read gives a prompt, and a blank box clears the line.
            HoursShareText.Text = ReadHours(out decimal? hours) && hours is decimal h
                ? $"{PartTime.Percent(h / full)} of a {Leave.Number(full)}-hour full-time week"
                : HoursBox.Text.Trim().Length > 0 ? "Enter the hours as a number." : "";
        }
        private void LoadHoursHistory()
        {
            // The history and its buttons are only available for a saved employee.
            HoursHistoryButtons.IsEnabled = HasSavedEmployee;
            HoursHistoryGrid.ItemsSource = HasSavedEmployee ? _db.GetHoursHistory(_current.Id) : new List<HoursChange>();
        }

        private void AddHoursChange_Click(object sender, RoutedEventArgs e)
        {
            if (!HasSavedEmployee) return;
            // A new line defaults to the hire date, or to today when no hire date is set.
            var dialog = new HoursChangeWindow(new HoursChange
            {
                EmployeeId = _current.Id,
                EffectiveDate = _current.HireDate ?? DateTime.Today
            }) { Owner = this };
            if (dialog.ShowDialog() != true) return;
            _db.SaveHoursChange(dialog.Change);
            LoadHoursHistory();
        }

        private HoursChange SelectedHoursChange()
        {
            if (HoursHistoryGrid.SelectedItem is HoursChange c) return c;
            Tell("Click a line in the history first.");
            return null;
        }

        private void EditHoursChange_Click(object sender, RoutedEventArgs e)
        {
            if (!HasSavedEmployee || SelectedHoursChange() is not { } change) return;
            var dialog = new HoursChangeWindow(change) { Owner = this };
            // The history reloads whether or not the dialog was accepted, so the grid matches what
            // is stored.
            if (dialog.ShowDialog() == true) _db.SaveHoursChange(dialog.Change);
            LoadHoursHistory();
        }

        private void HoursHistoryGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (HoursHistoryGrid.SelectedItem is HoursChange) EditHoursChange_Click(sender, e);
        }

        private void DeleteHoursChange_Click(object sender, RoutedEventArgs e)
        {
            if (!HasSavedEmployee || SelectedHoursChange() is not { } change) return;
            // The default button is No. Only the history line is deleted, which the message points
            // out.
            if (MessageBox.Show(this, $"Delete this line of history?\n\n{change.EffectiveDateText}   {change.TypeText}   {change.HoursText}\n\n" +
                    "The employee's present employment type and hours are not changed.",
                    "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            _db.DeleteHoursChange(change.Id);
            LoadHoursHistory();
        }
        // ------------------------------------------ part-time benefit eligibility

        /// <summary>
        /// If the new hours make a benefit eligible (or ineligible) under the Benefits
        /// Package, offers to change it on the Benefits tab. Enrolled benefits whose minimum
        /// hours are no longer met are only reported, never changed.
        /// </summary>
        private void OfferBenefitChanges(Employee emp)
        {
            // become holds benefits whose status is offered for change. cease holds enrolled
            // benefits whose minimum hours are no longer met. Both come from comparing benefits
            // stored under id 0 with this employee's.
            var (become, cease) = PartTime.BenefitChanges(
                _db.GetBenefits(0), _db.GetBenefits(emp.Id), emp.HoursPerWeek);

            string hours = Leave.Number(emp.HoursPerWeek ?? 0);

            if (become.Count > 0)
            {
                // The line's wording depends on whether NewStatus is "Not eligible". The status
                // actually applied is always c.NewStatus.
                var lines = become.Select(c => c.NewStatus == "Not eligible"
                    ? $"   {c.Benefit.Name}: needs {Leave.Number(c.MinHours)} hours a week. Change to \"Not eligible\"."
                    : $"   {c.Benefit.Name}: needs {Leave.Number(c.MinHours)} hours a week, which is now met. Change to \"Not enrolled\".");
                // Yes applies each NewStatus and saves each benefit one at a time. No leaves them
                // all unchanged.
                if (MessageBox.Show(this,
                        $"{emp.FirstName} {emp.LastName} is now scheduled for {hours} hours a week.\n\n" +
                        "Your Benefits Package gives a minimum number of hours for these benefits:\n\n" +
                        string.Join("\n", lines) + "\n\n" +
                        "Make these changes on the Benefits tab?",
                        "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    foreach (var c in become) { c.Benefit.Status = c.NewStatus; _db.SaveBenefit(c.Benefit); }
            }

            // Ceased benefits are only reported. Nothing is saved for them.
            if (cease.Count > 0)
                Tell($"{emp.FirstName} {emp.LastName} is enrolled in benefits that your Benefits Package gives a " +
                     $"minimum number of hours for, and is now scheduled for {hours} hours a week:\n\n" +
                     string.Join("\n", cease.Select(c => $"   {c.Benefit.Name}: needs {Leave.Number(c.MinHours)} hours a week")) +
                     "\n\nStaff Folio has not changed them. Change them on the Benefits tab if you need to.");
        }
    }
}
