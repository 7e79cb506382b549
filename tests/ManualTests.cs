/*
 * Loads the manual embedded in the test assembly, then checks its heading levels and that searches
 * find both a heading and a body match.
 */
using Xunit;

namespace StaffFolio.Tests;

public class ManualTests
{
    static string Manual()
    {
        // The stream is null if no resource has this exact name, which the next line turns into a
        // test failure.
        using var stream = typeof(ManualTests).Assembly.GetManifestResourceStream("StaffFolio.Manual.txt");
        Assert.NotNull(stream);
        return new StreamReader(stream).ReadToEnd();
    }

    [Fact]
    public void ManualHasItsHeadingsAndIsSearched()
    {
        var entries = ManualSearch.Entries(Manual());

        Assert.Contains(entries, e => e.Level == 2 && e.Text == "Things you should know");
        Assert.Contains(entries, e => e.Level == 3 && e.Text == "The employee's tabs");
        // The search ignores case, and exactly one heading hit is expected.
        var hit = Assert.Single(ManualSearch.Find(entries, "things you should know"), h => h.IsHeading);
        Assert.Equal("Things you should know", hit.Title);
        var backups = ManualSearch.Find(entries, "backup");
        // A body match reports the heading it sits under as its Title.
        Assert.Contains(backups, h => h.Title == "Things you should know" && !h.IsHeading);
    }
}
