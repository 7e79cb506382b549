namespace StaffFolio;

/// One entry in the workplace-injury log: the company's own record of a reportable
/// injury or illness, in its own words. These are the fields the OSHA 300 form asks
/// for, held one record per entry. Mutable (has setters) because the editor binds
/// straight to one.
/// EmployeeId is nullable because the person need not be on the team's list: a visitor,
/// a contractor, or someone since let go is still the person the injury happened to, and
/// the log must say so without inventing them as staff.
public class Injury
{
    public long Id { get; set; }
    public long? EmployeeId { get; set; }
    public string CaseNumber { get; set; } = "";

    public string PersonName { get; set; } = "";

    public string JobTitle { get; set; } = "";
    public DateTime InjuryDate { get; set; } = DateTime.Today;

    /// The injury date as a short date, for the log's list.
    public string DateText => InjuryDate.ToShortDateString();

    public int? DaysAway { get; set; }

    public int? DaysRestricted { get; set; }
    public string Description { get; set; } = "";
    public string BodyPart { get; set; } = "";

    public string Outcome { get; set; } = "";

    /// Where the person was, in words.
    public string Location { get; set; } = "";

    public string Note { get; set; } = "";
}

/// Workplace-injury-log arithmetic with no widget in it: what number a new entry
/// takes, which years the log has, and the printed log for one year.
public static class Injuries
{
    /// <summary>
    /// The next case number for the year: one past the highest number already used in
    /// that year's entries, as "year-NN". Entries are picked by the injury's own date;
    /// a case number that does not start with the year counts as 0.
    /// </summary>
    public static string NextCaseNumber(IEnumerable<Injury> all, int year)
    {
        // Entries are picked by the injury's date, not by the prefix of their case number. For
        // 2024 with "2024-03" and "2024-07", the next number is "2024-08". With no entries,
        // DefaultIfEmpty gives 0 and the result is "2024-01".
        var taken = all.Where(x => x.InjuryDate.Year == year)
            .Select(x =>
            {
                if (!x.CaseNumber.StartsWith(year.ToString() + "-")) return 0;
                // The text after "year-" must parse as a whole integer. A tail such as "03a"
                // counts as 0.
                var tail = x.CaseNumber[(year.ToString().Length + 1)..];
                return int.TryParse(tail, out var n) ? n : 0;
            })
            .DefaultIfEmpty(0).Max();
        // The "00" format pads to two digits. Above 99 the number simply grows, as in "2024-100".
        return $"{year}-{taken + 1:00}";
    }

    /// Every year the log has an entry in, newest first, with the current year kept in
    /// the list whether or not anything has been written in it yet: a blank log should
    /// still show what year it is open in, rather than a list of entries that stops short
    /// of today.
    public static List<int> Years(IEnumerable<Injury> all, DateTime today)
    {
        // The current year is added before Distinct, so it appears exactly once whether or not it
        // has entries.
        return all.Select(x => x.InjuryDate.Year)
            .Append(today.Year)
            .Distinct()
            .OrderByDescending(y => y)
            .ToList();
    }

    public static Report YearLog(IEnumerable<Injury> all, int year, string companyName)
    {
        // Case numbers sort as text, which orders correctly while every number in the year has the
        // same digit count.
        var rows = all.Where(x => x.InjuryDate.Year == year)
            .OrderBy(x => x.InjuryDate).ThenBy(x => x.CaseNumber).ToList();

        var report = new Report
        {
            Title = $"Workplace injury log, {year}",
            Subtitle = companyName + "   ·   printed " + DateTime.Today.ToLongDateString(),
            Columns = ["Case", "Date", "Person", "Job title", "Where it happened", "What happened",
                       "Injury or illness", "Outcome", "Days away from work", "Days on restricted work"],
        };
        // The order of these values must match Columns one for one.
        foreach (var x in rows)
            report.Rows.Add([x.CaseNumber, x.InjuryDate, x.PersonName, x.JobTitle, x.Location,
                           x.Description, x.BodyPart, x.Outcome, x.DaysAway, x.DaysRestricted]);
        // Empty day counts add nothing to the totals.
        report.Note = $"{rows.Count} {(rows.Count == 1 ? "entry" : "entries")}. " +
            $"Days away from work: {rows.Sum(x => x.DaysAway ?? 0)}. " +
            $"Days on restricted work: {rows.Sum(x => x.DaysRestricted ?? 0)}. " +
            "This is the company's own record, as entered. It is confidential.";
        return report;
    }
}
