/*
 * Edits one HoursChange in place. The fields start from its values, and only a Save that passes
 * every check writes them back and closes with DialogResult true.
 */
using System.Globalization;
using System.Windows;

namespace StaffFolio;

/// <summary>Keeps, or edits, one line of a staff member's page for the hours a week and the type of employment.</summary>
public partial class HoursChangeWindow : Window
{
    public HoursChange Change { get; }

    public HoursChangeWindow(HoursChange change)
    {
        InitializeComponent();
        Change = change;

        TypeBox.ItemsSource = Choices.EmploymentTypes;
        // Only a stored type found among the choices is selected; any other type starts the box on
        // "" instead.
        TypeBox.SelectedItem = Choices.EmploymentTypes.Contains(change.EmploymentType) ? change.EmploymentType : "";
        DateBox.SelectedDate = change.EffectiveDate;
        HoursBox.Text = change.HoursText;
        NoteBox.Text = change.Note;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!DateBox.SelectedDate.HasValue)
        {
            Tell("Please choose the effective date.");
            return;
        }
        decimal? hours = null;
        var hoursText = HoursBox.Text.Trim();
        if (hoursText.Length > 0)
        {
            // The number is parsed in the user's culture, so the decimal separator follows their
            // settings; zero, negatives and anything over PartTime.MostHoursInAWeek are refused.
            if (!decimal.TryParse(hoursText, NumberStyles.Number, CultureInfo.CurrentCulture, out var parsed) || parsed <= 0 || parsed > PartTime.MostHoursInAWeek)
            {
                Tell("Please enter the hours a week as a number, for example 20 or 37.5, or leave it empty.");
                HoursBox.Focus();
                return;
            }
            hours = parsed;
        }
        var type = (TypeBox.SelectedItem as string) ?? "";
        // Either part may be left blank, but not both.
        if (type.Length == 0 && hours is null)
        {
            Tell("Please choose the employment type or enter the hours a week.");
            return;
        }
        // Nothing is written to Change until every check has passed, so a refused edit leaves it
        // as it was.
        Change.EffectiveDate = DateBox.SelectedDate.Value;
        Change.EmploymentType = type;
        Change.Hours = hours;
        Change.Note = NoteBox.Text.Trim();
        DialogResult = true;
    }

    private void Tell(string message) => MessageBox.Show(this, message, "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Information);
}
