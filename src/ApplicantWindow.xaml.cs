/*
 * Shows an applicant's fields in a dialog for editing. Only when Save is clicked with both names
 * filled in does it copy the trimmed entries back onto the same Applicant object and close with
 * DialogResult true. Nothing is stored to the database here; the caller reads Applicant afterwards
 * and saves it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace StaffFolio;

/// <summary>
/// Add or edit an applicant.
/// </summary>
public partial class ApplicantWindow : Window
{
    /// <summary>The applicant being edited; holds the changes once OK is clicked.</summary>
    public Applicant Applicant { get; }

    public ApplicantWindow(Applicant applicant, IEnumerable<string> sourcesUsed)
    {
        InitializeComponent();
        Applicant = applicant;

        FirstBox.Text = applicant.FirstName;
        LastBox.Text = applicant.LastName;
        EmailBox.Text = applicant.Email;
        PhoneBox.Text = applicant.Phone;
        Address1Box.Text = applicant.Address1;
        Address2Box.Text = applicant.Address2;
        CityBox.Text = applicant.City;
        StateBox.Text = applicant.State;
        ZipBox.Text = applicant.Zip;
        AppliedBox.SelectedDate = applicant.DateApplied;

        // Hired is offered only to an applicant already at that stage, so Hired can't be picked
        // here for anyone else.
        StageBox.ItemsSource = Applicants.Stages.Where(s => s != Applicants.Hired || applicant.Stage == Applicants.Hired).ToList();
        // A stage that isn't in the list, such as null or an unknown value, falls back to the
        // first stage.
        StageBox.SelectedItem = Applicants.Stages.Contains(applicant.Stage) ? applicant.Stage : Applicants.Stages[0];

        // Earlier sources are offered once each, ignoring case, so "Referral" and "referral" show
        // as one entry, sorted.
        SourceBox.ItemsSource = sourcesUsed.Where(s => s.Length > 0)
                                           .Distinct(StringComparer.OrdinalIgnoreCase)
                                           .OrderBy(s => s).ToList();
        SourceBox.Text = applicant.Source;

        NoteBox.Text = applicant.Note;
        Loaded += (_, _) => FirstBox.Focus();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Names made only of spaces count as empty, and the window stays open so nothing typed is
        // lost.
        if (FirstBox.Text.Trim().Length == 0 || LastBox.Text.Trim().Length == 0)
        {
            MessageBox.Show(this, "Please enter the first name and the last name.", "Staff Folio",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        Applicant.FirstName = FirstBox.Text.Trim();
        Applicant.LastName = LastBox.Text.Trim();
        Applicant.Email = EmailBox.Text.Trim();
        Applicant.Phone = PhoneBox.Text.Trim();
        Applicant.Address1 = Address1Box.Text.Trim();
        Applicant.Address2 = Address2Box.Text.Trim();
        Applicant.City = CityBox.Text.Trim();
        Applicant.State = StateBox.Text.Trim();
        Applicant.Zip = ZipBox.Text.Trim();
        Applicant.DateApplied = AppliedBox.SelectedDate;
        // With nothing selected the first stage is used.
        Applicant.Stage = StageBox.SelectedItem as string ?? Applicants.Stages[0];
        Applicant.Source = SourceBox.Text.Trim();
        Applicant.Note = NoteBox.Text.Trim();
        // Setting DialogResult closes the dialog and makes ShowDialog return true for the caller.
        DialogResult = true;
    }
}
