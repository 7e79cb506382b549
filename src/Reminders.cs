using System.Globalization;

namespace StaffFolio;

/// <summary>One row of the reminders tab.</summary>
public class Reminder
{
    public string Kind { get; set; } = "";
    public string Who { get; set; } = "";
    public long? EmployeeId { get; set; }      // null for something that does not concern one employee, like the backup
    public string What { get; set; } = "";
    public string Target { get; set; } = "";   // the page, or "" if there is nowhere it leads
    public DateTime? When { get; set; }        // the date that matters, for sorting and showing
    public string WhenText => When?.ToShortDateString() ?? "";
}

/// <summary>How far ahead each kind of reminder looks.</summary>
public class ReminderSettings
{
    public int ExpiringDays { get; set; } = 60;
    public int ReviewDays { get; set; } = 30;
    public int AnniversaryDays { get; set; } = 14;

    /// <remarks>The kinds switched off in the settings.</remarks>
    public HashSet<string> Off { get; } = [];

    public bool Shows(string kind) => !Off.Contains(kind);
}

/// <summary>What to remind someone about, worked out from the data in the program.</summary>
public static class Reminders
{
    public const string Backup = "Backup";
    public const string Certification = "Certification";
    public const string Review = "Review due";
    public const string Contract = "Contractor contract";
    public const string Onboarding = "Onboarding not finished";
    public const string NoDocuments = "No documents on file";
    public const string Anniversary = "Work anniversary";

    /// <summary>
    /// These names are the stored setting keys. Renaming one loses what was saved under it.
    /// </summary>
    private const string ExpiringSetting = "ReminderDaysExpiring", ReviewSetting = "ReminderDaysReviews", AnniversarySetting = "ReminderDaysAnniversaries", OffSetting = "RemindersOff";

    /// <remarks>A year at most, so a mistyped number cannot turn every anniversary into a reminder.</remarks>
    public const int MostDays = 366;

    public static ReminderSettings Load(Database db)
    {
        // A setting that is missing, not a whole number, negative or above MostDays falls back to
        // the default. With 0, expiring items, reviews and contracts due today or earlier are
        // still shown, and anniversaries only on the day.
        int Days(string name, int fallback) => int.TryParse(db.GetSetting(name, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n is >= 0 and <= MostDays ? n : fallback;
        var defaults = new ReminderSettings();
        var settings = new ReminderSettings
        {
            ExpiringDays = Days(ExpiringSetting, defaults.ExpiringDays),
            ReviewDays = Days(ReviewSetting, defaults.ReviewDays),
            AnniversaryDays = Days(AnniversarySetting, defaults.AnniversaryDays),
        };
        // An empty setting splits into one empty string, which is not a kind and is ignored.
        foreach (var k in db.GetSetting(OffSetting, "").Split('|')) if (Array.IndexOf(Kinds, k) >= 0) settings.Off.Add(k);   // a kind taken out of an older program is forgotten
        return settings;
    }

    public static void Save(Database db, ReminderSettings settings)
    {
        db.SetSetting(ExpiringSetting, settings.ExpiringDays.ToString(CultureInfo.InvariantCulture));
        db.SetSetting(ReviewSetting, settings.ReviewDays.ToString(CultureInfo.InvariantCulture));
        db.SetSetting(AnniversarySetting, settings.AnniversaryDays.ToString(CultureInfo.InvariantCulture));
        // No kind name contains '|', so Load splits them back apart.
        db.SetSetting(OffSetting, string.Join("|", settings.Off));
    }

    public const string ToBackup = "Backup", ToContractors = "Contractors", ToOnboarding = "Onboarding", ToDocuments = "Documents", ToTraining = "Training", ToReviews = "Reviews", ToEmployment = "Employment";

    private static string Name(Employee e) => e.LastName + ", " + e.FirstName;

    /// <summary>Every thing that wants an eye on it, worst first within each kind.</summary>
    /// <param name="withDocuments">The people who have something on file, so the rest can be said nothing has been filed.</param>
    /// <remarks>Pure: a kind switched off in the settings is left out.</remarks>
    public static List<Reminder> Build(ReportData data, ReminderSettings settings, DateTime today, ISet<long> withDocuments,
        bool backupDue, DateTime? lastBackup)
    {
        today = today.Date;
        var reminders = new List<Reminder>();
        var left = Choices.Statuses[^1];
        // The last status in Choices.Statuses is taken as having left. Such employees get no
        // reminders, and their records, checklists and anniversaries are skipped through this
        // lookup. ToDictionary throws on a duplicate Id.
        var people = data.Employees.Where(e => e.Status != left).ToDictionary(e => e.Id);

        if (backupDue && settings.Shows(Backup)) reminders.Add(new Reminder
        {
            Kind = Backup, Who = "This company", Target = ToBackup,
            When = lastBackup,
            What = lastBackup is null ? "This company has never been backed up." : "The month-end backup has not been made. Last backup shown.",
        });

        // Training whose expiration date has passed or is coming up.
        if (settings.Shows(Certification))
        {
            var limit = today.AddDays(settings.ExpiringDays);
            // There is no lower bound, so training that expired long ago keeps appearing. The
            // window uses the same ExpiringDays as contracts.
            foreach (var record in data.Records.Where(x => x.Kind == HrRecord.Training && x.Date2 is { } to && to <= limit))
            {
                if (people.TryGetValue(record.EmployeeId, out var person))
                    reminders.Add(new Reminder
                    {
                        Kind = Certification, Who = Name(person), EmployeeId = person.Id, Target = ToTraining,
                        When = record.Date2, What = $"{record.Title}: {(record.Date2!.Value < today ? "expired" : "expires")} {DueText(record.Date2!.Value, today)}",
                    });
            }
        }

        // The newest review holds the next date; older reviews are history.
        if (settings.Shows(Review))
        {
            var limit = today.AddDays(settings.ReviewDays);
            // Reviews with no date are left out, because they cannot be placed as newest.
            foreach (var review in data.Records.Where(x => x.Kind == HrRecord.Review && x.Date is not null)
                .GroupBy(x => x.EmployeeId))
            {
                // Only the newest review's next date counts. If that review leaves it empty, there
                // is no reminder, even when an older review set one.
                var next = review.OrderByDescending(x => x.Date).First().Date2;
                if (next is null || next.Value > limit) continue;
                if (!people.TryGetValue(review.Key, out var person)) continue;
                reminders.Add(new Reminder
                {
                    Kind = Review, Who = Name(person), EmployeeId = person.Id, Target = ToReviews,
                    When = next, What = "Next review " + (next.Value < today ? "was due" : "is due") + " " + DueText(next.Value, today),
                });
            }
        }

        // A contract date is not a rule the way a certificate's is: some renew, some do not. Only the ones that have ended or are due are shown, with
        // nothing promised about what happens.
        if (settings.Shows(Contract))
        {
            var limit = today.AddDays(settings.ExpiringDays);
            // Only contractors in the first status of Contractors.Statuses are shown. Ended
            // contracts stay until that status changes.
            foreach (var c in data.Contractors.Where(c => c.Status == Contractors.Statuses[0] && c.EndDate is { } to && to <= limit))
                reminders.Add(new Reminder
                {
                    Kind = Contract, Who = c.DisplayName + " (contractor)", Target = ToContractors, When = c.EndDate,
                    What = "Contract " + (c.EndDate!.Value < today ? "ended" : "ends") + " " + DueText(c.EndDate!.Value, today),
                });
        }

        // One reminder lists what is left of the onboarding checklist. Someone with no rows has the whole standard list left; one whose rows are
        // all completed has finished it.
        if (settings.Shows(Onboarding))
        {
            var lists = data.Checklist.ToLookup(c => c.EmployeeId);
            foreach (var person in people.Values)
            {
                // A person with any checklist rows is judged only by those rows. The standard list
                // applies only when there are none.
                var unfinished = lists.Contains(person.Id)
                    ? lists[person.Id].Where(c => c.DateCompleted is null).Select(c => c.Name).ToList()
                    : Choices.StandardChecklist.ToList();
                if (unfinished.Count > 0) reminders.Add(new Reminder
                {
                    Kind = Onboarding, Who = Name(person), EmployeeId = person.Id, Target = ToOnboarding,
                    What = "Not yet completed: " + string.Join(", ", unfinished),
                });
            }
        }

        // The attachments are not in the report data, so the caller says who has any.
        if (settings.Shows(NoDocuments))
            foreach (var person in people.Values.Where(e => !withDocuments.Contains(e.Id)))
                reminders.Add(new Reminder { Kind = NoDocuments, Who = Name(person), EmployeeId = person.Id, Target = ToDocuments, What = "No documents have been added to this employee's file." });

        // The next anniversary of the hire date, when it falls within the days set.
        if (settings.Shows(Anniversary))
            foreach (var person in people.Values.Where(e => e.HireDate is not null))
            {
                var hire = person.HireDate!.Value;
                var next = Reports.NextAnniversary(hire, today);
                if ((next - today).Days > settings.AnniversaryDays) continue;
                // This is the year of the coming anniversary minus the hire year, the number of
                // years completed on that day.
                var years = next.Year - hire.Year;
                reminders.Add(new Reminder
                {
                    Kind = Anniversary, Who = Name(person), EmployeeId = person.Id, Target = ToEmployment, When = next,
                    What = $"{years} year{(years == 1 ? "" : "s")} with the company, {DueText(next, today)}",
                });
            }

        // The backup first, then by date with those that have none last, then by kind and name.
        return reminders.OrderBy(r => r.Kind != Backup).ThenBy(r => r.Kind == Backup || r.When is null).ThenBy(r => r.When)
            .ThenBy(r => Array.IndexOf(Kinds, r.Kind)).ThenBy(r => r.Who, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>The wording of a date, and whether it has come and gone.</summary>
    private static string DueText(DateTime due, DateTime today)
    {
        // Both sides are already at midnight. A due date 3 days back reads "3 days ago", and 1 day
        // ahead reads "tomorrow".
        var days = (due.Date - today).Days;
        return days < 0 ? (days == -1 ? "1 day ago" : $"{-days} days ago") : days == 0 ? "today" : days == 1 ? "tomorrow" : $"in {days} days";
    }

    /// <summary>
    /// This order is the tie-break when sorting, and the list of names Load accepts for
    /// switched-off kinds.
    /// </summary>
    public static readonly string[] Kinds = [Backup, Certification, Review, Contract, Onboarding, NoDocuments, Anniversary];
}
