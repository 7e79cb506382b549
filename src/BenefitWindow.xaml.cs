using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace StaffFolio;

/// <summary>Edit one benefit.<br/>
/// Opened two ways.  From the benefits list it edits the standard benefit list
/// everyone shares.  From an employee's own screen it edits what that
/// particular person has, with an eligibility date and a status such as
/// Eligible or Enrolled.<br/>
/// The same window does both jobs.  A benefit's own Owner says which it is, so
/// there is no second form to keep in step with the first.</summary>
public partial class BenefitWindow : Window
{
    private bool _ready;            // set once the window has been filled in and loaded - see the note in the constructor
    /// <summary>
    /// Set only when the user closes the category drop-down after the window is filled in. It is
    /// cleared when a name maps to a known category. While it is set, an unrecognised name leaves
    /// the category alone instead of resetting it to Other.
    /// </summary>
    private bool _categoryChosenByHand;

    public Benefit Benefit { get; }
    private bool IsStandard => Benefit.OwnerId == 0;      // OwnerId 0 = the standard list

    public BenefitWindow(Benefit benefit)
    {
        InitializeComponent();
        Benefit = benefit;
        Title = IsStandard ? "Standard Benefit" : "Benefit";
        EmployeePanel.Visibility = IsStandard ? Visibility.Collapsed : Visibility.Visible;
        StandardPanel.Visibility = IsStandard ? Visibility.Visible : Visibility.Collapsed;

        NameBox.ItemsSource = Choices.CommonBenefits.Select(b => b.Name).ToList();
        CategoryBox.ItemsSource = Choices.BenefitCategories;
        StatusBox.ItemsSource = Choices.BenefitStatuses;
        CostPerBox.ItemsSource = Choices.CostPeriods;

        NameBox.Text = benefit.Name;
        // A stored category that is not in the list shows as Other, and saving then stores Other.
        // A status that is not in the list falls back to the first status.
        CategoryBox.SelectedItem = Choices.BenefitCategories.Contains(benefit.Category) ? benefit.Category : "Other";
        StatusBox.SelectedItem = Choices.BenefitStatuses.Contains(benefit.Status) ? benefit.Status : Choices.BenefitStatuses[0];
        EligibilityBox.SelectedDate = benefit.EligibilityDate;
        EnrollmentBox.SelectedDate = benefit.EnrollmentDate;
        // An unset waiting period interpolates to an empty string, so the box starts empty rather
        // than showing 0.
        WaitingBox.Text = $"{benefit.WaitingDays}";
        MinHoursBox.Text = benefit.MinHoursText;
        CoverageBox.Text = benefit.Coverage;
        // The cost is shown and parsed with the current culture, so it reads back the same way.
        // For example, 42.5 shows as 42.50.
        EmployerCostBox.Text = benefit.EmployerCost?.ToString("0.00") ?? "";
        EmployeeCostBox.Text = benefit.EmployeeCost?.ToString("0.00") ?? "";
        CostPerBox.SelectedItem = Choices.CostPeriods.Contains(benefit.CostPer) ? benefit.CostPer : Choices.CostPeriods[0];
        NoteBox.Text = benefit.Note;

        // Picking a benefit sets the category; a name that is not recognised
        // leaves it as Other.  Done for someone typing their own name as well.
        NameBox.AddHandler(TextBox.TextChangedEvent,
            new TextChangedEventHandler((_, _) => CategoryFromName()));
        ShowCoverageLabel();

        // A new benefit starts in its name; an existing one in its coverage.
        Loaded += (_, _) =>
        {
            // The editable name box copies its text in when it is first laid out, just before
            // this, so from here on the boxes above are real (see the note below).
            _ready = true;
            (benefit.Id == 0 ? (UIElement)NameBox : CoverageBox).Focus();
        };
    }

    private void Name_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => CategoryFromName();

    // XAML raises SelectionChanged during InitializeComponent - before the constructor
    // has filled the window in or set _ready - so nothing is decided until then,
    // otherwise the category of a benefit being opened would be changed under it.
    private void CategoryFromName()
    {
        if (!_ready) return;
        // Typed text, trimmed, takes precedence. The selected item is used only when nothing is
        // typed.
        string name = ((NameBox.SelectedItem as string) ?? NameBox.Text ?? "").Trim();
        if (NameBox.Text is { } typed && typed.Trim().Length > 0) name = typed.Trim();
        string? category = BenefitsImport.CategoryFor(name);
        // A recognised name takes the category back from a hand choice.
        if (category != null) { _categoryChosenByHand = false; CategoryBox.SelectedItem = category; }
        else if (!_categoryChosenByHand) CategoryBox.SelectedItem = "Other";
        ShowCoverageLabel();
    }

    // Once they pick a category themselves, stop moving it for them.
    private void Category_Chosen(object sender, EventArgs e) { if (_ready) _categoryChosenByHand = true; }

    // Changing the category changes what the coverage line is called.
    private void Category_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => ShowCoverageLabel();

    private void ShowCoverageLabel()
    {
        if (CoverageLabel == null || CategoryBox == null || NameBox == null) return;   // XAML fires this while the window is being built
        CoverageLabel.Text = BenefitsImport.CoverageLabelFor(NameBox.Text ?? "",
            CategoryBox.SelectedItem as string);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        string name = (NameBox.Text ?? "").Trim();
        if (name.Length == 0)
        {
            Tell("Please choose a benefit or type its name.");
            NameBox.Focus();
            return;
        }
        if (!ReadCost(EmployerCostBox, "employer cost", out decimal? employerCost))
            return;
        if (!ReadCost(EmployeeCostBox, "employee cost", out decimal? employeeCost))
            return;

        // The waiting days and the hours are read only for the standard list. An employee's
        // benefit keeps whatever values it already has.
        int? waitingDays = null;
        if (IsStandard && WaitingBox.Text.Trim().Length > 0)
        {
            // 3650 is ten years of 365 days. Zero is allowed and means no wait.
            if (!int.TryParse(WaitingBox.Text.Trim(), out int days) || days < 0 || days > 3650)
            {
                Tell("Please enter the number of days as a whole number, for example 0, 30 or 90, or leave it empty.");
                WaitingBox.Focus();
                return;
            }
            waitingDays = days;
        }
        // The part-time threshold is measured in hours a week, and hours can be fractional.
        decimal? minHours = null;
        if (IsStandard && MinHoursBox.Text.Trim().Length > 0)
        {
            // 168 is 24 × 7, the hours in a week. Zero is refused, and an empty box means there is
            // no threshold.
            if (!(decimal.TryParse(MinHoursBox.Text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out decimal h)
                  && h > 0 && h <= PartTime.MostHoursInAWeek))
            {
                Tell("Please enter the fewest hours a week as a number, for example 30, or leave it empty.");
                MinHoursBox.Focus();
                return;
            }
            minHours = h;
        }
        if (!IsStandard && StatusBox.SelectedItem is string status
            && status == "Enrolled" && EnrollmentBox.SelectedDate is null)
        {
            // Not refused, because an employee may enrol and have the date typed
            // in later - but flagged, because "enrolled" with no date is a gap.
            if (MessageBox.Show(this,
                "The status is Enrolled but there is no enrollment date.\n\nSave it anyway?",
                "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
        }

        // Nothing is written to the benefit until every check has passed. A refused or abandoned
        // save leaves it untouched.
        Benefit.Name           = name;
        Benefit.Category       = CategoryBox.SelectedItem as string;
        Benefit.Coverage       = CoverageBox.Text.Trim();
        Benefit.EmployerCost   = employerCost;
        Benefit.EmployeeCost   = employeeCost;
        // With no cost at all, the period is blanked so that a "per" is never stored without an
        // amount.
        Benefit.CostPer        = employerCost == null && employeeCost == null ? "" : CostPerBox.SelectedItem as string;
        Benefit.Note           = NoteBox.Text.Trim();
        // Each kind writes only its own fields. The other kind's fields are left as they were.
        if (IsStandard)
        {
            Benefit.WaitingDays = waitingDays;
            Benefit.MinHours    = minHours;
        }
        else
        {
            Benefit.Status         = StatusBox.SelectedItem as string;
            Benefit.EligibilityDate = EligibilityBox.SelectedDate;
            Benefit.EnrollmentDate  = EnrollmentBox.SelectedDate;
        }
        DialogResult = true;
    }

    // A cost is optional, but if something is typed it has to be a number -
    // "a bit more than before" is not worth storing as a cost.
    private bool ReadCost(TextBox box, string what, out decimal? cost)
    {
        // Cost is null both for an empty box and for bad input. Only the return value tells them
        // apart.
        cost = null;
        string text = box.Text.Trim();
        if (text.Length == 0)
            return true;
        // Currency style accepts a symbol and thousands separators, so "$1,250.00" gives 1250.00
        // in a US culture. It also accepts "(5)" as -5, which the check then refuses.
        if (decimal.TryParse(text, NumberStyles.Currency, CultureInfo.CurrentCulture, out decimal value) && value >= 0)
        {
            cost = value;
            return true;
        }
        Tell($"Please enter the {what} as a number, for example 125 or 42.50, or leave it empty.");
        box.Focus();
        return false;
    }

    private void Tell(string message) =>
        MessageBox.Show(this, message, "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Information);
}
