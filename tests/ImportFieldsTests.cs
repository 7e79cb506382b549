/*
 * Checks the helpers that make imported text usable: heading simplification, amount and name
 * parsing, and city, state and zip splitting. It also covers snapping free text to the allowed
 * choices, the import field list, and label-based reading of scanned form lines.
 */
using Xunit;

namespace StaffFolio.Tests;

public class ImportFieldsTests
{
    [Fact]
    public void SimplifyMakesHeadingsCompare()
    {
        // Simplify lowercases the text, drops the brackets and commas, and leaves single spaces.
        Assert.Equal("costs are per month per pay period or per year", ImportFields.Simplify("Costs are (per month, per pay period or per year)"));
        // Text made only of spaces and punctuation simplifies to an empty string.
        Assert.Equal("", ImportFields.Simplify(" - "));
    }

    [Fact]
    public void AmountsAndNamesAreRead()
    {
        Assert.Equal(1250.50m, ImportFields.ParseAmount("$1,250.50"));
        Assert.Null(ImportFields.ParseAmount("30 days"));
        // With a comma, the part before it is the last name; without one, the last word is. A
        // single word becomes only the first name.
        Assert.Equal(("Ann", "Marie", "Smith"), ImportFields.SplitName("Smith, Ann Marie"));
        Assert.Equal(("Ann", "Marie", "Smith"), ImportFields.SplitName("Ann Marie Smith"));
        Assert.Equal(("Cher", "", ""), ImportFields.SplitName("Cher"));
    }

    [Fact]
    public void CityStateZipIsSplitOrRefused()
    {
        Assert.Equal(("Springfield", "IL", "62701"), ImportFields.SplitCityStateZip("Springfield, IL 62701"));
        // The comma is optional, and a zip in the 5+4 form is kept whole.
        Assert.Equal(("Fort Wayne", "IN", "46802-1234"), ImportFields.SplitCityStateZip("Fort Wayne IN 46802-1234"));
        Assert.Null(ImportFields.SplitCityStateZip("Springfield"));
    }

    [Fact]
    public void TidyGivesOnlyChoices()
    {
        Assert.Equal("On Leave", ImportFields.TidyStatus("on leave"));
        // An unknown status falls back to "Active", but the employment type and classification
        // below fall back to an empty string.
        Assert.Equal("Active", ImportFields.TidyStatus("gone fishing"));
        Assert.Equal("Part-time", ImportFields.TidyEmploymentType("part time"));
        Assert.Equal("", ImportFields.TidyEmploymentType("contract"));
        Assert.Equal("Non-exempt", ImportFields.TidyClassification("NON EXEMPT"));
        Assert.Equal("", ImportFields.TidyClassification("maybe"));
    }

    [Fact]
    public void SpreadsheetFieldsHaveUniqueKeysAndNames()
    {
        // Uniqueness is checked only among fields that can be spreadsheet columns.
        var fields = ImportFields.All.Where(f => f.Spreadsheet).ToList();
        Assert.Equal(fields.Count, fields.Select(f => f.Key).Distinct().Count());
        Assert.Equal(fields.Count, fields.Select(f => f.Name).Distinct().Count());
        Assert.Equal("First name", ImportFields.Get("FirstName").Name);
    }

    [Fact]
    public void ScannedFormIsReadByLabels()
    {
        // "Surname Jones" has no colon and does not replace Smith. The unlabelled "Springfield"
        // line loses to the labelled City, State, Zip line, which gives Dover.
        var found = DocumentReader.Suggest(["Name: Ann Smith", "Surname Jones", "Springfield, IL 62701", "City, State, Zip: Dover, DE 19901", "Phone #: 555-0100"]);
        Assert.Equal("Ann", found["FirstName"]);
        Assert.Equal("Smith", found["LastName"]);
        Assert.Equal("Dover", found["City"]);
        Assert.Equal("19901", found["Zip"]);
        Assert.Equal("555-0100", found["Phone"]);
    }
}
