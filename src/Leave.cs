using System.Globalization;

namespace StaffFolio;

/// <summary>
/// Annual leave: yearly allowances, leave taken, and the FMLA. Everything here is a pure
/// calculation from the leave-plan and leave-entry tables - no database in sight - so the
/// arithmetic can be read on its own.
/// </summary>
public static class Leave
{
    /// <summary>The fixed kind of leave the Family and Medical Leave Act gives.</summary>
    public const string Fmla = "FMLA";

    /// <summary>The settings that belong to all of leave: the unit and the work week.</summary>
    public const string UnitSetting = "LeaveUnit";
    public const string WorkWeekSetting = "LeaveWorkWeek";

    /// <summary>How the 12 weeks of FMLA are counted. The choice is the employer's own.</summary>
    public const string FmlaPeriodSetting = "FmlaPeriod";

    /// <summary>The two ways of reckoning the 12 FMLA weeks.</summary>
    public static readonly string[] FmlaPeriods =
    {
        "Calendar year", "The 12 months before today",
    };

    /// <summary>The kinds of paid leave a company usually keeps, in the order they are worked out.</summary>
    public static readonly string[] PaidTypes = { "PTO", "Vacation", "Sick" };

    /// <summary>
    /// The ways of handing leave out over the year.
    /// </summary>
    public static readonly string[] Methods =
    {
        "All at the start of the year",
        "A twelfth at the end of each month",
    };

    /// <summary>The two units a company reckons leave in. One unit is used throughout.</summary>
    public static readonly string[] Units = { "days", "hours" };

    /// <summary>
    /// Formats a leave figure with at most two decimals and no trailing zeros.
    /// </summary>
    public static string Number(decimal amount) =>
        amount.ToString("0.##", CultureInfo.CurrentCulture);

    /// <summary>
    /// The date a year's balance is reckoned up to: today for this year, 31 December for an
    /// earlier year, and 1 January for a year that has not begun.
    /// </summary>
    public static DateTime AsOf(int year, DateTime today)
    {
        // Only the date part of today is used, so a balance does not change during the day.
        if (year == today.Year)
        {
            return today.Date;
        }
        // A past year is reckoned in full. A year not yet begun stands at 1 January, so monthly
        // leave in it comes to nothing yet.
        return year < today.Year ? new DateTime(year, 12, 31) : new DateTime(year, 1, 1);
    }

    /// <summary>
    /// How much of a year's allowance has been handed out as at a date. A new employee's
    /// leave is counted from their hire date, not from the start of the year.
    /// </summary>
    public static decimal Accrued(LeavePlan? plan, DateTime? hireDate, int year, DateTime asOf,
        DateTime? separationDate = null)
    {
        // No plan, no amount, or an amount of zero or less gives no leave at all.
        if (plan?.YearlyAmount is not decimal amount || amount <= 0)
        {
            return 0;
        }

        // An employee who has left accrues nothing in the years after they left, and
        // nothing past their last day in the year they left.
        if (separationDate is { } last)
        {
            if (last.Year < year)
            {
                return 0;
            }
            if (last.Date < asOf)
            {
                asOf = last.Date;
            }
        }

        DateTime starts = new(year, 1, 1);
        if (hireDate is DateTime hired && hired.Date > starts)
        {
            starts = hired.Date;
        }
        // Someone hired after this year, or after the as-of date, has been handed nothing yet.
        if (starts.Year > year || starts > asOf)
        {
            return 0;
        }

        // Both methods count from the start month, and a start part-way through a month counts
        // that whole month. All at once: hired 15 March gives 10 months. Monthly: a month counts
        // once its last day is on or before asOf, so hired in March with asOf 31 May gives 3. Any
        // method but the first is treated as monthly.
        int months = plan.Method == Methods[0]
            ? 12 - starts.Month + 1
            : Enumerable.Range(starts.Month, 12 - starts.Month + 1)
                .Count(m => new DateTime(year, m, DateTime.DaysInMonth(year, m)) <= asOf);

        // Rounded to two places with decimal.Round's default banker's rounding. For example, 10 a
        // year over 10 months is 8.333..., which gives 8.33.
        return decimal.Round(amount * months / 12, 2);
    }

    /// <summary>The lines of the leave page: what the employee is allowed, taken and left.</summary>
    public static List<LeaveBalance> Balances(IReadOnlyDictionary<string, LeavePlan> plans,
        IEnumerable<LeaveEntry> entries, DateTime? hireDate, int year, DateTime today, string unit,
        DateTime? separationDate = null)
    {
        // An entry belongs to the year of its first day, even if it runs into the next year.
        List<LeaveEntry> mine = entries.Where(e => e.StartDate.Year == year).ToList();
        DateTime asOf = AsOf(year, today);

        List<LeaveBalance> lines = new();
        foreach (string type in PaidTypes)
        {
            // A kind with no plan still gets a line, showing "None set", with only its adjustments
            // less what was taken.
            plans.TryGetValue(type, out LeavePlan? plan);
            decimal accrued = Accrued(plan, hireDate, year, asOf, separationDate);
            decimal adjusted = mine.Where(e => e.LeaveType == type && e.Kind == LeaveEntry.Adjustment)
                .Sum(e => e.Amount);
            decimal taken = mine.Where(e => e.LeaveType == type && e.Kind == LeaveEntry.Taken)
                .Sum(e => e.Amount);
            // Remaining can go below zero when more was taken than earned.
            decimal remaining = accrued + adjusted - taken;

            lines.Add(new LeaveBalance
            {
                LeaveType = type,
                Allowance = plan?.YearlyAmount is decimal yearly && yearly > 0
                    ? $"{Number(yearly)} {unit} a year" : "None set",
                Accrued = Number(accrued),
                Adjustments = adjusted > 0 ? $"+{Number(adjusted)}" : Number(adjusted),
                Used = Number(taken),
                Remaining = Number(remaining),
                RemainingAmount = remaining,
            });
        }
        return lines;
    }

    /// <summary>
    /// The FMLA position for a calendar year, or for the twelve months up to today when
    /// <paramref name="rolling"/> is set. Unpaid FMLA and paid leave marked as counting as
    /// FMLA both use up the 12 weeks of <paramref name="workWeek"/>; the paid part is also
    /// totalled as leave running alongside.
    /// </summary>
    public static FmlaBalance FmlaFor(IEnumerable<LeaveEntry> entries, int year, DateTime today,
        decimal workWeek, bool rolling)
    {
        // Only taken leave counts, so adjustments never use up FMLA weeks.
        var taken = entries.Where(e => e.Kind == LeaveEntry.Taken
            && (e.LeaveType == Fmla || e.CountsAsFmla));

        // Rolling runs from just after this day a year ago up to today. On 10 June, a start on 10
        // June last year is out and one on 11 June is in. The year argument is then ignored.
        taken = rolling
            ? taken.Where(e => e.StartDate > today.AddYears(-1) && e.StartDate <= today)
            : taken.Where(e => e.StartDate.Year == year);

        List<LeaveEntry> mine = taken.ToList();
        // Twelve work weeks, for example 60 with a 5-day week or 480 with a 40-hour week.
        decimal allowance = 12 * workWeek;
        decimal used = mine.Sum(e => e.Amount);
        decimal alongside = mine.Where(e => e.LeaveType != Fmla).Sum(e => e.Amount);
        // Remaining is not floored at zero and goes negative once more than twelve weeks are used.
        return new FmlaBalance(allowance, used, alongside, allowance - used, workWeek);
    }
}
