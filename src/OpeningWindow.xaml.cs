/*
 * Fills an editable dialog from the given Opening and, on Save, writes the trimmed values back
 * into that same object, then sets DialogResult to true to close the window. If Save is never
 * accepted, the Opening is left unchanged.
 */
using System.Linq;
using System.Windows;

namespace StaffFolio;

/// <summary>Edit one vacant position. The position and department feed a person hired for this
/// opening, so they are where the two agree: pick what has been used before or type a new one.</summary>
public partial class OpeningWindow : Window {
    public Opening Opening { get; }
    public OpeningWindow(Opening opening, System.Collections.Generic.IEnumerable<string> positions,
        System.Collections.Generic.IEnumerable<string> departments) {
        InitializeComponent();
        Opening = opening;
        TitleBox.ItemsSource = positions.ToList();
        TitleBox.Text = opening.Title;
        DepartmentBox.ItemsSource = departments.ToList();
        DepartmentBox.Text = opening.Department;
        StatusBox.ItemsSource = Applicants.OpeningStatuses;
        // A status missing from Applicants.OpeningStatuses, such as an empty one, is shown as
        // Applicants.Open, so saving replaces it.
        StatusBox.SelectedItem = Applicants.OpeningStatuses.Contains(opening.Status) ? opening.Status : Applicants.Open;
        OpenedBox.SelectedDate = opening.DateOpened;
        ClosedBox.SelectedDate = opening.DateClosed;
        NoteBox.Text = opening.Note;
    }
    void Save_Click(object sender, RoutedEventArgs e) {
        // Whitespace-only text counts as empty, and no field is written until both boxes pass.
        if (TitleBox.Text.Trim().Length == 0 || DepartmentBox.Text.Trim().Length == 0) {
            MessageBox.Show(this, "Please enter the position and the department. A person hired for this opening starts with them.",
                "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        Opening.Title = TitleBox.Text.Trim();
        Opening.Department = DepartmentBox.Text.Trim();
        // With no status selected, the opening is saved as Applicants.Open.
        Opening.Status = StatusBox.SelectedItem as string ?? Applicants.Open;
        Opening.DateOpened = OpenedBox.SelectedDate;
        Opening.DateClosed = ClosedBox.SelectedDate;
        Opening.Note = NoteBox.Text.Trim();
        DialogResult = true;
    }
}
