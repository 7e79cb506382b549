/*
 * Tests that build small .docx packages in a temp folder and check how tags are found, filled in
 * and made from plain text. Each test writes a document through Docx, runs WordTemplate or
 * AgreementService on it, and reads the paragraphs back to compare their text. TestFolder owns the
 * files and is disposed at the end of each test.
 */
using System.IO.Compression;
using System.Xml.Linq;
using Xunit;

namespace StaffFolio.Tests;

public class WordTemplateTests
{
    /// <summary>
    /// Every element the Docx helper builds is placed in this WordprocessingML namespace.
    /// </summary>
    static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    /// <summary>A small .docx: each paragraph is given as its runs' texts.</summary>
    static string Docx(TestFolder folder, string name, params string[][] paragraphs)
    {
        var path = folder.File(name);
        // The archive holds only word/document.xml, which is all these tests need.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Using-declarations dispose in reverse order, so the entry stream is flushed and closed
        // before the archive is written out.
        using var stream = zip.CreateEntry("word/document.xml").Open();
        // Each string array becomes one w:p, and each string becomes one w:r with a single w:t.
        // For example, ["a", "b"] gives one paragraph with two runs.
        new XDocument(new XElement(W + "document", new XElement(W + "body",
            paragraphs.Select(runs => new XElement(W + "p", runs.Select(r => new XElement(W + "r", new XElement(W + "t", r)))))))).Save(stream);
        return path;
    }

    [Fact]
    public void AgreementIsFilledFromTheEmployeesValues()
    {
        using var folder = new TestFolder();
        var template = Docx(folder, "template.docx", ["This agreement is between {Company Name} and {Employee Name}."], ["Start: {Start Date}"]);
        var ann = new Employee { FirstName = "Ann", LastName = "Smith", HireDate = new DateTime(2026, 3, 2) };
        // The hire date 2026-03-02 is what later appears as "March 2, 2026" in place of {Start
        // Date}.
        var values = AgreementService.BuildValues(new Company { Name = "Acme" }, ann, new Agreement(), null, null);

        // Tags come back in document order, filtered to the names AgreementService knows.
        var tags = WordTemplate.FindTags(template).Where(AgreementService.IsKnownTag).ToList();
        WordTemplate.Fill(template, folder.File("agreement.docx"), values);

        Assert.Equal(["Company Name", "Employee Name", "Start Date"], tags);
        var text = string.Join("\n", WordTemplate.ReadParagraphs(folder.File("agreement.docx")));
        Assert.Equal("This agreement is between Acme and Ann Smith.\nStart: March 2, 2026", text);
    }

    [Fact]
    public void TemplateThatCannotBeReadLeavesTheOldOne()
    {
        using var folder = new TestFolder();
        var db = new Database(folder.File("stafffolio.db"));
        db.SaveCompany(new Company { Name = "Acme" });
        // The stored template is recorded on the company, so the later failing store has an old
        // file to keep.
        db.SetTemplateFile(AgreementService.StoreTemplate(db, Docx(folder, "first.docx", ["Dear {Employee Name},"])));

        // A source that does not exist throws before the stored template is touched.
        Assert.Throws<FileNotFoundException>(() => AgreementService.StoreTemplate(db, folder.File("missing.docx")));

        Assert.Equal(["Dear {Employee Name},"], WordTemplate.ReadParagraphs(AgreementService.TemplatePath(db, db.GetCompany().TemplateFile)));
    }

    [Fact]
    public void OldAgreementBecomesATemplate()
    {
        using var folder = new TestFolder();
        var old = Docx(folder, "old.docx", ["Dear Dana Whitfield,"], ["Dana will start as Cook."]);
        (string, string)[] swaps = [("Dana", "First Name"), ("Dana Whitfield", "Employee Name"), ("Cook", "Position"), ("Owner", "Company Name")];

        var counts = WordTemplate.CountSwaps(WordTemplate.ReadParagraphs(old), swaps);
        var made = WordTemplate.SwapForTags(old, folder.File("template.docx"), swaps);

        // CountSwaps predicts exactly the counts that SwapForTags reports after writing.
        Assert.Equal(counts, made);
        Assert.Equal((1, 1, 1, 0), (made["Employee Name"], made["First Name"], made["Position"], made["Company Name"]));
        Assert.Equal(["Dear {Employee Name},", "{First Name} will start as {Position}."], WordTemplate.ReadParagraphs(folder.File("template.docx")));
    }

    [Fact]
    public void TagsSplitOverRunsAndHardSpacesAreFound()
    {
        using var folder = new TestFolder();
        // The first tag is split over two runs and joined by a hard space (U+00A0), so it can only
        // be found by reading the runs together.
        var template = Docx(folder, "template.docx", ["Hello {Employee", "\u00A0Name}", " and {Pet Name}."]);

        // FindTags returns the tag text as written, hard space included.
        Assert.Equal(["Employee\u00A0Name", "Pet Name"], WordTemplate.FindTags(template));
        Assert.Equal("Employee Name", WordTemplate.Normalize("  Employee\u00A0  Name "));
        // The key is lowercase with an ordinary space, so Fill matches it only after the tag is
        // normalized and the lookup ignores case.
        WordTemplate.Fill(template, folder.File("out.docx"), new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["employee name"] = "Ann Smith" });
        // The unknown tag is left as written.
        Assert.Equal(["Hello Ann Smith and {Pet Name}."], WordTemplate.ReadParagraphs(folder.File("out.docx")));
    }

    [Fact]
    public void PhraseMatchesAHardSpaceInTheDocumentIgnoringCase()
    {
        // The phrase uses an ordinary space and mixed case, but it still matches upper-case text
        // joined by a hard space.
        var counts = WordTemplate.CountSwaps(["DANA\u00A0WHITFIELD signed."], [("Dana Whitfield", "Employee Name")]);
        Assert.Equal(1, counts["Employee Name"]);
    }
}
