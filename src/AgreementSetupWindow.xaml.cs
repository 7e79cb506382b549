/*
 * Edits the company's agreement defaults, its department list with managers, and the
 * employment-agreement template, which is either a Word file or a fillable PDF. The constructor
 * loads agreement 0 and the stored departments, adds department names found on employees, and then
 * calls ShowTemplate. ShowTemplate reads a plain copy of the template. For a PDF it pairs each box
 * with a saved tag or a guessed one; for Word it lists the tags it finds. Uploading or building a
 * template changes _templateFile and clears the saved box matches. Save checks the departments and
 * only then writes the agreement, departments and box matches.
 */
using Path = System.IO.Path;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace StaffFolio;

public partial class AgreementSetupWindow : Window
{
    /// <summary>
    /// Placeholder listed first among the PDF tag choices and returned by Guess when no tag
    /// matches; Save drops boxes that still hold it.
    /// </summary>
    const string LeaveEmpty = "(leave empty)";

    readonly Database _db;
    readonly IReadOnlyList<Employee> _employees;
    /// <summary>
    /// One row per PDF box, bound to PdfGrid and rebuilt on each ShowTemplate call; the grid edits
    /// each row's Tag.
    /// </summary>
    readonly ObservableCollection<TemplateFieldMap> _pdfBoxes = new();
    /// <summary>
    /// Bound to DepartmentList; any add or remove updates the no-departments hint.
    /// </summary>
    readonly ObservableCollection<DepartmentInfo> _departments = new();
    /// <summary>
    /// Set by AddDepartment_Click and cleared by the first DepartmentBox_Loaded call whose box
    /// belongs to the last department.
    /// </summary>
    bool _focusNewDepartment;
    /// <summary>
    /// Stored name of the current template; empty means none, and a .pdf ending switches
    /// ShowTemplate and IsPdf to PDF mode.
    /// </summary>
    string _templateFile;

    public AgreementSetupWindow(Database db, IReadOnlyList<Employee> employees, bool showDepartments = false)
    {
        InitializeComponent();
        _db = db;
        _employees = employees;
        _templateFile = db.GetCompany().TemplateFile;

        // Each tag is shown in braces, with "   -  " and its detail appended only when the detail
        // is not empty.
        TagsBox.Text = string.Join("\r\n", AgreementService.Tags.Select(t =>
            "{" + t.Tag + "}" + (t.Detail.Length > 0 ? "   -  " + t.Detail : "")));
        PdfTagColumn.ItemsSource = new[] { LeaveEmpty }.Concat(AgreementService.Tags.Select(t => t.Tag)).ToList();
        PdfGrid.ItemsSource = _pdfBoxes;

        // Agreement 0 holds the defaults; when none is stored, a blank Agreement fills the boxes.
        var agreement = db.GetAgreement(0) ?? new Agreement();
        PayBox.Text = agreement.Pay;
        HoursBox.Text = agreement.Hours;
        ClassificationBox.Text = agreement.Classification;
        ProbationBox.Text = agreement.Probation;
        NoticeBox.Text = agreement.Notice;
        NonCompeteBox.Text = agreement.NonCompete;
        BonusBox.Text = agreement.Bonus;
        OtherBox.Text = agreement.Other;

        foreach (var department in db.GetDepartments())
            _departments.Add(department);
        // Employee department names are compared without case, so "Sales" and "sales" on employees
        // give one entry, and it is skipped if the stored list has "SALES"; names added here have
        // no manager.
        foreach (var name in employees.Select(emp => emp.Department)
                     .Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n))
        {
            if (!_departments.Any(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)))
                _departments.Add(new DepartmentInfo { Name = name });
        }

        DepartmentList.ItemsSource = _departments;
        _departments.CollectionChanged += (_, _) => ShowDepartmentHint();
        ShowDepartmentHint();
        if (showDepartments)
        {
            // Runs at Loaded priority after the window loads, so the title's position relative to
            // ScrollContent is measured after layout and can be used as the scroll offset.
            Loaded += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
                Scroller.ScrollToVerticalOffset(DepartmentsTitle.TranslatePoint(new Point(0, 0), ScrollContent).Y)),
                DispatcherPriority.Loaded);
        }
        // Saved box matches from the database restore the PDF tag choices chosen before.
        ShowTemplate(db.GetTemplateFields());

        Activated += (_, _) =>
        {
            // Runs each time the window is activated; when SaveBackEdits reports more than zero
            // and the template is Word, its tags are read again.
            if (Secure.SaveBackEdits(_db) > 0 && !IsPdf)
                ShowTemplate(new List<TemplateFieldMap>());
        };
    }

    string TemplatePath => AgreementService.TemplatePath(_db, _templateFile);
    bool IsPdf => _templateFile.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);

    void ShowTemplate(List<TemplateFieldMap> savedMatches)
    {
        _pdfBoxes.Clear();
        WordTagsText.Text = "";

        PdfPanel.Visibility = Visibility.Collapsed;
        // A template counts as present only if a name is stored and Secure.Exists finds the file;
        // otherwise the open button is disabled.
        var present = _templateFile.Length > 0 && Secure.Exists(TemplatePath);
        OpenTemplateButton.IsEnabled = present;
        if (!present)
        {
            TemplateText.Text = "No template has been uploaded yet. Upload your employment agreement as a Word file (.docx) or a fillable PDF.";
            return;
        }
        try
        {
            if (IsPdf)
            {
                var boxes = PdfTemplate.ListBoxes(Secure.PlainCopy(_db, TemplatePath));
                TemplateText.Text = $"Current template: a fillable PDF with {boxes.Count} boxes.";
                foreach (var box in boxes)
                {
                    // Saved matches are found by exact box name; a box without one gets Guess's
                    // choice.
                    var tag = savedMatches.FirstOrDefault(m => m.FieldName == box)?.Tag;
                    _pdfBoxes.Add(new TemplateFieldMap { FieldName = box, Tag = tag ?? Guess(box) });
                }
                PdfPanel.Visibility = Visibility.Visible;
                // This replaces the box-count message; the panel stays visible but empty.
                if (boxes.Count == 0)
                    TemplateText.Text = "Current template: a PDF with no boxes to type in, so Staff Folio cannot fill it. Upload a fillable PDF or a Word file instead.";
            }
            else
            {
                var found = WordTemplate.FindTags(Secure.PlainCopy(_db, TemplatePath)).ToList();
                var known = found.Where(AgreementService.IsKnownTag).ToList();
                // Except also removes repeats, so a tag written twice is listed once.
                var anonymous = found.Except(known).ToList();
                TemplateText.Text = "Current template: a Word file.";
                WordTagsText.Text =
                    known.Count == 0
                        ? "No tags were found in your template yet. Open it, type the tags where details should go, and save it."
                        : "Tags found in your template: " + string.Join(", ", known.Select(t => "{" + t + "}")) + "." +
                          (anonymous.Count > 0
                              ? "\nNot recognized (these will be left as written): " + string.Join(", ", anonymous.Select(t => "{" + t + "}")) + "."
                              : "");
            }
        }
        catch (Exception ex)
        {
            TemplateText.Text = "The template could not be read: " + ex.Message;
        }
    }

    /// <summary>Guess the tag for a box by comparing letters only; the longest matching tag wins.</summary>
    static string Guess(string boxName)
    {
        // Compares letters only, lowercased, so a box named "Pay_Rate 2" becomes "payrate" and
        // matches any tag whose letters appear inside it. When several match, the longest Tag
        // wins; on equal length, the one earlier in AgreementService.Tags wins.
        string Letters(string s) => new string(s.Where(char.IsLetter).ToArray()).ToLowerInvariant();
        return AgreementService.Tags.Select(t => t.Tag).Where(tag => Letters(boxName).Contains(Letters(tag)))
            .OrderByDescending(tag => tag.Length).FirstOrDefault() ?? LeaveEmpty;
    }

    void UploadTemplate_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose your employment agreement template",
            Filter = "Word file or fillable PDF|*.docx;*.pdf",
        };
        if (dialog.ShowDialog(this) != true)
            return;
        if (DocumentStore.IsOneDrivePath(dialog.FileName))
        {
            Tell("That file is in a OneDrive folder. Staff Folio does not read from OneDrive.\n\nCopy the file to a folder on this computer and try again.");
            return;
        }
        var ext = Path.GetExtension(dialog.FileName).ToLowerInvariant();
        // The extension is lowercased first, so ".DOCX" is accepted.
        if (ext is not (".docx" or ".pdf"))
        {
            Tell("Please choose a Word file ending in .docx, or a PDF.\n\nIf your employment agreement is an older .doc file, open it in Word and use Save As to save it as .docx.");
            return;
        }
        try
        {
            // Clearing the saved matches here keeps matches made for the previous template from
            // being applied to the new template's boxes.
            _templateFile = AgreementService.StoreTemplate(_db, dialog.FileName);
            _db.SetTemplateFile(_templateFile);
            _db.SaveTemplateFields([]);
        }
        catch (Exception ex)
        {
            Tell("The template could not be saved:\n\n" + ex.Message);
            return;
        }
        // With no saved matches, every box of the new PDF starts with a guessed tag.
        ShowTemplate(new List<TemplateFieldMap>());
    }

    void BuildTemplate_Click(object sender, RoutedEventArgs e)
    {
        var builder = new TemplateBuilderWindow(_db, _employees) { Owner = this };
        if (builder.ShowDialog() != true)
            return;
        // The builder records its template in the company record, so the name is read back from
        // there.
        _templateFile = _db.GetCompany().TemplateFile;
        ShowTemplate(new List<TemplateFieldMap>());
    }

    void OpenTemplate_Click(object sender, RoutedEventArgs e)
    {
        if (!Secure.Exists(TemplatePath))
            return;
        try
        {
            // Opens a working copy made by Secure.WorkingCopy in the shell's default program; only
            // the listed exception types are caught here.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                Secure.WorkingCopy(_db, TemplatePath, _templateFile)) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException
            or System.ComponentModel.Win32Exception)
        {
            MessageBox.Show(this, "The template could not be opened:\n\n" + ex.Message, "Staff Folio",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    void Save_Click(object sender, RoutedEventArgs e)
    {
        // Commits a cell and row still being edited, so a tag just picked in the grid is included
        // in what is saved.
        PdfGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        PdfGrid.CommitEdit(DataGridEditingUnit.Row, true);

        // Trimmed copies are saved; a department whose name is blank, such as one added but never
        // named, is dropped along with its manager.
        var departments = _departments.Select(d => new DepartmentInfo
        {
            Name = (d.Name ?? "").Trim(),
            ManagerName = (d.ManagerName ?? "").Trim(),
            ManagerEmail = (d.ManagerEmail ?? "").Trim()
        }).Where(d => d.Name.Length > 0).ToList();

        // Names are checked after trimming and without case, so " Sales" and "sales" count as
        // duplicates.
        var duplicate = departments.GroupBy(d => d.Name, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (duplicate != null)
        {
            Tell("The department " + duplicate.Key + " is listed more than once. Remove one of them.");
            return;
        }
        // The email check only asks for an '@' and no spaces; an empty email is allowed.
        var badEmail = departments.FirstOrDefault(d => d.ManagerEmail.Length > 0
            && (!d.ManagerEmail.Contains('@') || d.ManagerEmail.Contains(' ')));
        if (badEmail != null)
        {
            Tell("The manager's email for " + badEmail.Name + " does not look right. Please check it.");
            return;
        }

        // Nothing is written until both checks pass, so a rejected save leaves the stored data
        // unchanged.
        _db.SaveAgreement(0, new Agreement
        {
            Pay = PayBox.Text.Trim(),
            Hours = HoursBox.Text.Trim(),
            Classification = ClassificationBox.Text.Trim(),
            Probation = ProbationBox.Text.Trim(),
            Notice = NoticeBox.Text.Trim(),
            NonCompete = NonCompeteBox.Text.Trim(),
            Bonus = BonusBox.Text.Trim(),
            Other = OtherBox.Text.Trim(),
        });
        _db.SaveDepartments(departments);
        _db.SaveTemplateFields(_pdfBoxes.Where(b => !string.IsNullOrEmpty(b.Tag) && b.Tag != LeaveEmpty));
        // Setting DialogResult closes the dialog and reports success to the caller.
        DialogResult = true;
    }

    // ----------------------------------------------------------- departments

    void ShowDepartmentHint() =>
        NoDepartmentsText.Visibility = _departments.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    void AddDepartment_Click(object sender, RoutedEventArgs e)
    {
        _focusNewDepartment = true;
        _departments.Add(new DepartmentInfo());
    }

    // Put the cursor in a department just added, so its name can be typed in
    // without scrolling.
    void DepartmentBox_Loaded(object sender, RoutedEventArgs e)
    {
        // A new department is appended at the end, so the box whose DataContext is the last item
        // belongs to it.
        if (_focusNewDepartment && sender is TextBox box && box.DataContext == _departments.LastOrDefault())
        {
            _focusNewDepartment = false;
            box.BringIntoView();
            box.Focus();
        }
    }

    void RemoveDepartment_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not DepartmentInfo department)
            return;
        // Ask first, and say when employees are still in the department.
        var name = (department.Name ?? "").Trim();
        // A department with a blank name is removed without asking.
        if (name.Length > 0)
        {
            // Counts employees whose department matches without case; those names are added back
            // by the constructor the next time the window opens.
            var employees = _employees.Count(emp =>
                string.Equals(emp.Department, name, StringComparison.OrdinalIgnoreCase));
            var message = "Remove the department " + name + " and its manager from this list?";
            if (employees > 0)
                message += $"\n\n{employees} {(employees == 1 ? "employee is" : "employees are")} in this department. "
                    + "Their files are not changed, and the department comes back to this list, with no manager, while they are in it.";
            if (MessageBox.Show(this, message, "Staff Folio",
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
        }
        _departments.Remove(department);
    }

    void Tell(string message) => MessageBox.Show(this, message, "Staff Folio",
        MessageBoxButton.OK, MessageBoxImage.Information);
}
