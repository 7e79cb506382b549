using System.Globalization;
using System.Windows;

namespace StaffFolio;

/// <summary>
/// Where leave is set up: how a year's leave is handed out and how much of it there is.
/// On the whole page this is the company's own standard - one plan per kind of leave.
/// On one employee's page the same three rows set that one employee's allowance, and
/// leaving a row's amount blank makes that employee use the company standard again.
/// </summary>
public partial class LeaveSetupWindow : Window
{
    private readonly Database _db;
    private readonly Employee? _employee;
    private readonly (string Type, System.Windows.Controls.TextBox Amount,
        System.Windows.Controls.ComboBox Method, System.Windows.Controls.TextBlock Hint)[] _rows;

    /// <summary>The employee the plans belong to, or 0 for the company-wide standard.</summary>
    private long OwnerId => _employee?.Id ?? 0;

    public LeaveSetupWindow(Database db, Employee? employee)
    {
        InitializeComponent();
        _db = db;
        _employee = employee;

        // The rows follow the order of Leave.PaidTypes, and each name must match a plan's
        // LeaveType.
        _rows = new[]
        {
            ("PTO", PtoAmountBox, PtoMethodBox, PtoHint),
            ("Vacation", VacationAmountBox, VacationMethodBox, VacationHint),
            ("Sick", SickAmountBox, SickMethodBox, SickHint),
        };

        string unit = db.GetSetting(Leave.UnitSetting, Leave.Units[0]);
        UnitBox.ItemsSource = Leave.Units;
        UnitBox.SelectedItem = Leave.Units.Contains(unit) ? unit : Leave.Units[0];
        // With no saved work week, the default follows the saved unit: 5 days or 40 hours. The
        // week is stored in the invariant format and shown in the user's own.
        string week = db.GetSetting(Leave.WorkWeekSetting, DefaultWorkWeek(unit));
        WorkWeekBox.Text = decimal.TryParse(week, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal saved)
            ? saved.ToString(CultureInfo.CurrentCulture) : week;

        FmlaPeriodBox.ItemsSource = Leave.FmlaPeriods;
        string period = db.GetSetting(Leave.FmlaPeriodSetting, Leave.FmlaPeriods[0]);
        FmlaPeriodBox.SelectedItem = Leave.FmlaPeriods.Contains(period)
            ? period : Leave.FmlaPeriods[0];

        FullTimeHoursBox.Text = Leave.Number(PartTime.FullTimeHours(db));
        ProRataBox.IsChecked = PartTime.ProRata(db);
        ShowUnit();

        // Used only for the hint on an employee's page, where 1 leaves the standard as it is. A
        // standard of 20 at a proportion of 0.5 shows 10 for this employee's hours.
        decimal proportion = employee is null ? 1 : PartTime.LeaveProportion(
            employee, PartTime.ProRata(db), PartTime.FullTimeHours(db));

        // Owner 0 holds the company plans. ToDictionary throws if one owner has two plans of the
        // same kind.
        var company = db.GetLeavePlans(0).ToDictionary(p => p.LeaveType);
        // On the company page the rows show the company plans themselves.
        var mine = employee is null ? company : db.GetLeavePlans(employee.Id)
            .ToDictionary(p => p.LeaveType);

        foreach (var (type, amount, method, hint) in _rows)
        {
            method.ItemsSource = Leave.Methods;
            mine.TryGetValue(type, out LeavePlan? plan);
            // A plan with no amount shows an empty box, while a stored zero shows as 0.
            amount.Text = plan?.YearlyAmount is decimal yearly ? Leave.Number(yearly) : "";
            // A missing or unknown method falls back to the first one.
            method.SelectedItem = plan is not null && Leave.Methods.Contains(plan.Method)
                ? plan.Method : Leave.Methods[0];
            if (employee is not null)
            {
                hint.Text = company.TryGetValue(type, out LeavePlan? standard)
                    && standard.YearlyAmount is decimal std && std > 0
                    ? $"Company standard: {Leave.Number(std)} {unit} a year"
                        + (proportion < 1 ? "; " + Leave.Number(Math.Round(std * proportion, 2)) + " for this employee's hours" : "")
                    : "Company standard: none set";
            }
        }

        if (employee is null)
        {
            HeadingText.Text = "Standard yearly allowances";
            ExplainText.Text = "Enter how much of each kind of leave an employee is allowed in a "
                + "year. Leave a box empty for a kind of leave your company does not give. "
                + "Any employee's allowance can be changed on their Leave tab.";
        }
        else
        {
            Title = "Leave Allowances";
            CompanyPanel.Visibility = Visibility.Collapsed;
            HeadingText.Text = "Yearly allowances for " + employee.FirstName + " " + employee.LastName;
            ExplainText.Text = "Enter an amount only where this employee's allowance is different from "
                + "the company standard. Leave a box empty to use the company standard.";
        }
    }

    private static string DefaultWorkWeek(string unit) => unit == "hours" ? "40" : "5";

    /// <summary>The unit every leave amount in the program is reckoned in.</summary>
    private string Unit => (string)UnitBox.SelectedItem!;

    private void ShowUnit()
    {
        WorkWeekLabel.Text = "A full work week is this many " + Unit;
        AmountHeading.Text = "Allowance a year (" + Unit + ")";
    }

    private void Unit_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The handler can run while the window is still being built, before the label or a
        // selection exists.
        if (WorkWeekLabel is null || UnitBox.SelectedItem is null)
        {
            return;
        }
        // Switching the unit carries the week along only while it is still the standard one, so
        // a deliberate change is never lost and an untouched default is not left behind.
        string old = Unit == "hours" ? "5" : "40";
        if (WorkWeekBox.Text.Trim() == old)
        {
            WorkWeekBox.Text = DefaultWorkWeek(Unit);
        }
        ShowUnit();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The work week and full-time hours are checked and saved only on the company page, where
        // they are shown.
        decimal workWeek = 0;
        if (_employee is null
            && (!decimal.TryParse(WorkWeekBox.Text.Trim(), NumberStyles.Number,
                    CultureInfo.CurrentCulture, out workWeek) || workWeek <= 0))
        {
            Tell($"Please enter the full work week as a number of {Unit}, for example {DefaultWorkWeek(Unit)}.");
            WorkWeekBox.Focus();
            return;
        }

        decimal fullTime = 0;
        if (_employee is null
            && (!decimal.TryParse(FullTimeHoursBox.Text.Trim(), NumberStyles.Number,
                    CultureInfo.CurrentCulture, out fullTime) || fullTime <= 0 || fullTime > PartTime.MostHoursInAWeek))
        {
            Tell("Please enter the full-time week as a number of hours, for example 40.");
            FullTimeHoursBox.Focus();
            return;
        }

        // Every row is checked before anything is written, so one bad amount saves nothing.
        var plans = new List<LeavePlan>();
        foreach (var (type, amount, method, _) in _rows)
        {
            decimal? yearly = null;
            string typed = amount.Text.Trim();
            if (typed.Length > 0)
            {
                if (!decimal.TryParse(typed, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal value)
                    || value < 0)
                {
                    Tell($"Please enter the {type} allowance as a number, for example 10 or 7.5, or leave it empty.");
                    amount.Focus();
                    return;
                }
                yearly = value;
            }
            // On the company page an empty amount is still saved, with no yearly amount, which
            // Leave.Balances shows as "None set".
            plans.Add(new LeavePlan
            {
                OwnerId = OwnerId,
                LeaveType = type,
                YearlyAmount = yearly,
                Method = (string)method.SelectedItem!,
            });
        }

        foreach (var plan in plans)
        {
            // On one employee's page an empty amount removes the employee's own plan, so the
            // company standard applies to them again.
            if (_employee is not null && plan.YearlyAmount is null)
            {
                _db.DeleteLeavePlan(OwnerId, plan.LeaveType);
            }
            else
            {
                _db.SaveLeavePlan(plan);
            }
        }
        // Company-wide settings are written only from the company page, since the employee page
        // hides them.
        if (_employee is null)
        {
            _db.SetSetting(Leave.UnitSetting, Unit);
            // Written in the invariant format, so the stored text does not depend on the user's
            // decimal separator.
            _db.SetSetting(Leave.WorkWeekSetting, workWeek.ToString(CultureInfo.InvariantCulture));
            _db.SetSetting(Leave.FmlaPeriodSetting, (string)FmlaPeriodBox.SelectedItem!);
            _db.SetSetting(PartTime.FullTimeHoursSetting, fullTime.ToString(CultureInfo.InvariantCulture));
            _db.SetSetting(PartTime.ProRataSetting,
                ProRataBox.IsChecked == true ? "Yes" : "No");
        }
        DialogResult = true;
    }

    private void Tell(string message) =>
        MessageBox.Show(this, message, "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Information);
}
