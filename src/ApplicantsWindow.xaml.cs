/*
 * Manages job openings and their applicants in one window: the left list shows openings with their
 * applicant counts, and the right grid shows the selected opening's applicants. Every add, edit,
 * delete or hire writes through Database first and then reloads the lists from it, so the counts
 * and the selection stay in step. LoadOpenings sets _loading while it rebuilds the left list, so
 * the selection change this causes does not reload applicants a second time. Hire makes an
 * employee from an applicant, links the two, and leaves the new id in HiredEmployeeId for the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace StaffFolio;

/// <summary>
/// Applicants: one list of openings on the left, its applicants in a list on the right.
/// Hire makes the applicant's employee file.
/// </summary>
public partial class ApplicantsWindow : Window
{
    private readonly Database _db;
    /// <summary>
    /// Used for the duplicate-name check on Hire and for the position suggestions; it is replaced
    /// after a hire so the new employee counts too.
    /// </summary>
    private List<Employee> _employees;
    /// <summary>
    /// True while LoadOpenings replaces the openings list, so Opening_Changed skips its reload.
    /// </summary>
    private bool _loading;

    /// <summary>The employee made by Hire, when there is one, so whoever calls this window can open it.</summary>
    public long? HiredEmployeeId { get; private set; }

    /// <summary>
    /// The selected opening's applicants as shown in the grid; the delete warning takes its count
    /// from here.
    /// </summary>
    private List<Applicant> _applicants = new();

    public ApplicantsWindow(Database db, List<Employee> employees)
    {
        InitializeComponent();
        _db = db;
        _employees = employees;
        LoadOpenings(0);
    }

    /// <summary>The opening on the left that is selected, if any.</summary>
    private Opening? Current => OpeningList.SelectedItem as Opening;

    // -- lists ---------------------------------------------------------------

    private void LoadOpenings(long selectId)
    {
        _loading = true;
        // All applicants are grouped once by opening, so each opening's count is a lookup, and an
        // opening with none gets 0 from GetValueOrDefault.
        var counts = _db.GetApplicants()
            .GroupBy(a => a.OpeningId)
            .ToDictionary(g => g.Key, g => g.Count());

        // Openings that aren't Open are hidden unless the box is ticked, but the one to be
        // selected is always kept, so an edit that closes an opening still leaves it selected.
        var openings = _db.GetOpenings()
            .Where(o => ShowClosedBox.IsChecked == true || o.Status == "Open" || o.Id == selectId)
            .ToList();
        foreach (var opening in openings)
            opening.ApplicantCount = counts.GetValueOrDefault(opening.Id);

        OpeningList.ItemsSource = openings;
        // Falls back to the first opening when selectId isn't listed; with an empty list nothing
        // is selected.
        OpeningList.SelectedItem = openings.FirstOrDefault(o => o.Id == selectId) ?? openings.FirstOrDefault();
        _loading = false;

        // Called here because _loading kept the selection-change handler from doing it.
        LoadApplicants(0);
    }

    private void LoadApplicants(long selectId)
    {
        var opening = Current;
        // With no opening selected the applicant buttons are turned off and the grid is emptied.
        ApplicantButtons.IsEnabled = opening != null;
        HeadingText.Text = opening == null
            ? "Add an opening on the left to begin."
            : $"{opening.Title}   ·   {opening.Department}";

        _applicants = opening == null
            ? new List<Applicant>()
            : _db.GetApplicants().Where(a => a.OpeningId == opening.Id).ToList();
        ApplicantGrid.ItemsSource = _applicants;
        // When selectId matches no applicant, for example 0, no row is selected.
        ApplicantGrid.SelectedItem = _applicants.FirstOrDefault(a => a.Id == selectId);
    }

    private void Opening_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_loading) LoadApplicants(0);
    }

    // -- openings ------------------------------------------------------------

    private void ShowClosed_Click(object sender, RoutedEventArgs e) => LoadOpenings(Current?.Id ?? 0);

    private void AddOpening_Click(object sender, RoutedEventArgs e) => EditOpening(new Opening());

    private void EditOpening_Click(object sender, RoutedEventArgs e)
    {
        if (Current is Opening opening) EditOpening(opening);
        else Tell("Click an opening in the list first.");
    }

    private void EditOpening(Opening opening)
    {
        // The positions and places already used by staff, so the opening's names can match them.
        IEnumerable<string> Used(Func<Employee, string> pick) =>
            _employees.Select(pick).Where(x => x.Trim().Length > 0)
                      .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase);

        var window = new OpeningWindow(opening, Used(e => e.Position), _db.DepartmentChoices(_employees.Select(e => e.Department))) { Owner = this };
        // The list reloads whether or not the dialog was saved, selecting this opening by its id.
        if (window.ShowDialog() == true) _db.SaveOpening(window.Opening);
        LoadOpenings(opening.Id);
    }

    private void DeleteOpening_Click(object sender, RoutedEventArgs e)
    {
        if (Current is not Opening opening)
        {
            Tell("Click an opening in the list first.");
            return;
        }

        // For example, 3 applicants give "Its 3 applicants will be deleted too."
        var extra = _applicants.Count == 0 ? "It has no applicants." :
                    _applicants.Count == 1 ? "Its 1 applicant will be deleted too." :
                    $"Its {_applicants.Count} applicants will be deleted too.";
        // No is the default button, so pressing Enter does not delete.
        if (MessageBox.Show(this,
                $"Delete the opening \"{opening.Title}\"?\n\n{extra} Employee files already made are not affected.\n\nThis cannot be undone.",
                "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;

        _db.DeleteOpening(opening.Id);
        // The deleted opening is gone, so the first one left is selected.
        LoadOpenings(0);
    }

    // -- applicants ----------------------------------------------------------

    /// <summary>The applicant selected in the list, asked about when none is.</summary>
    private Applicant? Selected()
    {
        // Callers test the result only; the message to the user is already shown when nothing is
        // selected.
        if (ApplicantGrid.SelectedItem is Applicant applicant) return applicant;
        Tell("Click an applicant in the list first.");
        return null;
    }

    private void AddApplicant_Click(object sender, RoutedEventArgs e)
    {
        // The new applicant is tied to the selected opening through OpeningId; without one nothing
        // happens.
        if (Current is Opening opening) EditApplicant(new Applicant { OpeningId = opening.Id });
    }

    private void EditApplicant_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is Applicant applicant) EditApplicant(applicant);
    }

    private void ApplicantGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // SelectedItem is read directly, so a double-click with no row selected shows no message.
        if (ApplicantGrid.SelectedItem is Applicant applicant) EditApplicant(applicant);
    }

    private void EditApplicant(Applicant applicant)
    {
        // Source suggestions come from every applicant in every opening, not only this one.
        var window = new ApplicantWindow(applicant, _db.GetApplicants().Select(a => a.Source)) { Owner = this };
        if (window.ShowDialog() == true) _db.SaveApplicant(window.Applicant);
        // Reloading the openings refreshes the counts but clears the applicant selection, so the
        // applicants are loaded again after it with this one selected.
        LoadOpenings(applicant.OpeningId);
        LoadApplicants(applicant.Id);
    }

    private void DeleteApplicant_Click(object sender, RoutedEventArgs e)
    {
        if (Selected() is not Applicant applicant) return;

        var note = applicant.EmployeeId is null ? "" : "\n\nTheir employee file is not affected.";
        if (MessageBox.Show(this,
                $"Delete the applicant {applicant.FirstName} {applicant.LastName}?{note}\n\nThis cannot be undone.",
                "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;

        _db.DeleteApplicant(applicant.Id);
        // LoadOpenings refreshes this opening's count and also reloads the grid.
        LoadOpenings(applicant.OpeningId);
    }

    // -- hire ----------------------------------------------------------------

    private void Hire_Click(object sender, RoutedEventArgs e)
    {
        if (Current is not Opening opening) return;
        if (Selected() is not Applicant applicant) return;

        // An applicant can be hired only once; EmployeeId links them to the file already made.
        if (applicant.EmployeeId is not null)
        {
            Tell($"An employee file has already been made for {applicant.FirstName} {applicant.LastName}.");
            return;
        }
        // A match by name only warns; No, the default, stops the hire.
        var match = Applicants.SameName(applicant, _employees);
        if (match != null && MessageBox.Show(this,
                $"There is already an employee named {match.FirstName} {match.LastName}.\n\nMake another employee file for this applicant anyway?",
                "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;

        // Today's date is the default; the new employee's own tab is where the real date goes.
        var ok = MessageBox.Show(this,
            $"Make an employee file for {applicant.FirstName} {applicant.LastName}?\n\n" +
            $"Position:  {opening.Title}\nDepartment:  {opening.Department}\nHire date:  {DateTime.Today.ToLongDateString()} (today; change it on the Employment tab if needed)\n\n" +
            "Their name, address, phone and email are copied from the applicant.",
            "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (ok != MessageBoxResult.Yes) return;

        var employee = Applicants.ToEmployee(applicant, opening, DateTime.Today);
        // The employee is stored with no pay rate, then benefits are started for it, and its Id is
        // then copied onto the applicant.
        _db.AddEmployees(new[] { (employee, (PayRate?)null) });
        _db.StartBenefits(new[] { employee });

        applicant.EmployeeId = employee.Id;
        applicant.Stage = "Hired";
        _db.SaveApplicant(applicant);
        // Only the last hire is kept here when more than one is made before the window closes.
        HiredEmployeeId = employee.Id;
        // Reloaded so that a later hire in this window checks names against this employee too.
        _employees = _db.GetEmployees();

        // An open opening becomes Filled, asked because sometimes more than one person is hired for it.
        if (opening.Status == "Open" &&
            MessageBox.Show(this,
                "Mark the opening \"" + opening.Title + "\" as Filled?\n\n" +
                "Choose No if you are hiring more than one person for it.",
                "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            opening.Status = "Filled";
            // A closing date that is already set is kept.
            opening.DateClosed ??= DateTime.Today;
            _db.SaveOpening(opening);
        }

        // Reloads the counts and the grid, then selects the hired applicant again so the new stage
        // shows.
        LoadOpenings(opening.Id);
        LoadApplicants(applicant.Id);
        Tell(applicant.FirstName + " " + applicant.LastName + " is now an employee.\n\n" +
             "When you close this window, their file opens so you can finish it. Send them the new-hire form for the details still missing.");
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Tell(string message) =>
        MessageBox.Show(this, message, "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Information);
}
