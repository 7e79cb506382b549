/*
 * Dialog that loads one Injury into its fields and checks the input when Save is clicked. Only if
 * every check passes does it write the trimmed values back into that same Injury object and close
 * with a true result. The caller reads the edited object from Entry, and cancelling leaves the
 * object as it was passed in.
 */
using System.Windows;
using System.Windows.Controls;

namespace StaffFolio;

// One entry, or one being written.
public partial class InjuryWindow : Window
{
    public Injury Entry { get; }

    public InjuryWindow(Injury entry, List<Employee> employees, IEnumerable<string> outcomesUsed)
    {
        InitializeComponent();
        Entry = entry;

        CaseBox.Text = entry.CaseNumber;
        DateBox.SelectedDate = entry.InjuryDate;
        PersonBox.ItemsSource = employees;
        PersonBox.SelectedItem = employees.FirstOrDefault(e => e.Id == entry.EmployeeId);
        // An entry with no matching employee, or no employee at all, shows its stored name as free
        // text.
        if (PersonBox.SelectedItem == null) PersonBox.Text = entry.PersonName;

        JobBox.Text = entry.JobTitle;
        LocationBox.Text = entry.Location;
        DescriptionBox.Text = entry.Description;
        BodyBox.Text = entry.BodyPart;

        // Suggestions drop empty outcomes, merge ones that differ only in letter case, and are
        // then sorted.
        OutcomeBox.ItemsSource = outcomesUsed.Where(o => o.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(o => o).ToList();
        OutcomeBox.Text = entry.Outcome;

        // A blank box stands for no recorded days, not zero.
        AwayBox.Text = entry.DaysAway?.ToString() ?? "";
        RestrictedBox.Text = entry.DaysRestricted?.ToString() ?? "";
        NoteBox.Text = entry.Note;
    }

    private void Person_LostFocus(object sender, RoutedEventArgs e)
    {
        // Fills the job title from the chosen employee only when it is still empty, so a typed
        // title is kept.
        if (PersonBox.SelectedItem is Employee e2 && JobBox.Text.Trim().Length == 0) JobBox.Text = e2.Position;
    }

    /// <summary>
    /// Empty text gives true with null, and a whole number of zero or more gives true with that
    /// number. Text such as -3 or 2.5 gives false.
    /// </summary>
    private static bool ReadDays(string text, out int? days)
    {
        days = null;
        text = text.Trim();
        if (text.Length == 0) return true;
        if (int.TryParse(text, out int n) && n >= 0) { days = n; return true; }
        return false;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        string person = PersonBox.Text.Trim();
        // Checks run in order, and the first failure stops the save and moves focus to that field.
        if (DateBox.SelectedDate is not { } date) { Tell("Please choose the date.", DateBox); return; }
        if (person.Length == 0) { Tell("Please choose the employee, or type the person's name.", PersonBox); return; }
        if (DescriptionBox.Text.Trim().Length == 0) { Tell("Please type what happened.", DescriptionBox); return; }
        if (!ReadDays(AwayBox.Text, out int? away)) { Tell("Please enter the days away from work as a whole number, or leave it empty.", AwayBox); return; }
        if (!ReadDays(RestrictedBox.Text, out int? restricted)) { Tell("Please enter the days on restricted work as a whole number, or leave it empty.", RestrictedBox); return; }

        // The case number is typed, not looked up, and a name that is not in the register is left as it was written.
        var typed = PersonBox.SelectedItem as Employee;
        // The employee link is kept only when the box text still equals the selected employee's
        // display name, so picking someone and then retyping the name leaves an unlinked entry.
        Entry.EmployeeId = typed?.DisplayName == person ? typed.Id : null;
        Entry.PersonName = person;
        Entry.CaseNumber = CaseBox.Text.Trim();
        // Drops any time of day from the picked date.
        Entry.InjuryDate = date.Date;
        Entry.JobTitle = JobBox.Text.Trim();
        Entry.Location = LocationBox.Text.Trim();
        Entry.Description = DescriptionBox.Text.Trim();
        Entry.BodyPart = BodyBox.Text.Trim();
        Entry.Outcome = OutcomeBox.Text.Trim();
        Entry.DaysAway = away;
        Entry.DaysRestricted = restricted;
        Entry.Note = NoteBox.Text.Trim();
        DialogResult = true;
    }

    private void Tell(string message, UIElement focus)
    {
        System.Windows.MessageBox.Show(this, message, "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Information);
        focus.Focus();
    }
}
