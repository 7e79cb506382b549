/*
 * A dialog that edits the LeaveEntry it is given. The constructor sets up the fields for an
 * adjustment or for leave taken, then fills them from the entry. Save_Click checks the dates and
 * the amount before it writes anything back into that same Entry object and sets DialogResult, so
 * a failed check leaves the entry as it was. The caller then reads the result from Entry.
 */
using System.Globalization;
using System.Windows;

namespace StaffFolio;

/// <summary>
/// Adds or changes one leave entry: a stretch of leave that was taken or booked, or an
/// adjustment that corrects a balance. What is asked for depends on which it is.
/// </summary>
public partial class LeaveEntryWindow : Window
{
    /// <summary>The choice in the kind-of-leave list that records unpaid FMLA.</summary>
    private const string UnpaidFmla = "FMLA (unpaid)";

    public LeaveEntry Entry { get; }
    private readonly string _unit;

    public LeaveEntryWindow(LeaveEntry entry, string unit)
    {
        InitializeComponent();
        Entry = entry;
        _unit = unit;

        if (IsAdjustment)
        {
            Title = "Leave Adjustment";
            ExplainText.Text = "An adjustment adds to or takes away from a balance, for example "
                + "leave carried over from last year. To take leave away, type a minus sign in "
                + "front of the amount.";
            TypeBox.ItemsSource = Leave.PaidTypes;
            FirstDayLabel.Text = "Date *";
            EndPanel.Visibility = Visibility.Collapsed;
            FmlaBox.Visibility = Visibility.Collapsed;
            AmountLabel.Text = "Amount in " + unit + " *  (for example 3 or -1.5)";
        }
        else
        {
            ExplainText.Text = "Record time off the employee has taken or has booked. "
                + "The leave counts in the year of its first day.";
            // Only taken leave offers the unpaid FMLA choice. Save_Click stores it as the type
            // Leave.Fmla.
            TypeBox.ItemsSource = Leave.PaidTypes.Append(UnpaidFmla).ToList();
            AmountLabel.Text = "Amount in " + unit + " *";
        }

        // An entry of type Leave.Fmla shows as the unpaid FMLA choice. Any type outside the paid
        // list falls back to the first paid type, PTO.
        TypeBox.SelectedItem = entry.LeaveType == Leave.Fmla ? UnpaidFmla
            : Leave.PaidTypes.Contains(entry.LeaveType) ? entry.LeaveType : Leave.PaidTypes[0];
        StartBox.SelectedDate = entry.StartDate;
        EndBox.SelectedDate = entry.EndDate;
        // A new entry (Id 0) shows an empty box rather than 0.
        AmountBox.Text = entry.Id == 0 ? "" : Leave.Number(entry.Amount);
        FmlaBox.IsChecked = entry.CountsAsFmla;
        NoteBox.Text = entry.Note;

        Loaded += (_, _) => AmountBox.Focus();
    }

    private bool IsAdjustment => Entry.Kind == LeaveEntry.Adjustment;

    /// <summary>
    /// The counts-as-FMLA box is hidden for unpaid FMLA, which is FMLA already, and on an
    /// adjustment, which has no FMLA to count against.
    /// </summary>
    private void Type_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The selection can change while the window is still being built, before FmlaBox is set.
        // On an adjustment the box stays collapsed.
        if (FmlaBox is null || IsAdjustment)
        {
            return;
        }
        FmlaBox.Visibility = (TypeBox.SelectedItem as string) == UnpaidFmla
            ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (StartBox.SelectedDate is not DateTime first)
        {
            Tell("Please choose the date.");
            return;
        }
        // The last day is optional, so it is compared only when one is chosen.
        if (!IsAdjustment && EndBox.SelectedDate is DateTime last && last < first)
        {
            Tell("The last day is before the first day. Please check the dates.");
            return;
        }

        bool negativeAllowed = IsAdjustment;
        // Zero is never accepted. For example, -1.5 passes for an adjustment but is rejected for
        // leave taken.
        if (!decimal.TryParse(AmountBox.Text.Trim(), NumberStyles.Number,
                CultureInfo.CurrentCulture, out decimal amount)
            || amount == 0 || (!negativeAllowed && amount < 0))
        {
            Tell(IsAdjustment
                ? $"Please enter the amount in {_unit} as a number, for example 3 or -1.5."
                : $"Please enter the amount in {_unit} as a number above zero, for example 1 or 2.5.");
            AmountBox.Focus();
            return;
        }

        // The constructor always selects an item, so the list is never empty here.
        string kind = (TypeBox.SelectedItem as string)!;
        bool unpaidFmla = kind == UnpaidFmla;

        Entry.LeaveType = unpaidFmla ? Leave.Fmla : kind;
        Entry.StartDate = StartBox.SelectedDate!.Value;
        // Adjustments keep no end date.
        Entry.EndDate = IsAdjustment ? null : EndBox.SelectedDate;
        Entry.Amount = amount;
        // Only paid leave taken with the box ticked is marked, and Leave.FmlaFor counts that
        // against the 12 weeks.
        Entry.CountsAsFmla = !IsAdjustment && !unpaidFmla && FmlaBox.IsChecked == true;
        Entry.Note = NoteBox.Text.Trim();
        DialogResult = true;
    }

    private void Tell(string message) =>
        MessageBox.Show(this, message, "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Information);
}
