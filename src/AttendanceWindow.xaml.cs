/*
 * Edits one attendance entry in a dialog: the constructor loads the entry into the controls, and
 * Save_Click validates them and writes them back into that same object only when they pass, then
 * sets DialogResult true.
 */
using System.Windows;

namespace StaffFolio;

public partial class AttendanceWindow : Window
{
    public AttendanceEntry Entry { get; }

    public AttendanceWindow(AttendanceEntry entry)
    {
        InitializeComponent();
        Entry = entry;

        DateBox.SelectedDate = entry.Date;
        KindBox.ItemsSource = Attendance.Kinds;
        // A kind not in Kinds is shown as Absence, so saving without changing it replaces that
        // kind with Absence.
        KindBox.SelectedItem = Attendance.Kinds.Contains(entry.Kind) ? entry.Kind : Attendance.Absence;
        NoteBox.Text = entry.Note;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (DateBox.SelectedDate is not DateTime date)
        {
            MessageBox.Show(this, "Please choose the date.", "Staff Folio",
                MessageBoxButton.OK, MessageBoxImage.Information);
            DateBox.Focus();
            return;
        }
        var kind = KindBox.SelectedItem as string ?? Attendance.Absence;
        // Only a Note needs text; other kinds may be saved with an empty note.
        if (kind == Attendance.Note && NoteBox.Text.Trim().Length == 0)
        {
            MessageBox.Show(this, "Please type the note.", "Staff Folio",
                MessageBoxButton.OK, MessageBoxImage.Information);
            NoteBox.Focus();
            return;
        }

        Entry.Date = date.Date;
        Entry.Kind = kind;
        Entry.Note = NoteBox.Text.Trim();
        DialogResult = true;
    }
}
