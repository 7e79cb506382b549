namespace StaffFolio;

/// <summary>
/// The kinds an attendance entry can be, in the order they appear in the year view.
/// </summary>
public static class Attendance
{
    public const string Absence = "Absence";
    public const string Late = "Late arrival";
    public const string LeftEarly = "Left early";
    public const string Note = "Note";

    /// <summary>
    /// This order sets the row order of YearView and the row index each entry is counted in. A new
    /// kind also needs a case in Plural, or its heading shows as "Notes".
    /// </summary>
    public static readonly string[] Kinds =
    {
        Absence, Late, LeftEarly, Note,
    };

    /// <summary>The heading a kind gets in the year view.</summary>
    public static string Plural(string kind) => kind switch
    {
        Absence => "Absences",
        Late => "Late arrivals",
        LeftEarly => "Left early",
        _ => "Notes",
    };

    /// <summary>
    /// All of a year's record, one line per kind, with a count for every month even the
    /// ones nothing happened in, so the months line up across the rows.
    /// </summary>
    public static List<AttendanceLine> YearView(IEnumerable<AttendanceEntry> entries, int year)
    {
        // Every kind gets a line, even with no entries, so the rows stay fixed.
        var lines = Kinds.Select(k => new AttendanceLine { Kind = Plural(k) }).ToList();
        foreach (var entry in entries.Where(x => x.Date.Year == year))
        {
            // The match is exact; an entry whose kind is not in Kinds is left out of every count.
            var row = Array.IndexOf(Kinds, entry.Kind);
            if (row >= 0)
            {
                // Months run 1 to 12 and the array 0 to 11, so a March entry adds to Months[2].
                lines[row].Months[entry.Date.Month - 1]++;
            }
        }
        return lines;
    }

    /// <summary>
    /// The years worth offering as a filter: every year there is any record of, plus
    /// this year and last, so a fresh file still has something to choose.
    /// </summary>
    public static List<int> Years(IEnumerable<AttendanceEntry> entries, DateTime today)
    {
        // Distinct stops this year being listed twice. With records only from three years back,
        // the list is this year, last year, then that year.
        return entries.Select(x => x.Date.Year)
            .Append(today.Year)
            .Append(today.Year - 1)
            .Distinct()
            .OrderByDescending(y => y)
            .ToList();
    }
}

/// <summary>
/// One entry on an employee's attendance record: a day that is not a day worked in
/// the ordinary sense, and what kind of day it was.
/// </summary>
public class AttendanceEntry
{
    public long Id { get; set; }
    public long EmployeeId { get; set; }
    public DateTime Date { get; set; } = DateTime.Today;
    public string Kind { get; set; } = Attendance.Absence;
    public string Note { get; set; } = "";

    /// <summary>The date as it is listed, with the weekday in front of it.</summary>
    public string DateText => Date.ToString("ddd", System.Globalization.CultureInfo.CurrentCulture)
        + "  " + Date.ToShortDateString();
}

/// <summary>
/// One row of the year view: a kind and how often it happened in each month.
/// </summary>
public class AttendanceLine
{
    public string Kind { get; set; } = "";

    /// <summary>The count for each month; January is first.</summary>
    public int[] Months { get; } = new int[12];

    public int Total => Months.Sum();

    /// <summary>The counts as text, one per column, an empty box for nothing.</summary>
    public string[] MonthText => Months.Select(n => n == 0 ? "" : n.ToString()).ToArray();
}
