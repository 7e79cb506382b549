/*
 * Runs the employee's employment agreement through its lifecycle: creating it from the company
 * template, opening it, emailing it for approval, recording approvals from a signed form or
 * directly by HR, and showing its status. Every step reads and updates the `_agreement` record for
 * the employee on screen (`_current`) and saves it back through `_db`. A fingerprint of the
 * agreement file is stored as `SentHash` when it is emailed or approved by HR. Later approvals are
 * accepted, and the status panel stays quiet, only while the file still gives that same
 * fingerprint. Each action ends by calling `UpdateAgreementStatus` so the panel reflects the saved
 * record.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace StaffFolio
{
    public partial class MainWindow : Window
    {
        // --- backups and the daily reminder ------------------------------

        private const string BackupFolderSetting = "BackupFolder";
        private const string LastBackupSetting = "LastBackupDate";
        private const string LastReminderSetting = "LastBackupReminder";
        /// <summary>
        /// A year-month-day date format pattern, next to the setting names it sits with.
        /// </summary>
        private const string SettingDate = "yyyy-MM-dd";

        private bool _confidentialUnlocked;

        private bool _paymentAsked;

        // --- the logged-in user --------------------------------------------

        private UserAccount _user;
        private LogInHistory _history;
        private bool _historyOpened;
        private bool _closeNoted;

        // --- the employee list ---------------------------------------------

        private const string AllStatuses = "All employees";

        // --- data ----------------------------------------------------------

        private Database _db;

        // --- the employee currently on screen -------------------------------

        private Employee _current;

        /// <summary>
        /// When set, creating or emailing an agreement first calls `SaveCurrent` and stops if that
        /// returns false, so the agreement is built from saved details.
        /// </summary>
        private bool _dirty;

        private bool _loading;

        private bool _suppress;

        private string _pendingFormPath;

        // --- creating and managing the employment agreement -------------------

        private void AgreementSetup_Click(object sender, RoutedEventArgs e)
        {
            // The setup dialog needs an open database, so the click does nothing until one is
            // loaded.
            if (_db == null) return;
            new AgreementSetupWindow(_db, _all, false) { Owner = this }.ShowDialog();
        }

        // The filed agreement for the employee on screen, or null if there is
        // none or its file has gone missing.
        private EmployeeDocument AgreementDocument()
        {
            if (!HasSavedEmployee || !_agreement.DocumentId.HasValue) return null;

            EmployeeDocument doc = _db.GetDocument(_agreement.DocumentId.Value);
            // A database row whose file is no longer on disk counts as no agreement, so callers
            // never offer to open or email a file that cannot be read.
            if (doc == null || !Secure.Exists(DocumentStore.FullPath(_db, doc.StoredPath)))
                return null;
            return doc;
        }

        /// <summary>
        /// Runs `Secure.SaveBackEdits` before hashing, so the fingerprint is taken of the stored
        /// file after that step. A null result is treated by callers as the file being in use.
        /// </summary>
        private string AgreementFingerprint(EmployeeDocument doc)
        {
            Secure.SaveBackEdits(_db);
            return AgreementService.TryFingerprint(DocumentStore.FullPath(_db, doc.StoredPath));
        }

        /// <summary>
        /// Same result as `AgreementDocument`, but tells the user when there is none, so click
        /// handlers can simply return on null.
        /// </summary>
        private EmployeeDocument AgreementDocumentOrTell()
        {
            EmployeeDocument doc = AgreementDocument();
            if (doc == null)
                Tell("There is no employment agreement for this employee yet.\n\nClick Create Employment Agreement first.");
            return doc;
        }

        /// <summary>
        /// Matches the department by name, ignoring case; the first match wins, and null is
        /// returned when no department has that name.
        /// </summary>
        private DepartmentInfo DepartmentOf(Employee emp)
        {
            return _db.GetDepartments().FirstOrDefault(d =>
                string.Equals(d.Name, emp.Department, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Rebuilds the status text from the saved agreement record, the file on disk and the
        /// package-sent entry, one line per fact.
        /// </summary>
        private void UpdateAgreementStatus()
        {
            var lines = new List<string>();
            EmployeeDocument doc = AgreementDocument();

            if (doc == null)
            {
                lines.Add(HasSavedEmployee
                    ? "No employment agreement has been created for this employee yet."
                    : "Save this employee first, then you can create their employment agreement.");
            }
            else
            {
                Agreement agreement = _agreement;
                lines.Add("Employment agreement created " + agreement.CreatedDate?.ToShortDateString()
                    + ":  " + doc.OriginalName);
                lines.Add(agreement.SentDate.HasValue
                    ? "Emailed for approval " + agreement.SentDate.Value.ToShortDateString() + "."
                    : "Not yet emailed for approval.");

                string fingerprint = AgreementFingerprint(doc);
                // The change warning needs a recorded hash and a fingerprint that could be taken;
                // a file that is in use gives null and shows no warning rather than a false alarm.
                if (agreement.SentHash.Length > 0 && fingerprint != null && fingerprint != agreement.SentHash)
                    lines.Add("ATTENTION: the employment agreement file has been changed since it was sent or approved. Email it for approval again.");

                lines.Add("Department manager:  " + (agreement.ManagerDate.HasValue
                    ? "approved by " + agreement.ManagerName + " on " + agreement.ManagerDate.Value.ToShortDateString()
                    : "not yet approved"));
                lines.Add("HR:  " + (agreement.HrDate.HasValue
                    ? "approved by " + agreement.HrName + " on " + agreement.HrDate.Value.ToShortDateString()
                    : "not yet approved"));

                // Only both dates together count as fully approved; a name without a date does
                // not.
                if (agreement.ManagerDate.HasValue && agreement.HrDate.HasValue)
                    lines.Add("Fully approved.");
            }

            // The pattern only matches when a package-sent entry exists: `Item1` is its date and
            // `Item2` its text.
            if (HasSavedEmployee && _db.GetPackageSent(_current.Id) is { } sent)
                lines.Add("New-hire package email opened " + sent.Item1.ToShortDateString() + ":  " + sent.Item2);

            AgreementStatusText.Text = string.Join("\n", lines);
        }

        private void CreateAgreement_Click(object sender, RoutedEventArgs e)
        {
            if (!HasSavedEmployee) return;
            // Saving first makes the generated agreement use the details currently on screen; a
            // failed save cancels creation.
            if (_dirty && !SaveCurrent()) return;

            Employee emp = _current;
            Company company = _db.GetCompany();
            string template = AgreementService.TemplatePath(_db, company.TemplateFile);
            if (company.TemplateFile.Length == 0 || !Secure.Exists(template))
            {
                Tell("No employment agreement template has been uploaded yet.\n\nClick Company Settings at the top, then Employment Agreement Template and Terms, and upload your employment agreement.");
                return;
            }

            // The template kind is decided only by its extension: `.pdf` fills PDF form boxes, and
            // anything else is treated as Word and produces a `.docx`.
            bool isPdf = template.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);

            EmployeeDocument existing = AgreementDocument();
            // Default button is No, so pressing Enter keeps the existing agreement and its
            // approvals.
            if (existing != null
                && MessageBox.Show(this,
                    "This employee already has an employment agreement.\n\nCreating a new one replaces it and clears any approvals. Continue?",
                    "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
                    != MessageBoxResult.Yes)
                return;

            // Only the first pay rate returned is passed; with no pay rates this is null.
            Dictionary<string, string> values = AgreementService.BuildValues(company, emp, _agreement,
                DepartmentOf(emp), _db.GetPayRates(emp.Id).FirstOrDefault());
            string output = Path.Combine(DocumentStore.TempFolder(_db),
                SafeFileName(emp.LastName + ", " + emp.FirstName + " Employment Agreement") + (isPdf ? ".pdf" : ".docx"));

            List<string> tags;
            try
            {
                // From here on, the fill reads the plain copy rather than the stored template
                // path.
                template = Secure.PlainCopy(_db, template);
                if (isPdf)
                {
                    List<TemplateFieldMap> fields = _db.GetTemplateFields();
                    // Returns before anything is deleted, so an unmatched PDF template leaves any
                    // existing agreement untouched.
                    if (fields.Count == 0)
                    {
                        Tell("Your PDF template's boxes have not been matched to employee details yet.\n\nClick Company Settings, then Employment Agreement Template and Terms, choose what goes in each box, and click Save.");
                        return;
                    }
                    // Each PDF box name maps to the value for its chosen tag, or an empty string
                    // when the tag has no value, so unknown tags leave the box blank rather than
                    // throwing.
                    PdfTemplate.Fill(template, output, fields.ToDictionary(
                        m => m.FieldName,
                        m => values.TryGetValue(m.Tag, out string value) ? value : ""));
                    tags = fields.Select(m => m.Tag).ToList();
                }
                else
                {
                    // Only tags that `AgreementService` recognises are kept for the empty-details
                    // report below.
                    tags = WordTemplate.FindTags(template).Where(AgreementService.IsKnownTag).ToList();
                    WordTemplate.Fill(template, output, values);
                }

                // The old agreement is removed only after the new file has been filled, inside the
                // try, so a failed fill keeps the old one.
                if (existing != null)
                {
                    DocumentStore.Delete(_db, existing.StoredPath);
                    _db.DeleteDocument(existing.Id);
                }
            }
            catch (Exception ex)
            {
                Tell("The employment agreement could not be created:\n\n" + ex.Message
                    + "\n\nIf the employment agreement or the template is open in another program, close it and try again.");
                return;
            }

            var doc = new EmployeeDocument
            {
                EmployeeId = emp.Id,
                Section = EmployeeDocument.General,
                Category = Choices.AgreementType,
                Title = Choices.AgreementType,
                OriginalName = Path.GetFileName(output),
            };
            doc.StoredPath = DocumentStore.Import(_db, emp.Id, doc.Section, output, true);
            _db.SaveDocument(doc);

            _agreement.DocumentId = doc.Id;
            _agreement.CreatedDate = DateTime.Today;
            // A new file invalidates earlier approvals, so they are cleared before the record is
            // saved.
            _agreement.ClearApprovals();
            _db.SaveAgreement(emp.Id, _agreement);

            LoadDocuments();
            UpdateAgreementStatus();

            // Lists tags whose value exists but is empty; tags with no value at all are skipped.
            // Names are de-duplicated ignoring case, so `{Salary}` and `{salary}` appear once.
            List<string> empty = tags
                .Where(t => values.TryGetValue(WordTemplate.Normalize(t), out string value) && value.Length == 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            string message = "The employment agreement has been created and filed in this employee's Documents.";
            if (empty.Count > 0)
                message += "\n\nThese details are still empty, so their places in the employment agreement are blank:\n   "
                    + string.Join(", ", empty)
                    + "\n\nFill them in, click Save, then click Create Employment Agreement again.";
            if (!isPdf)
                message += "\n\nClick Open Employment Agreement to read it, or to change the wording for this employee in Word.";
            Tell(message);
        }

        private void OpenAgreement_Click(object sender, RoutedEventArgs e)
        {
            EmployeeDocument doc = AgreementDocumentOrTell();
            if (doc == null) return;

            try
            {
                // Opens a working copy through the shell, so the program registered for the file
                // type opens it. Only the listed exception types are caught and reported; any
                // other error propagates.
                Process.Start(new ProcessStartInfo(
                    Secure.WorkingCopy(_db, DocumentStore.FullPath(_db, doc.StoredPath), doc.OriginalName))
                {
                    UseShellExecute = true,
                });
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                                       || ex is CryptographicException || ex is Win32Exception)
            {
                Tell("The employment agreement could not be opened:\n\n" + ex.Message);
            }
        }

        private void EmailAgreement_Click(object sender, RoutedEventArgs e)
        {
            if (!HasSavedEmployee) return;
            // Pending edits are saved so the approval form carries the employee's current details.
            if (_dirty && !SaveCurrent()) return;

            EmployeeDocument doc = AgreementDocumentOrTell();
            if (doc == null) return;

            Employee emp = _current;
            Company company = _db.GetCompany();
            // Empty when the employee has no matching department or the department has no manager
            // email.
            string managerEmail = DepartmentOf(emp)?.ManagerEmail ?? "";

            if (managerEmail.Length == 0)
            {
                string who = emp.Department.Length > 0
                    ? "the " + emp.Department + " department"
                    : "this employee (no department is entered)";
                // Default No: the user must confirm sending to HR alone.
                if (MessageBox.Show(this,
                        "No manager email address is set up for " + who
                        + ".\n\nYou can add it in Company Settings, Departments and Managers. Email HR only for now?",
                        "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
                        != MessageBoxResult.Yes)
                    return;
            }

            List<string> recipients = new[] { managerEmail, company.HrEmail }
                .Where(a => a.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (recipients.Count == 0)
            {
                Tell("There is nobody to email yet.\n\nEnter the HR email address in Company Details, and the manager's email in Company Settings, Departments and Managers.");
                return;
            }

            string fullPath = DocumentStore.FullPath(_db, doc.StoredPath);
            string fingerprint = AgreementFingerprint(doc);
            // Stops before any files are prepared, so nothing is exported for a file that is in
            // use.
            if (fingerprint == null)
            {
                Tell("The employment agreement file is in use. Close it in Word or your PDF program and try again.");
                return;
            }

            string folder, agreementCopy, approvalForm;
            try
            {
                folder = AgreementService.OutboxFolder(_db, emp);
                agreementCopy = Path.Combine(folder, doc.OriginalName);
                Secure.Export(fullPath, agreementCopy);
                approvalForm = Path.Combine(folder, "Employment Agreement Approval Form.pdf");
                // The fingerprint is written into the approval form; `ImportApproval_Click` later
                // compares the form's hash with `SentHash` to reject forms for other versions.
                ApprovalForm.Create(approvalForm, company, emp, doc.OriginalName, fingerprint, null);
            }
            catch (Exception ex)
            {
                Tell("The files for the email could not be prepared:\n\n" + ex.Message);
                return;
            }

            string name = emp.FirstName + " " + emp.LastName;
            string body = "The employment agreement for " + name + " is attached for your approval.\n\n"
                + "To approve it:\n"
                + "1. Read the attached employment agreement.\n"
                + "2. Open the attached Employment Agreement Approval Form, type your full name and today's date in your section, and save it.\n"
                + "3. Email the saved form back to " + (company.HrEmail.Length > 0 ? company.HrEmail : "HR") + ".\n\n"
                + (company.HrContact.Length > 0 ? company.HrContact + "\n" : "")
                + company.Name;

            bool inOutlook;
            try
            {
                inOutlook = EmailDraft.Open(recipients, "Employment agreement for approval: " + name, body,
                    new[] { agreementCopy, approvalForm }, folder);
            }
            catch (Exception)
            {
                // If no draft could be started, the prepared folder is opened in Explorer instead.
                // The quotes keep paths with spaces as one argument.
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
                Tell("Staff Folio could not open a mail program on this computer.\n\n"
                    + "The employment agreement and the approval form are in the folder that has just opened. Email both files to:\n   "
                    + string.Join("\n   ", recipients));
                inOutlook = false;
            }

            // A different file from the one last sent: earlier approvals no longer count.
            if (fingerprint != _agreement.SentHash)
            {
                _agreement.ManagerName = _agreement.HrName = "";
                _agreement.ManagerDate = null;
                _agreement.HrDate = null;
            }
            // The send is recorded whichever mail path was taken, including the Explorer fallback.
            _agreement.SentDate = DateTime.Today;
            _agreement.SentHash = fingerprint;
            _db.SaveAgreement(emp.Id, _agreement);
            UpdateAgreementStatus();

            Tell(inOutlook
                ? "An email is ready in Outlook with the employment agreement and the approval form attached.\n\nCheck it and press Send. Staff Folio itself sends nothing."
                : "An email has been started in your mail program, and a folder holding two files has opened.\n\nDrag both files into the email, then press Send. Staff Folio itself sends nothing.");
        }

        private void ImportApproval_Click(object sender, RoutedEventArgs e)
        {
            if (!HasSavedEmployee) return;
            EmployeeDocument doc = AgreementDocumentOrTell();
            if (doc == null) return;

            var dialog = new OpenFileDialog
            {
                Title = "Choose the signed approval form",
                Filter = "PDF form|*.pdf",
            };
            if (dialog.ShowDialog(this) != true) return;

            // Files under OneDrive are refused before anything is read.
            if (DocumentStore.IsOneDrivePath(dialog.FileName))
            {
                Tell("That file is in a OneDrive folder. Staff Folio does not read from OneDrive.\n\nSave the form to a folder on this computer and try again.");
                return;
            }

            ApprovalForm.ReadResult result;
            try
            {
                result = ApprovalForm.Read(dialog.FileName);
            }
            catch (Exception ex)
            {
                Tell("That file could not be read:\n\n" + ex.Message);
                return;
            }

            // A null result means the PDF is not an approval form; read errors were handled above.
            if (result == null)
            {
                Tell("That file is not a Staff Folio employment agreement approval form.");
                return;
            }

            if (result.EmployeeId != _current.Id)
            {
                // Looks up the other employee only to name them in the message; an unknown id
                // gives a generic wording.
                Employee other = _all.FirstOrDefault(x => x.Id == result.EmployeeId);
                Tell("This approval form is for "
                    + (other != null ? other.FirstName + " " + other.LastName : "a different employee")
                    + ".\n\nOpen that employee first, then import it.");
                return;
            }

            // The form must carry the hash recorded at the last send. If nothing was ever sent, no
            // form can be accepted.
            if (_agreement.SentHash.Length == 0 || result.AgreementHash != _agreement.SentHash)
            {
                Tell("This approval form belongs to an earlier version of the employment agreement, so it cannot be recorded.\n\nEmail the current employment agreement for approval again.");
                return;
            }

            string fingerprint = AgreementFingerprint(doc);
            // The current file must still match the sent hash. A file in use gives null and does
            // not block the import.
            if (fingerprint != null && fingerprint != _agreement.SentHash)
            {
                Tell("The employment agreement was changed after it was sent for approval, so this approval cannot be recorded.\n\nEmail the employment agreement for approval again.");
                return;
            }

            if (result.ManagerName.Length == 0 && result.HrName.Length == 0)
            {
                Tell("Nobody has typed their name on this form, so there is no approval to record.");
                return;
            }

            var recorded = new List<string>();
            // Manager and HR sections are recorded independently; a form signed only by the
            // manager leaves any existing HR approval as it was.
            if (result.ManagerName.Length > 0)
            {
                _agreement.ManagerName = result.ManagerName;
                _agreement.ManagerDate = result.ManagerDate;
                recorded.Add("Department manager: " + result.ManagerName + ", " + result.ManagerDate?.ToShortDateString());
            }
            if (result.HrName.Length > 0)
            {
                _agreement.HrName = result.HrName;
                _agreement.HrDate = result.HrDate;
                recorded.Add("HR: " + result.HrName + ", " + result.HrDate?.ToShortDateString());
            }
            _db.SaveAgreement(_current.Id, _agreement);

            var form = new EmployeeDocument
            {
                EmployeeId = _current.Id,
                Section = EmployeeDocument.General,
                Category = Choices.ApprovalFormType,
                Title = Choices.ApprovalFormType,
                OriginalName = Path.GetFileName(dialog.FileName),
            };
            // The signed form is filed as its own document next to the agreement.
            form.StoredPath = DocumentStore.Import(_db, _current.Id, form.Section, dialog.FileName, false);
            _db.SaveDocument(form);

            LoadDocuments();
            UpdateAgreementStatus();

            // Warnings from reading the form are shown after the recorded approvals.
            Tell("Approval recorded:\n   " + string.Join("\n   ", recorded)
                + (result.Warnings.Count > 0 ? "\n\n" + string.Join("\n\n", result.Warnings) : "")
                + "\n\nThe signed form has been filed in this employee's Documents.");
            OfferNewHirePackage();
        }

        private void ApproveAsHr_Click(object sender, RoutedEventArgs e)
        {
            if (!HasSavedEmployee) return;
            EmployeeDocument doc = AgreementDocumentOrTell();
            if (doc == null) return;

            Company company = _db.GetCompany();
            // HR approval is recorded under the company's HR contact name, so that name must
            // exist.
            if (company.HrContact.Length == 0)
            {
                Tell("Enter the HR representative's name in Company Details first, so the approval can be recorded under that name.");
                return;
            }

            string fingerprint = AgreementFingerprint(doc);
            if (fingerprint == null)
            {
                Tell("The employment agreement file is in use. Close it in Word or your PDF program and try again.");
                return;
            }

            // If the agreement was never sent, HR may approve it directly. Once sent, the file
            // must still match the sent fingerprint.
            if (_agreement.SentHash.Length > 0 && fingerprint != _agreement.SentHash)
            {
                Tell("The employment agreement has been changed since it was sent for approval.\n\nEmail it for approval again before approving.");
                return;
            }

            if (MessageBox.Show(this,
                    "Record HR approval of this employment agreement by " + company.HrContact + ", dated today?",
                    "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
                    != MessageBoxResult.Yes)
                return;

            // Storing the fingerprint ties this approval to the file as it is now. For example, if
            // it is edited later, the status panel shows the change warning and imported forms for
            // this version no longer match the changed file.
            _agreement.SentHash = fingerprint;
            _agreement.HrName = company.HrContact;
            _agreement.HrDate = DateTime.Today;
            _db.SaveAgreement(_current.Id, _agreement);
            UpdateAgreementStatus();
            // Called after each recorded approval, as in `ImportApproval_Click`.
            OfferNewHirePackage();
        }
    }
}
