/*
 * Checks spreadsheet import in two steps. GuessColumns maps headings to field keys, including
 * custom fields. Build turns rows into a plan of employees and optional pay rates to add, plus
 * lines it skipped and notes.
 */
using Xunit;

namespace StaffFolio.Tests;

public class EmployeeImportTests
{
    static Database NewCompany(TestFolder folder) => new(folder.File("stafffolio.db"));

    [Fact]
    public void SpreadsheetOfNewHiresIsGuessedPlannedAndAdded()
    {
        using var folder = new TestFolder();
        var db = NewCompany(folder);
        db.SaveCustomField(new CustomField { Name = "Shirt size", Type = CustomFields.Text });
        var custom = db.GetCustomFields();
        // "Shirt Size" differs only in case from the custom field's name, and "Favourite colour"
        // matches no field.
        string[] headings = ["Employee Name", "Job Title", "Start Date", "Pay Rate", "City, State, Zip", "Shirt Size", "Favourite colour"];

        var keys = EmployeeImport.GuessColumns(headings, custom);

        // Combined columns get their own keys (FullName, CityStateZip), the custom field gets its
        // ImportKey, and the unmatched heading gets an empty string.
        Assert.Equal(["FullName", "Position", "HireDate", "PayRate", "CityStateZip", CustomFields.ImportKey(custom[0]), ""], keys);
        // Traced: "Smith, Ann" splits into last and first name, "$18.50" becomes an 18.50 hourly
        // rate dated from the 3/2/2026 hire date, and "Springfield, IL 62701" gives city and
        // state.
        var plan = EmployeeImport.Build([["Smith, Ann", "Clerk", "3/2/2026", "$18.50", "Springfield, IL 62701", "M", "blue"]], keys, db.GetEmployees(), custom);
        db.AddEmployees(plan.ToAdd);

        var ann = Assert.Single(db.GetEmployees());
        Assert.Equal(("Ann", "Smith", "Clerk", new DateTime(2026, 3, 2), "Springfield", "IL"),
            (ann.FirstName, ann.LastName, ann.Position, ann.HireDate, ann.City, ann.State));
        var rate = Assert.Single(db.GetPayRates(ann.Id));
        Assert.Equal((18.50m, "Hourly", new DateTime(2026, 3, 2)), (rate.Amount, rate.PayType, rate.EffectiveDate));
        Assert.Equal("M", db.GetCustomValues(ann.Id)[custom[0].Id]);
    }

    [Fact]
    public void RowsThatCannotBeAddedAreSkippedOrNoted()
    {
        var existing = new[] { new Employee { FirstName = "Ann", LastName = "Smith" } };
        string[] keys = ["FirstName", "LastName", "HireDate"];

        // Row 1 matches Ann Smith despite its case, row 2 has a date but no name, and row 3 is
        // blank and appears nowhere in Skipped. Row 4 is added with its date noted, and row 5
        // repeats row 4 from the same sheet, so rows are numbered from 1 over the data.
        var plan = EmployeeImport.Build(
            [["ann", "SMITH", ""], ["", "", "1/1/2026"], ["", "", ""], ["Bo", "Lee", "someday"], ["Bo", "Lee", ""]],
            keys, existing, []);

        Assert.Equal(["Line 1: ann SMITH is already on file.", "Line 2: no name.", "Line 5: Bo Lee is already on file."], plan.Skipped);
        var (bo, rate) = Assert.Single(plan.ToAdd);
        // The unreadable "someday" leaves the hire date empty, and with no pay column there is no
        // rate.
        Assert.Null(bo.HireDate);
        Assert.Null(rate);
        Assert.Contains("someday", Assert.Single(plan.Notes));
    }
}
