/*
 * Round-trip tests for XlsxWriter: each one builds a Report, writes it to a temp .xlsx, and reads
 * it back with SpreadsheetReader, comparing cells as strings. The last test opens the package
 * directly to check the data-validation XML and the second sheet that holds the benefit choices.
 */
using System.IO.Compression;
using System.Xml.Linq;
using Xunit;

namespace StaffFolio.Tests;

public class XlsxWriterTests
{
    [Fact]
    public void BenefitsTemplateIsRecognisedWhenImported()
    {
        using var folder = new TestFolder();
        var file = folder.File("template.xlsx");
        XlsxWriter.Write(file, BenefitsImport.Template());

        var rows = SpreadsheetReader.Read(file);
        // The heading row is located rather than assumed, because the template puts other lines
        // above it.
        int heading = BenefitsImport.FindHeadingRow(rows);
        Assert.True(BenefitsImport.IsOwnTemplate(rows[heading]));
        // Every column of the written heading maps back to its field key, in the same order as
        // Fields.
        Assert.Equal(BenefitsImport.Fields.Select(f => f.Key), BenefitsImport.GuessColumns(rows[heading]));
        // The example line is left out, so the untouched template adds nothing.
        Assert.Empty(BenefitsImport.Build(rows.Skip(heading + 1).ToList(), BenefitsImport.GuessColumns(rows[heading]), []).ToAdd);
    }

    [Fact]
    public void PayrollExportReadsBackWithDatesAndAmounts()
    {
        using var folder = new TestFolder();
        var ann = new Employee { Id = 1, FirstName = "Ann", LastName = "Smith", HireDate = new DateTime(2026, 3, 2) };
        var rate = new PayRate { EmployeeId = 1, Amount = 1250.5m, EffectiveDate = new DateTime(2026, 3, 2) };
        // The pay rate took effect in March, before the November period, and still shows up in the
        // row.
        var report = PayrollExport.Build(new ReportData(), [rate], [ann], ["First name", "Hire date", PayrollExport.PayRate],
            new DateTime(2026, 11, 1), new DateTime(2026, 11, 30));
        var file = folder.File("payroll.xlsx");

        XlsxWriter.Write(file, report);

        var rows = SpreadsheetReader.Read(file);
        Assert.Equal("Payroll export", rows[0][0]);
        Assert.Equal(["First name", "Hire date", "Pay rate"], rows[2]);
        // The date reads back as ISO text and the decimal 1250.5 without trailing zeros.
        Assert.Equal(["Ann", "2026-03-02", "1250.5"], rows[3]);
        Assert.Equal(report.Note, rows[^1][0]);
    }

    [Fact]
    public void InjuryLogReadsBack()
    {
        using var folder = new TestFolder();
        var injury = new Injury { CaseNumber = "2026-01", PersonName = "Smith, Ann", InjuryDate = new DateTime(2026, 5, 4), Description = "Cut hand", DaysAway = 2 };
        var file = folder.File("injuries.xlsx");

        XlsxWriter.Write(file, Injuries.YearLog([injury], 2026, "Acme"));

        // The row is found by case number in the first column. Columns 1, 2, 5, 8 and 9 hold the
        // date, name, description, days away and a blank cell.
        var row = SpreadsheetReader.Read(file).Single(r => r[0] == "2026-01");
        Assert.Equal(("2026-05-04", "Smith, Ann", "Cut hand", "2", ""), (row[1], row[2], row[5], row[8], row[9]));
    }

    [Fact]
    public void ExistingFileIsReplaced()
    {
        using var folder = new TestFolder();
        var file = folder.File("report.xlsx");
        // The old content is not a workbook and is longer than needed. A partial overwrite would
        // leave stray bytes, and the read below would then fail.
        File.WriteAllText(file, "an older file that is not a workbook at all, and longer than the new one would need to be");

        // A report with a title and one column but no rows is enough to prove the file was
        // replaced.
        XlsxWriter.Write(file, new Report { Title = "Second", Columns = ["A"] });

        Assert.Equal("Second", SpreadsheetReader.Read(file)[0][0]);
    }

    [Fact]
    public void TemplateDropDownsKeepTheirPromptsAndAnyValue()
    {
        using var folder = new TestFolder();
        var file = folder.File("template.xlsx");
        XlsxWriter.Write(file, BenefitsImport.Template());

        using var zip = ZipFile.OpenRead(file);
        XNamespace s = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        var sheet = XDocument.Load(zip.GetEntry("xl/worksheets/sheet1.xml")!.Open());
        var lists = sheet.Descendants(s + "dataValidation").ToList();
        Assert.Equal(2, lists.Count);
        // The benefit list allows typed values ("0" turns the error off) and covers A4:A1003, that
        // is 1000 rows below the heading.
        Assert.Equal(("Choose a benefit from the list, or type your own.", "0", "A4:A1003"),
            ((string)lists[0].Attribute("prompt")!, (string)lists[0].Attribute("showErrorMessage")!, (string)lists[0].Attribute("sqref")!));
        // The category list turns the error on ("1"), so only its choices are accepted.
        Assert.Equal(("Choose a category from the list.", "1"), ((string)lists[1].Attribute("prompt")!, (string)lists[1].Attribute("showErrorMessage")!));
        // The benefit list is too long to type, so its choices are cells of a second sheet.
        Assert.Equal($"Lists!$A$1:$A${Choices.CommonBenefits.Length}", lists[0].Element(s + "formula1")!.Value);
        // The text cells of sheet2, in order, must be exactly the benefit names.
        var choices = XDocument.Load(zip.GetEntry("xl/worksheets/sheet2.xml")!.Open()).Descendants(s + "t").Select(t => t.Value);
        Assert.Equal(Choices.CommonBenefits.Select(b => b.Name), choices);
    }
}
