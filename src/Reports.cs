/*
 * Turns the employee, contractor, leave, benefit, attendance, checklist and record data in a
 * ReportData into one titled table for a chosen report name, department filter and day. Build
 * narrows employees to the department, sorts them by last and first name, and drops anyone whose
 * status is the last entry in Choices.Statuses. It then hands off to a per-report branch or helper
 * that sets the columns, rows and note. For most reports, each row is passed through result.For
 * with the employee id. AddCustomColumns then runs last and widens rows that have an employee with
 * that employee's custom field values. Departments supplies the department choices, and
 * AllDepartments and NoDepartment are the two special values Build understands.
 */
namespace StaffFolio;

/// <summary>
/// Builds the company reports: typed rows, with the employee each row is about when there is one.
/// </summary>
public static class Reports
{
    public const string EmployeeList   = "Employee list";
    public const string Headcount      = "Headcount";
    public const string PartTimeList   = "Part-time employees";
    public const string Anniversaries  = "Work anniversaries";
    public const string Expiring       = "Expiring items";
    public const string LeaveBalances  = "Leave balances";
    public const string BenefitsCost   = "Benefits cost";
    public const string MissingDocuments = "Missing documents";
    public const string NotAssigned    = "No department or position";
    public const string ContractorList = "Independent contractors";
    public const string AttendanceReport = "Attendance";
    public const string JobCategories  = "Workforce by job category";

    /// <summary>
    /// The order reports are offered in, which differs from the order of the constants above; each
    /// of the twelve report names appears once.
    /// </summary>
    public static readonly string[] All =
    {
        EmployeeList, Headcount, JobCategories, PartTimeList, Anniversaries, Expiring, LeaveBalances,
        AttendanceReport, BenefitsCost, MissingDocuments, NotAssigned, ContractorList
    };

    /// <summary>
    /// Special filter values: InDepartment and ActiveContractors read AllDepartments as no filter
    /// and NoDepartment as a blank department, never as real department names.
    /// </summary>
    public const string AllDepartments = "All departments";
    public const string NoDepartment   = "(No department)";

    /// <summary>What "Expiring items" means by nearby: certifications, reviews and contracts end.</summary>
    public const int ExpiringWithinDays = 90;

    /// <summary>
    /// Taken as the status of people who have left: Build drops employees with it from every report
    /// except the employee list.
    /// </summary>
    static readonly string Left = Choices.Statuses[^1];

    static readonly string[] EmployeeListColumns =
    {
        "Employee", "Employee number", "Position", "Department", "Hire date", "Status", "Type",
        "Hours a week", "Classification"
    };

    /// <summary>What one report is about, for the screen.</summary>
    public static string Describe(string report) => report switch
    {
        EmployeeList      => "Everyone on file, with position, department, hire date and status.",
        Headcount         => "How many current employees are in each department.",
        PartTimeList      => "Current part-time employees, with their scheduled hours, when they became part-time and their yearly leave allowances.",
        Anniversaries     => "Each current employee's next work anniversary, soonest first.",
        Expiring          => $"Certifications that have expired or expire in the next {ExpiringWithinDays} days, and reviews due and contractor contracts ending in that time.",
        LeaveBalances     => "Leave remaining this year for each current employee, and FMLA used.",
        BenefitsCost      => "What the benefits employees are enrolled in cost, exactly as the costs were entered.",
        MissingDocuments  => "Onboarding items not yet completed for each current employee.",
        NotAssigned       => "Current employees with no department or no position on file.",
        JobCategories     => "How many current employees are in each job category, as you entered the "
                             + "categories on the Employment tab.",
        AttendanceReport  => "How many absences, late arrivals, early departures and notes each "
                             + "current employee has this year.",
        ContractorList    => "Active independent contractors, with their contract dates and onboarding "
                             + "items not yet completed.",
        _                 => "",
    };

    /// <summary>Departments to choose from, with no single department first.</summary>
    public static List<string> Departments(IEnumerable<Employee> employees,
                                             IEnumerable<Contractor>? contractors = null)
    {
        // The no-filter choice always comes first, ahead of the sorted real departments.
        var list = new List<string> { AllDepartments };
        // Merges employee and contractor departments, drops blanks and removes case-only
        // duplicates, keeping the first spelling seen. For example, "Sales", "sales", "" and
        // contractor "Ops" give All departments, Ops, Sales, then (No department).
        list.AddRange(employees.Select(e => e.Department)
                               .Concat((contractors ?? []).Select(c => c.Department))
                               .Where(d => d.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
                               .OrderBy(d => d, StringComparer.OrdinalIgnoreCase));
        // Only a blank employee department adds the (No department) choice; a contractor with a
        // blank department does not.
        if (employees.Any(e => e.Department.Length == 0)) list.Add(NoDepartment);
        return list;
    }

    static bool InDepartment(Employee e, string department) => department switch
    {
        AllDepartments => true,
        NoDepartment   => e.Department.Length == 0,
        _              => string.Equals(e.Department, department, StringComparison.OrdinalIgnoreCase),
    };

    static string Name(Employee e) => $"{e.LastName}, {e.FirstName}";

    /// <summary>A column name for each custom field, marked as custom where it repeats one of the report's columns.</summary>
    static List<string> CustomColumnNames(string[] standard, ReportData data) =>
        data.CustomFields.Select(f => standard.Contains(f.Name, StringComparer.OrdinalIgnoreCase)
                                          ? f.Name + " (custom)" : f.Name).ToList();

    /// <summary>Appends a column for each custom field to a report whose rows are about employees;
    /// the employee list adds its own.</summary>
    static void AddCustomColumns(Report result, ReportData data, string report)
    {
        // Skipped for the employee list, which builds its custom columns itself. Also skipped when
        // there are no custom fields, or when EmployeeOf finds an employee for none of the rows,
        // as with totals-only reports.
        if (report == EmployeeList || data.CustomFields.Count == 0
            || !result.Rows.Any(r => result.EmployeeOf(r) is not null)) return;
        // Remembers the width before widening, so the copy below knows where the custom cells
        // begin.
        int withoutCustom = result.Columns.Length;
        // Names are checked against the columns already present, so a field called "Department"
        // becomes "Department (custom)" instead of a second "Department".
        var customColumns = CustomColumnNames(result.Columns, data);
        result.Columns = result.Columns.Concat(customColumns).ToArray();
        foreach (var label in customColumns) result.OptionalColumns.Add(label);
        for (int i = 0; i < result.Rows.Count; i++)
        {
            var row = result.Rows[i];
            // Each row is rebuilt at the new width. Cells past the original columns stay null
            // unless filled from the employee's custom values.
            var grown = new object[result.Columns.Length];
            Array.Copy(row, grown, System.Math.Min(row.Length, withoutCustom));
            // Rows with no employee, or an employee with no stored custom values, keep nulls in
            // every custom cell. A field the employee has no value for is passed to ForReport as
            // the dictionary default.
            if (result.EmployeeOf(row) is { } id && data.CustomValues.TryGetValue(id, out var custom))
                for (int c = 0; c < data.CustomFields.Count; c++)
                    grown[withoutCustom + c] = CustomFields.ForReport(data.CustomFields[c],
                        custom.GetValueOrDefault(data.CustomFields[c].Id));
            result.Rows[i] = grown;
        }
    }

    /// <summary>Builds one report for one department, or for all of them, as of a day.</summary>
    public static Report Build(string report, ReportData data, string department, DateTime today)
    {
        // Dropping the time lets date comparisons and the (due - today).Days counts in the helpers
        // work in whole days.
        today = today.Date;
        // Sorted so reports list employees alphabetically.
        var inDepartment = data.Employees
            .Where(e => InDepartment(e, department))
            .OrderBy(e => e.LastName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(e => e.FirstName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Current staff drive every report except the employee list, which lists everyone in the
        // department, including those who left.
        var current = inDepartment.Where(e => e.Status != Left).ToList();

        // The subtitle shows the department filter value as given, so it can read "All
        // departments" or "(No department)".
        var result = new Report { Title = report, Subtitle = $"{department}   ·   as of {today.ToLongDateString()}" };
        switch (report)
        {
            case EmployeeList:
                // The standard employee-list columns come first, then one column per custom field.
                // When the result has no columns yet, names are checked against
                // EmployeeListColumns to mark repeats as custom.
                result.Columns = EmployeeListColumns.Concat(CustomColumnNames(
                    result.Columns.Length == 0 ? EmployeeListColumns : result.Columns, data)).ToArray();
                foreach (var e in inDepartment)
                {
                    // custom stays null when the employee has no stored values, and custom?. then
                    // passes null for every field.
                    data.CustomValues.TryGetValue(e.Id, out var custom);
                    result.Rows.Add(new object[]
                    {
                        Name(e), e.EmployeeNumber, e.Position, e.Department, e.HireDate, e.Status,
                        e.EmploymentType, e.HoursPerWeek, e.Classification
                    }.Concat(data.CustomFields.Select(f => CustomFields.ForReport(f, custom?.GetValueOrDefault(f.Id)))).ToArray());
                }
                break;

            case Headcount:
                BuildHeadcount(result, current);
                break;

            case PartTimeList:
                BuildPartTime(result, data, current);
                break;

            case JobCategories:
                result.Columns = new[] { "Job category", "Employees", "Full-time", "Part-time",
                                         "Other or not set" };
                // Groups by the trimmed category, ignoring case, and puts blanks under "(No job
                // category)". That group sorts last because false orders before true; the others
                // are alphabetical.
                var categories = current
                    .GroupBy(e => e.JobCategory.Trim().Length > 0 ? e.JobCategory.Trim()
                        : "(No job category)", StringComparer.OrdinalIgnoreCase)
                    .OrderBy(g => g.Key == "(No job category)")
                    .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                foreach (var group in categories) result.Rows.Add(CategoryCounts(group.Key, group.ToList()));
                // A Total row is added unless there is exactly one group, so no current employees
                // still gives a single Total row of zeros.
                if (categories.Count != 1)
                    result.Rows.Add(CategoryCounts("Total", current));
                result.Note = "Counts of current employees only. The categories are the ones "
                              + "your company entered; Staff Folio does not assign them.";
                break;

            case Anniversaries:
                result.Columns = new[] { "Employee", "Position", "Department", "Hire date", "Next anniversary", "Years" };
                var upcoming = new List<(DateTime when, object[] row)>();
                foreach (var e in current)
                {
                    // Employees without a hire date get no row, as the note says.
                    if (e.HireDate is not DateTime hired) continue;
                    var next = NextAnniversary(hired, today);
                    // Years counts the anniversary being reached. For example, hired 2019-06-15
                    // with today 2024-06-20 gives next 2025-06-15 and Years 6.
                    upcoming.Add((next, result.For(e.Id, new object[] { Name(e), e.Position, e.Department, hired, next, next.Year - hired.Year })));
                }
                // Sorted by the next anniversary date; OrderBy is stable, so people sharing a date
                // stay in name order.
                result.Rows.AddRange(upcoming.OrderBy(x => x.when).Select(x => x.row));
                result.Note = "Employees with no hire date on file are left out.";
                break;

            case Expiring:
                BuildExpiring(result, data, current, today, department);
                break;

            case LeaveBalances:
                BuildLeave(result, data, current, today);
                break;

            case BenefitsCost:
                BuildBenefits(result, data, current);
                break;

            case AttendanceReport:
                result.Columns = new[] { "Employee", "Position", "Department" }
                    .Concat(Attendance.Kinds.Select(Attendance.Plural)).Append("Latest entry").ToArray();
                // Only entries dated in today's calendar year count, including any dated later in
                // that year.
                var attendance = data.Attendance.Where(x => x.Date.Year == today.Year).ToLookup(x => x.EmployeeId);
                // Employees with no entries this year are left out instead of showing a row of
                // zeros.
                foreach (var e in current.Where(e => attendance.Contains(e.Id)))
                {
                    var entries = attendance[e.Id].ToList();
                    // One count per Attendance.Kinds entry, in the same order as the column
                    // headers built from that list. The last cell is the newest entry date.
                    result.Rows.Add(result.For(e.Id, new object[] { Name(e), e.Position, e.Department }
                        .Concat(Attendance.Kinds.Select(k => (object)entries.Count(x => x.Kind == k)))
                        .Append(entries.Max(x => x.Date)).ToArray()));
                }
                result.Note = $"Entries dated in {today.Year}. Employees with no entries this year are left out.";
                break;

            case MissingDocuments:
                result.Columns = new[] { "Employee", "Position", "Department", "Hire date", "Not yet completed" };
                // The lookup groups checklist items by employee, so an employee with no items can
                // be told apart from one whose items are all done.
                var checklist = data.Checklist.ToLookup(c => c.EmployeeId);
                foreach (var e in current)
                {
                    var missing = checklist.Contains(e.Id)
                        // An employee with no items on file still has the whole standard checklist to do.
                        ? checklist[e.Id].Where(c => c.DateCompleted is null).Select(c => c.Name).ToList()
                        : Choices.StandardChecklist.ToList();
                    // Employees with every item completed get no row.
                    if (missing.Count > 0)
                        result.Rows.Add(result.For(e.Id, new object[] { Name(e), e.Position, e.Department, e.HireDate, string.Join(", ", missing) }));
                }
                break;

            case ContractorList:
                result.Columns = new[] { "Contractor", "Business", "Services", "Department",
                                         "Contract start", "Contract end", "Not yet completed" };
                // Unlike missing documents, each active contractor gets a row even when nothing is
                // outstanding; the last cell is then empty.
                var contractorItems = data.ContractorItems.ToLookup(i => i.ContractorId);
                foreach (var c in ActiveContractors(data, department))
                {
                    var missing = contractorItems.Contains(c.Id)
                        ? contractorItems[c.Id].Where(i => i.DateCompleted is null).Select(i => i.Name).ToList()
                        : Contractors.StandardChecklist.ToList();
                    // Contractor rows do not go through result.For, so they carry no employee.
                    result.Rows.Add(new object[] { c.Name, c.Business, c.Services, c.Department,
                                                    c.StartDate, c.EndDate, string.Join(", ", missing) });
                }
                result.Note = "Contractors with the status \"Ended\" are left out.";
                break;

            case NotAssigned:
                result.Columns = new[] { "Employee", "Position", "Department", "Hire date", "Missing" };
                // Flags a blank department, a blank position, or both, and names which one is
                // missing in the last cell.
                foreach (var e in current.Where(e => e.Department.Length == 0 || e.Position.Length == 0))
                    result.Rows.Add(result.For(e.Id, new object[] { Name(e), e.Position, e.Department, e.HireDate,
                        e.Department.Length == 0 && e.Position.Length == 0 ? "Department and position" :
                        e.Department.Length == 0 ? "Department" : "Position" }));
                break;
        }
        // Runs after every branch, so custom columns always sit to the right of the report's own
        // columns.
        AddCustomColumns(result, data, report);
        return result;
    }

    /// <summary>
    /// Active means the first entry of Contractors.Statuses. The department test mirrors
    /// InDepartment, so Expiring and the contractor list filter contractors the same way as
    /// employees.
    /// </summary>
    static List<Contractor> ActiveContractors(ReportData data, string department) =>
        data.Contractors.Where(c => c.Status == Contractors.Statuses[0]
            && (department == AllDepartments
                || (department == NoDepartment ? c.Department.Length == 0
                    : string.Equals(c.Department, department, StringComparison.OrdinalIgnoreCase))))
            .ToList();

    /// <summary>The next anniversary of a hire date; on February 29, in a year without one, is taken as February 28.</summary>
    public static DateTime NextAnniversary(DateTime hired, DateTime today)
    {
        // Clamps the day to the target month's length, so a February 29 hire gives February 28 in
        // 2023.
        DateTime In(int year) => new(year, hired.Month, Math.Min(hired.Day, DateTime.DaysInMonth(year, hired.Month)));
        // Starting no earlier than the year after hiring means a recent or future hire date yields
        // the first anniversary. For example, hired 2024-03-01 with today 2024-01-10 gives
        // 2025-03-01.
        var year = Math.Max(today.Year, hired.Year + 1);
        var anniversary = In(year);
        // An anniversary falling on today itself is kept, not pushed to next year.
        return anniversary < today ? In(year + 1) : anniversary;
    }

    static void BuildHeadcount(Report result, List<Employee> current)
    {
        // Active and On leave count the first two entries of Choices.Statuses; the employment-type
        // columns split the same people by type.
        result.Columns = new[] { "Department", "Current employees", "Active", "On leave", "Full-time", "Part-time", "Other or not set" };
        // Same grouping and ordering as job categories: case-insensitive, blank departments under
        // (No department) and sorted last.
        var groups = current.GroupBy(e => e.Department.Length == 0 ? NoDepartment : e.Department, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key == NoDepartment).ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var group in groups) result.Rows.Add(DepartmentCounts(group.Key, group.ToList()));
        // A Total row appears unless there is exactly one department group, so an empty result
        // still gets a zero Total.
        if (groups.Count != 1)
            result.Rows.Add(DepartmentCounts("Total", current));
        result.Note = $"Employees with the status \"{Left}\" are not counted.";
    }

    /// <summary>The standard plans in force for one employee: the company's own (scaled to part-time hours)
    /// unless they have their own length of that kind.</summary>
    static Dictionary<string, LeavePlan> PlansFor(ReportData data, Employee e,
        List<LeavePlan> standard, ILookup<long, LeavePlan> own) =>
        PartTime.PlansFor(standard, own[e.Id], PartTime.LeaveProportion(e, data.LeaveProRata, data.FullTimeHours));

    static void BuildPartTime(Report result, ReportData data, List<Employee> current)
    {
        // The leave unit is captured once so every allowance column header names the same unit.
        var unit = data.LeaveUnit;
        result.Columns = new[] { "Employee", "Position", "Department", "Hire date", "Hours a week",
            "Share of full-time", "Part-time since" }
            .Concat(Leave.PaidTypes.Select(t => $"{t} a year ({unit})")).ToArray();
        // OwnerId 0 marks the company-wide plans; every other plan is grouped by the employee id
        // it belongs to.
        var standard = data.LeavePlans.Where(p => p.OwnerId == 0).ToList();
        var own = data.LeavePlans.Where(p => p.OwnerId != 0).ToLookup(p => p.OwnerId);
        var changes = data.HoursHistory.ToLookup(h => h.EmployeeId);
        // Only current employees whose type equals PartTime.Type are listed.
        foreach (var e in current.Where(e => e.EmploymentType == PartTime.Type))
        {
            var plans = PlansFor(data, e, standard, own);
            var row = new List<object> { Name(e), e.Position, e.Department, e.HireDate, e.HoursPerWeek,
                PartTime.Share(e, data.FullTimeHours) is { } share ? PartTime.Percent(share) : "",
                PartTime.Since(changes[e.Id]) };
            // One cell per paid leave type in column order. A missing plan, a missing amount or a
            // zero amount leaves the cell empty.
            row.AddRange(Leave.PaidTypes.Select<string, object?>(t =>
                plans.TryGetValue(t, out var plan) && plan.YearlyAmount is { } amount && amount > 0 ? amount : null));
            result.Rows.Add(result.For(e.Id, row.ToArray()));
        }
        // The note states the full-time week used for the share column and whether allowances were
        // scaled.
        result.Note = $"A full-time week is {Leave.Number(data.FullTimeHours)} hours. "
            + (data.LeaveProRata
                ? "Standard leave allowances are reduced in proportion to scheduled hours; an allowance entered for one employee is shown as entered."
                : "Leave allowances are not reduced for part-time employees (see Company Settings, Leave Allowances).")
            + " Employees with no scheduled hours on file show an empty \"Hours a week\".";
    }

    static void BuildExpiring(Report result, ReportData data, List<Employee> current, DateTime today, string department)
    {
        result.Columns = new[] { "Employee", "Department", "Item", "Kind", "Date", "Status" };
        // Keyed only by current employees in the chosen department, so records belonging to anyone
        // else are skipped below.
        var byId = current.ToDictionary(e => e.Id);
        var limit = today.AddDays(ExpiringWithinDays);
        var rows = new List<(DateTime when, object[] row)>();

        // Certifications have no lower bound, so one that expired long ago is still listed
        // alongside those due within 90 days.
        foreach (var r in data.Records.Where(r => r.Kind == HrRecord.Training && r.Date2 is not null && r.Date2 <= limit))
            if (byId.TryGetValue(r.EmployeeId, out var e) && r.Date2 is DateTime expires)
                rows.Add((expires, result.For(e.Id, new object[] { Name(e), e.Department, r.Title, "Certification", expires, HrRecords.ExpiryText(expires, today) })));

        // Only each employee's most recent review by Date counts, and its Date2 is taken as the
        // due date for the next one.
        foreach (var group in data.Records.Where(r => r.Kind == HrRecord.Review && r.Date is not null).GroupBy(r => r.EmployeeId))
        {
            if (!byId.TryGetValue(group.Key, out var e)) continue;
            var latest = group.OrderByDescending(r => r.Date).First();
            // A latest review with no due date, or one due after the window, adds nothing.
            if (latest.Date2 is not DateTime due || due > limit) continue;
            var days = (due - today).Days;
            // Past due dates read "Overdue". For example, 1 day gives "Due in 1 day" and 5 gives
            // "Due in 5 days".
            var status = days < 0 ? "Overdue" : days == 0 ? "Due today" : $"Due in {days} day{(days == 1 ? "" : "s")}";
            rows.Add((due, result.For(e.Id, new object[] { Name(e), e.Department, "Performance review", "Review", due, status })));
        }

        // Contract ends use the same window and wording pattern, with "Ended" for dates already
        // past.
        foreach (var contractor in ActiveContractors(data, department))
            if (contractor.EndDate is DateTime ends && ends <= limit)
            {
                var days = (ends - today).Days;
                var status = days < 0 ? "Ended" : days == 0 ? "Ends today" : $"Ends in {days} day{(days == 1 ? "" : "s")}";
                rows.Add((ends, new object[] { $"{contractor.DisplayName} (contractor)", contractor.Department,
                    "Contract", "Contractor contract", ends, status }));
            }

        // All three kinds of item are merged into one list by date; ties keep the order
        // certifications, reviews, contracts.
        result.Rows.AddRange(rows.OrderBy(x => x.when).Select(x => x.row));
    }

    static void BuildLeave(Report result, ReportData data, List<Employee> current, DateTime today)
    {
        var unit = data.LeaveUnit;
        // Columns are Employee, Department, one remaining column per paid type, then FMLA used and
        // remaining.
        result.Columns = Leave.PaidTypes.Select(t => $"{t} remaining ({unit})")
            .Prepend("Department").Prepend("Employee")
            .Append($"FMLA used ({unit})").Append($"FMLA remaining ({unit})").ToArray();
        // Same split of company-wide and per-employee plans as the part-time report, so both
        // reports scale allowances the same way.
        var standard = data.LeavePlans.Where(p => p.OwnerId == 0).ToList();
        var own = data.LeavePlans.Where(p => p.OwnerId != 0).ToLookup(p => p.OwnerId);
        var leave = data.LeaveEntries.ToLookup(x => x.EmployeeId);
        foreach (var e in current)
        {
            var plans = PlansFor(data, e, standard, own);
            var entries = leave[e.Id].ToList();
            // A separation date, when on file, is passed to the balance calculation; otherwise it
            // receives null.
            var separation = data.SeparationDates.TryGetValue(e.Id, out var s) ? (DateTime?)s : null;
            // Balances are for today's calendar year as of today, and their items are written in
            // order under the paid-type columns.
            var balances = Leave.Balances(plans, entries, e.HireDate, today.Year, today, unit, separation);
            var fmla = Leave.FmlaFor(entries, today.Year, today, data.WorkWeek, data.FmlaRolling);
            var row = new List<object> { Name(e), e.Department };
            // Only the remaining amount of each balance is shown.
            row.AddRange(balances.Select(b => (object)b.RemainingAmount));
            row.Add(fmla.Used); row.Add(fmla.Remaining);
            result.Rows.Add(result.For(e.Id, row.ToArray()));
        }
        result.Note = $"Balances for {today.Year}. FMLA is counted over {(data.FmlaRolling ? "the 12 months before today" : "the calendar year")}."
                      + (data.LeaveProRata ? " Part-time employees' standard allowances are reduced in proportion to their scheduled hours." : "");
    }

    static void BuildBenefits(Report result, ReportData data, List<Employee> current)
    {
        result.Columns = new[] { "Benefit", "Category", "Cost is", "Employees enrolled", "Employer cost", "Employee cost" };
        // Indexes 4 and 5 are the Employer cost and Employee cost columns.
        result.MoneyColumns.Add(4);
        result.MoneyColumns.Add(5);
        var ids = current.Select(e => e.Id).ToHashSet();
        // Only "Enrolled" benefits belonging to current employees in the department are counted.
        var enrolled = data.Benefits.Where(b => b.Status == "Enrolled" && ids.Contains(b.OwnerId)).ToList();
        // Benefits group by trimmed, lower-cased name plus cost period, so "Dental " and "dental"
        // with the same period share one row. Name and category shown come from the first benefit
        // in the group.
        foreach (var group in enrolled.GroupBy(b => (Name: b.Name.Trim().ToLowerInvariant(), b.CostPer)).OrderBy(g => g.First().Category).ThenBy(g => g.First().Name, StringComparer.OrdinalIgnoreCase).ThenBy(g => g.Key.CostPer))
            result.Rows.Add(new object[] { group.First().Name, group.First().Category, group.Key.CostPer.Length == 0 ? "(not set)" : group.Key.CostPer, group.Count(), group.Sum(b => b.EmployerCost ?? 0), group.Sum(b => b.EmployeeCost ?? 0) });
        // Totals are kept per cost period, so costs entered per different periods are never added
        // together. The enrolled count here is the number of different employees.
        foreach (var group in enrolled.GroupBy(b => b.CostPer).OrderBy(g => g.Key))
            result.Rows.Add(new object[] { "Total " + (group.Key.Length == 0 ? "(cost period not set)" : group.Key),
                "", "", group.Select(b => b.OwnerId).Distinct().Count(), group.Sum(b => b.EmployerCost ?? 0), group.Sum(b => b.EmployeeCost ?? 0) });
        result.Note = "Only benefits with the status \"Enrolled\" are counted. In the total lines, "
            + "\"Employees enrolled\" is the number of different employees.";
    }

    /// <summary>
    /// The last cell counts every type that is neither "Full-time" nor "Part-time", blanks
    /// included, so the three type counts add up to the group size.
    /// </summary>
    internal static object[] CategoryCounts(string label, List<Employee> group) => new object[] { label, group.Count, group.Count(e => e.EmploymentType == "Full-time"), group.Count(e => e.EmploymentType == "Part-time"), group.Count(e => e.EmploymentType is not ("Full-time" or "Part-time")) };

    /// <summary>
    /// Same type split as CategoryCounts, plus counts for the first two entries of
    /// Choices.Statuses, shown as Active and On leave.
    /// </summary>
    internal static object[] DepartmentCounts(string label, List<Employee> group) => new object[] { label, group.Count, group.Count(e => e.Status == Choices.Statuses[0]), group.Count(e => e.Status == Choices.Statuses[1]), group.Count(e => e.EmploymentType == "Full-time"), group.Count(e => e.EmploymentType == "Part-time"), group.Count(e => e.EmploymentType is not ("Full-time" or "Part-time")) };
}
