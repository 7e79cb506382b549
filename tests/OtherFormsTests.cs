/*
 * Checks the fillable forms other than the new-hire one. Each is created with an employee's name,
 * read back with Read, and turned into data: a leave entry, changed details, or a matching review
 * and employee. The "sf_" names are the form's box names.
 */
using Xunit;

namespace StaffFolio.Tests;

public class OtherFormsTests
{
    /// <summary>
    /// Shared by every test, and passed to Create for each form made.
    /// </summary>
    static readonly Company Acme = new() { Name = "Acme", HrEmail = "hr@acme.test" };

    /// <summary>A form of this kind, filled in with the name and the given boxes, read back.</summary>
    static OtherForms.Answers Returned(TestFolder folder, string kind, params (string Box, string Value)[] boxes)
    {
        var path = folder.File(OtherForms.FileName(kind) + ".pdf");
        // A copy, so the given boxes can be added to or overwrite the name values.
        var values = new Dictionary<string, string>(OtherForms.NameValues(new Employee { FirstName = "Ann", LastName = "Smith" }));
        foreach (var (box, value) in boxes) values[box] = value;
        // "days" is the unit passed when the form is made; the first test passes "hours".
        OtherForms.Create(kind, path, Acme, "days", values);
        // Read returns null for a PDF that is not one of these forms, so the ! holds only for
        // forms made by Create.
        return OtherForms.Read(path)!;
    }

    [Fact]
    public void EachKindIsShownInTheInboxByKindAndName()
    {
        using var folder = new TestFolder();
        foreach (var kind in OtherForms.Kinds)
        {
            var path = folder.File(kind + ".pdf");
            OtherForms.Create(kind, path, Acme, "hours", OtherForms.NameValues(new Employee { FirstName = "Ann", LastName = "Smith" }));

            var look = IncomingForms.Look(path);
            // Look must name every kind and person and allow import, since a name was filled in.
            Assert.Equal((kind, "Ann Smith", true), (look.Kind, look.Who, look.CanImport));
        }
    }

    [Fact]
    public void TimeOffRequestBecomesLeaveTaken()
    {
        using var folder = new TestFolder();
        var answers = Returned(folder, "Time-off request", ("sf_leave_type", "vacation"), ("sf_amount", "2"),
            ("sf_first_day", "12/21/2026"), ("sf_last_day", "12/22/2026"), ("sf_note", "Family visit"));

        // The entry gets employee id 7. "vacation" becomes "Vacation", and the entry is recorded
        // as leave taken.
        var (entry, issues) = OtherForms.ToLeaveEntry(answers, 7);

        Assert.Empty(issues);
        Assert.Equal((7L, "Vacation", LeaveEntry.Taken, new DateTime(2026, 12, 21), (DateTime?)new DateTime(2026, 12, 22), 2m, "Family visit"),
            (entry.EmployeeId, entry.LeaveType, entry.Kind, entry.StartDate, entry.EndDate, entry.Amount, entry.Note));
    }

    [Fact]
    public void DetailsUpdateGivesOnlyTheChangedValues()
    {
        using var folder = new TestFolder();
        var answers = Returned(folder, "Personal details update", ("sf_phone", "555-0101"), ("sf_ec2_name", "Bo Smith"));

        // Only the boxes that were filled in come back, keyed by employee field names.
        Assert.Equal(new Dictionary<string, string> { ["Phone"] = "555-0101", ["Emergency2Name"] = "Bo Smith" }, OtherForms.ChangedDetails(answers));
    }

    [Fact]
    public void ReviewAcknowledgmentIsMatchedToItsReview()
    {
        using var folder = new TestFolder();
        var answers = Returned(folder, "Review acknowledgment", ("sf_review_date", "6/1/2026"), ("sf_signed_date", "6/3/2026"), ("sf_comments", "Thanks"));
        var june = new HrRecord { Kind = HrRecord.Review, Date = new DateTime(2026, 6, 1) };
        HrRecord[] records = [june, new() { Kind = HrRecord.Review, Date = new DateTime(2026, 11, 1) }, new() { Kind = HrRecord.Training, Date = new DateTime(2026, 6, 1) }];

        // Matches the review dated 6/1/2026 and passes over the training record with the same
        // date.
        Assert.Same(june, OtherForms.FindReview(answers, records));
        Assert.Equal("Acknowledged by Ann Smith on 6/3/2026. Comments: Thanks", OtherForms.AcknowledgmentLine(answers));
        // Names match after trimming and ignoring case; Bo shares only the surname and is passed
        // over.
        var ann = new Employee { FirstName = "ANN ", LastName = "smith" };
        Assert.Same(ann, OtherForms.FindEmployee(answers, [new Employee { FirstName = "Bo", LastName = "Smith" }, ann]));
    }

    [Fact]
    public void NewHireFormIsNotOneOfThese()
    {
        using var folder = new TestFolder();
        var path = folder.File("new hire.pdf");
        NewHireForm.Create(path, Acme);
        // The new-hire form is not one of these, so Read returns null.
        Assert.Null(OtherForms.Read(path));
    }

    [Fact]
    public void FormWithNoNameIsNotImported()
    {
        using var folder = new TestFolder();
        var path = folder.File("blank.pdf");
        // No values at all, so the form carries no name and cannot be imported.
        OtherForms.Create("Time-off request", path, Acme, "days");

        Assert.False(OtherForms.Read(path)!.HasName);
        Assert.False(IncomingForms.Look(path).CanImport);
    }

    [Fact]
    public void UnreadableDatesAndTypeBecomeIssues()
    {
        using var folder = new TestFolder();
        var answers = Returned(folder, "Time-off request", ("sf_leave_type", "jury duty"), ("sf_amount", "1"), ("sf_first_day", "next Friday"));

        var (entry, issues) = OtherForms.ToLeaveEntry(answers, 7);

        // The unknown leave type and the unreadable first day each add one issue.
        Assert.Equal(2, issues.Count);
        // The type falls back to the first paid type and the start date to today.
        Assert.Equal((Leave.PaidTypes[0], DateTime.Today), (entry.LeaveType, entry.StartDate));
    }

    [Fact]
    public void FindReviewFallsBackToTheNewest()
    {
        using var folder = new TestFolder();
        var answers = Returned(folder, "Review acknowledgment", ("sf_review_date", "1/15/2020"));
        var newest = new HrRecord { Kind = HrRecord.Review, Date = new DateTime(2026, 11, 1) };

        // With no review on 1/15/2020, the newest review is returned; with no reviews at all, the
        // result is null.
        Assert.Same(newest, OtherForms.FindReview(answers, [new HrRecord { Kind = HrRecord.Review, Date = new DateTime(2026, 6, 1) }, newest]));
        Assert.Null(OtherForms.FindReview(answers, [new HrRecord { Kind = HrRecord.Equipment }]));
    }
}
