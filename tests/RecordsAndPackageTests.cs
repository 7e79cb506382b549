/*
 * Checks the per-kind labels and required fields of HR records, that a record is saved and read
 * back, and how the new-hire package's review message is built from the typed text and the package
 * files.
 */
using Xunit;

namespace StaffFolio.Tests;

public class RecordsAndPackageTests
{
    [Fact]
    public void EachKindOfRecordHasItsOwnLabelsAndRequiredFields()
    {
        var equipment = HrRecords.For(HrRecord.Equipment);
        // Equipment needs both a title and a date and has no category or person label.
        Assert.Equal(("Equipment Issued", true, true, null, null), (equipment.WindowTitle, equipment.TitleRequired, equipment.DateRequired, equipment.Category, equipment.Person));
        var training = HrRecords.For(HrRecord.Training);
        // Training needs a title but not a date, and labels its person "Provider".
        Assert.Equal((true, false, "Provider"), (training.TitleRequired, training.DateRequired, training.Person));
        Assert.Contains("Written warning", HrRecords.For(HrRecord.Discipline).Suggestions!);
        var review = HrRecords.For(HrRecord.Review);
        // A review needs a date but not a title.
        Assert.Equal(("Performance Review", false, true), (review.WindowTitle, review.TitleRequired, review.DateRequired));
    }

    [Fact]
    public void RecordIsSavedAndReadBack()
    {
        using var folder = new TestFolder();
        var db = new Database(folder.File("stafffolio.db"));
        var ann = new Employee { FirstName = "Ann", LastName = "Smith" };
        db.SaveEmployee(ann);
        var record = new HrRecord { EmployeeId = ann.Id, Kind = HrRecord.Training, Title = "Forklift", Date = new DateTime(2026, 1, 5), Date2 = new DateTime(2027, 1, 5), Person = "SafeCo", Reference = "FL-22" };

        db.SaveRecord(record);

        // Date2, Person and Reference survive the save alongside Kind and Title.
        var back = Assert.Single(db.GetRecords(ann.Id));
        Assert.Equal((HrRecord.Training, "Forklift", new DateTime(2027, 1, 5), "SafeCo", "FL-22"), (back.Kind, back.Title, back.Date2, back.Person, back.Reference));
    }

    [Fact]
    public void PackageReviewListsTheFilesAndFallsBackToTheDefaultMessage()
    {
        var company = new Company { Name = "Acme" };
        PackageFile[] files = [new() { Kind = NewHirePackage.Handbook, FileName = "handbook.pdf" }, new() { Kind = NewHirePackage.JobDescription, Position = "Cook", FileName = "cook.pdf" }];

        // A message of only spaces counts as empty, so the default message is used.
        var body = NewHirePackage.ReviewBody("  ", company, files);

        Assert.Contains(NewHirePackage.DefaultMessage(company), body);
        Assert.Contains("- " + NewHirePackage.Handbook, body);
        Assert.Contains("- Job description: ", body);
        // The typed text is the second paragraph when the body is split on blank lines.
        Assert.StartsWith("Typed here", NewHirePackage.ReviewBody("Typed here", company, files).Split("\n\n")[1]);
    }
}
