using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace StaffFolio;

/// <summary>A change to an employee's employment type or weekly hours, from a given date.</summary>
public class HoursChange
{
    public long Id { get; set; }
    public long EmployeeId { get; set; }
    public DateTime EffectiveDate { get; set; } = DateTime.Today;
    public string EmploymentType { get; set; } = "";
    public decimal? Hours { get; set; }
    public string Note { get; set; } = "";

    public string EffectiveDateText => EffectiveDate.ToShortDateString();
    public string TypeText => EmploymentType.Length > 0 ? EmploymentType : "(not set)";
    public string HoursText => Hours is { } h ? Leave.Number(h) : "";
}

/// <summary>
/// Part-time hours, part-time benefits, and part-time leave.
/// </summary>
public static class PartTime
{
    public const string Type = "Part-time";

    public const string FullTimeHoursSetting = "FullTimeHours";
    public const string ProRataSetting = "LeaveProRata";
    public const decimal DefaultFullTimeHours = 40;
    // No week has more hours than this.
    public const decimal MostHoursInAWeek = 168;

    // Benefit statuses.
    public const string NotEnrolled = "Not enrolled";
    public const string NotEligible = "Not eligible";
    public const string Enrolled = "Enrolled";

    public static decimal FullTimeHours(Database db)
    {
        // The value is read with the invariant culture. If it is missing, unparsable, zero or
        // negative, 40 is used.
        return decimal.TryParse(db.GetSetting(FullTimeHoursSetting), NumberStyles.Number,
                   CultureInfo.InvariantCulture, out var h) && h > 0 ? h : DefaultFullTimeHours;
    }

    /// <summary>
    /// Only the exact text "Yes" turns pro-rating on.
    /// </summary>
    public static bool ProRata(Database db) => db.GetSetting(ProRataSetting, "No") == "Yes";

    /// <summary>The share of a full-time schedule someone works, between 0 and 1.</summary>
    public static decimal? Share(Employee e, decimal fullTimeHours)
    {
        // The result is null for anyone not part-time, or with no hours or zero hours, so they
        // count as full share.
        if (e.EmploymentType != Type || e.HoursPerWeek is not { } hours || hours <= 0 || fullTimeHours <= 0)
            return null;
        // The share is capped at 1: 20 of 40 gives 0.5, and 45 of 40 gives 1.
        return Math.Min(1, hours / fullTimeHours);
    }

    public static string Percent(decimal share) =>
        Math.Round(share * 100, 1).ToString("0.#", CultureInfo.CurrentCulture) + "%";

    /// <summary>The share of the yearly leave grant this person gets: 1, or less if pro-rated by hours.</summary>
    public static decimal LeaveProportion(Employee e, bool proRata, decimal fullTimeHours) =>
        proRata ? Share(e, fullTimeHours) ?? 1 : 1;

    /// <summary>
    /// An employee's leave plans: the standard set, pro-rated where asked, with their
    /// own plans for any type replacing the standard one. A standard plan with no
    /// yearly amount is just the means test, which does not scale.
    /// </summary>
    public static Dictionary<string, LeavePlan> PlansFor(IEnumerable<LeavePlan> standard,
        IEnumerable<LeavePlan> own, decimal proportion)
    {
        var result = new Dictionary<string, LeavePlan>();
        // A scaled plan is a new object with OwnerId 0, rounded to 2 places: 15 × 0.5 = 7.5. With
        // proportion 1 or no yearly amount, the standard object itself is reused.
        foreach (var p in standard)
            result[p.LeaveType] = proportion != 1 && p.YearlyAmount is { } y
                ? new LeavePlan { OwnerId = 0, LeaveType = p.LeaveType, Method = p.Method, YearlyAmount = Math.Round(y * proportion, 2) }
                : p;
        // An employee's own plan replaces the standard one and is never scaled.
        foreach (var p in own)
            result[p.LeaveType] = p;
        return result;
    }

    /// <summary>The date of the change that made someone part-time; <c>null</c> if the log says nothing.</summary>
    public static DateTime? Since(IEnumerable<HoursChange> history)
    {
        DateTime? since = null;
        // The walk goes newest first, with Id breaking same-date ties, and stops at the first
        // change that is not part-time. Full-time in Jan, part-time in Mar, part-time in Jun gives
        // Mar. If the newest change is not part-time, the result is null.
        foreach (var c in history.OrderByDescending(c => c.EffectiveDate).ThenByDescending(c => c.Id))
        {
            if (c.EmploymentType != Type) break;
            since = c.EffectiveDate;
        }
        return since;
    }

    /// <summary>
    /// The benefit entries in an employee's own list whose status should follow the
    /// new hours, and the enrolled entries the new hours fall short of.
    ///
    /// <c>standard</c> is the employer's list -- where the thresholds live. <c>own</c>
    /// is what this person has. A benefit with no threshold is not affected.
    ///
    /// Only entries the person already has are returned. Writing the changes is the
    /// window's job, because the window is where somebody can still say no.
    /// </summary>
    public static (List<BenefitChange> Stop, List<BenefitChange> Restore) BenefitChanges(
        IEnumerable<Benefit> standard, IEnumerable<Benefit> own, decimal? hours)
    {
        var stop = new List<BenefitChange>();
        var restore = new List<BenefitChange>();
        if (hours is not { } h) return (stop, restore);

        var thresholds = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (var b in standard)
            if (b.MinHours is { } t) thresholds[b.Name.Trim()] = t;

        foreach (var b in own)
        {
            if (!thresholds.TryGetValue(b.Name.Trim(), out var min)) continue;
            // Hours exactly at the threshold are not below it.
            var below = h < min;
            if (below && b.Status == NotEnrolled)
                stop.Add(new BenefitChange(b, NotEligible, min));
            else if (below && b.Status == Enrolled)
                restore.Add(new BenefitChange(b, Enrolled, min));
            else if (!below && b.Status == NotEligible)
                stop.Add(new BenefitChange(b, NotEnrolled, min));
        }
        return (stop, restore);
    }

    public record BenefitChange(Benefit Benefit, string NewStatus, decimal MinHours);
}
