/*
 * Edits one checklist line in place: the constructor copies the item's name, completion date and
 * note into the boxes, and Save writes them back onto the same object and closes with DialogResult
 * true. The done tick and the date picker are kept in step, so a tick turns the date on and fills
 * in today, and clearing it empties the date. Standard lines show their name read-only on a grey
 * background.
 */
using System.Windows;

namespace StaffFolio;

/// <summary>Add, or change, one line on the onboarding or offboarding checklist.
/// Item.IsStandard says which are the standard lines, whose names must not be changed.</summary>
public partial class ChecklistItemWindow : Window
{
    public ChecklistItem Item { get; }

    public ChecklistItemWindow(ChecklistItem item)
    {
        InitializeComponent();
        Item = item;

        NameBox.Text = item.Name;
        NameBox.IsReadOnly = item.IsStandard;
        if (item.IsStandard)
            NameBox.Background = System.Windows.Media.Brushes.WhiteSmoke;

        DateBox.SelectedDate = item.DateCompleted;
        // An item counts as done exactly when it has a completion date; there is no separate
        // stored flag.
        DoneBox.IsChecked = item.DateCompleted.HasValue;
        DateBox.IsEnabled = item.DateCompleted.HasValue;
        NoteBox.Text = item.Note;

        Loaded += (_, _) =>
        {
            if (item.Id == 0)
                NameBox.Focus();
        };
    }

    private void DoneBox_Changed(object sender, RoutedEventArgs e)
    {
        bool done = DoneBox.IsChecked == true;
        DateBox.IsEnabled = done;
        if (done && DateBox.SelectedDate is null)
            DateBox.SelectedDate = DateTime.Today;
        // Unticking throws the date away, so ticking again starts over at today rather than at the
        // earlier date.
        if (!done)
            DateBox.SelectedDate = null;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (NameBox.Text.Trim().Length == 0)
        {
            Tell("Please enter a name for this item.");
            NameBox.Focus();
            return;
        }
        if (DoneBox.IsChecked == true && DateBox.SelectedDate is null)
        {
            Tell("Please choose the date completed.");
            return;
        }
        Item.Name          = NameBox.Text.Trim();
        Item.DateCompleted = DoneBox.IsChecked == true ? DateBox.SelectedDate : null;
        Item.Note          = NoteBox.Text.Trim();
        DialogResult = true;
    }

    private void Tell(string message) =>
        MessageBox.Show(this, message, "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Information);
}
