/*
 * Edits one employee's separation record in a dialog. The constructor copies the given Separation
 * into the controls, and Save writes the controls back into that same object and closes with a
 * true dialog result, so the caller's object changes only when Save gets past its check.
 */
using System.Windows;

namespace StaffFolio;

public partial class SeparationWindow : Window
{
    public Separation Separation { get; }

    public SeparationWindow(Separation separation, string employeeName)
    {
        InitializeComponent();
        Separation = separation;

        ExplainText.Text = "Record " + employeeName + " leaving the company. Leave stops building up " +
            "after the separation date.";

        TypeBox.ItemsSource = HrRecords.SeparationTypes;
        RehireBox.ItemsSource = HrRecords.RehireChoices;

        SeparationDateBox.SelectedDate = separation.SeparationDate;
        TypeBox.Text = separation.Type;
        NoticeDateBox.SelectedDate = separation.NoticeDate;
        LastDayBox.SelectedDate = separation.LastDayWorked;
        FinalPayBox.SelectedDate = separation.FinalPayDate;
        ExitInterviewBox.SelectedDate = separation.ExitInterviewDate;
        // A stored rehire value that is not one of the offered choices is shown as the blank entry
        // rather than kept.
        RehireBox.SelectedItem = HrRecords.RehireChoices.Contains(separation.Rehire) ? separation.Rehire : "";
        ReasonBox.Text = separation.Reason;
        NoteBox.Text = separation.Note;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The separation date is the only required field, and without it nothing is written back.
        if (SeparationDateBox.SelectedDate is null)
        {
            MessageBox.Show(this, "Please choose the separation date.", "Staff Folio",
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        Separation.SeparationDate = SeparationDateBox.SelectedDate.Value;
        Separation.Type = (TypeBox.Text ?? "").Trim();
        Separation.NoticeDate = NoticeDateBox.SelectedDate;
        Separation.LastDayWorked = LastDayBox.SelectedDate;
        Separation.FinalPayDate = FinalPayBox.SelectedDate;
        Separation.ExitInterviewDate = ExitInterviewBox.SelectedDate;
        // Choosing nothing stores an empty string, not null.
        Separation.Rehire = RehireBox.SelectedItem as string ?? "";
        Separation.Reason = ReasonBox.Text.Trim();
        Separation.Note = NoteBox.Text.Trim();
        DialogResult = true;
    }
}
