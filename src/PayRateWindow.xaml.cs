/*
 * A dialog that edits the PayRate it is given in place: the constructor copies its fields into the
 * controls, and Save_Click writes them back and sets a true dialog result only when a date is
 * chosen and the amount parses.
 */
namespace StaffFolio;

using System.Globalization;
using System.Windows;

/// <summary>A pay rate and the day it took effect.</summary>
public partial class PayRateWindow : Window
{
    /// <summary>The rate being added or changed.</summary>
    public PayRate PayRate { get; }

    /// <summary>Shows a pay rate to add or change.</summary>
    public PayRateWindow(PayRate payRate)
    {
        this.InitializeComponent();
        this.PayRate = payRate;
        this.TypeBox.ItemsSource = Choices.PayTypes;
        // A stored pay type that is not in Choices.PayTypes falls back to the first choice.
        this.TypeBox.SelectedItem = Choices.PayTypes.Contains(payRate.PayType) ? payRate.PayType : Choices.PayTypes[0];
        this.DateBox.SelectedDate = payRate.EffectiveDate;
        // An Id of 0 leaves the amount blank; otherwise 22.5 shows as 22.50, with up to four
        // decimals.
        this.AmountBox.Text = payRate.Id == 0 ? "" : payRate.Amount.ToString("0.00##");
        this.NoteBox.Text = payRate.Note;
        this.Loaded += (_, _) => this.AmountBox.Focus();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (this.DateBox.SelectedDate is null) { this.Tell("Please choose the effective date."); return; }
        // Currency style accepts the current culture's currency symbol and group separators; a
        // negative result is rejected.
        if (!decimal.TryParse(this.AmountBox.Text.Trim(), NumberStyles.Currency, CultureInfo.CurrentCulture, out decimal amount)
            || amount < 0)
        {
            this.Tell("Please enter the pay rate as a number, for example 22.50 or 58000.");
            this.AmountBox.Focus();
            return;
        }
        // Nothing is written to PayRate until every check passes, so cancelling leaves it
        // unchanged.
        this.PayRate.EffectiveDate = this.DateBox.SelectedDate.Value;
        this.PayRate.Amount = amount;
        this.PayRate.PayType = (string)this.TypeBox.SelectedItem;
        this.PayRate.Note = this.NoteBox.Text.Trim();
        this.DialogResult = true;
    }

    private void Tell(string message) =>
        MessageBox.Show(this, message, "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Information);
}
