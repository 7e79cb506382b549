/*
 * Checks the trial and payment countdown kept in a LicenseStore, and that a bad activation key is
 * neither accepted nor saved.
 */
using Xunit;

namespace StaffFolio.Tests;

public class LicenseTests
{
    const string Pc = "ABCD-EFGH-JKLM-NPQR";

    [Fact]
    public void TrialCountsFromTheFirstDayAndNeverBackwards()
    {
        using var folder = new TestFolder();
        var store = new LicenseStore([folder.File("a"), folder.File("b")], null);
        var start = new DateTime(2026, 12, 1);

        // The first check starts the trial at day 1 with 14 days left.
        var first = License.Check(start, store, Pc);
        Assert.Equal((LicenseState.Trial, 1, 14), (first.State, first.TrialDay, first.DaysLeft));

        // Twenty days on is day 21, with 9 days left to pay (21 + 9 = 30).
        var due = License.Check(start.AddDays(20), store, Pc);
        Assert.Equal((LicenseState.PaymentDue, 21, 9), (due.State, due.TrialDay, due.DaysLeftToPay));

        // The clock turned back to the first day changes nothing.
        Assert.Equal(21, License.Check(start, store, Pc).TrialDay);
        // Day 30, start plus 29 days, is past the payment window.
        Assert.Equal(LicenseState.TrialEnded, License.Check(start.AddDays(29), store, Pc).State);
    }

    [Fact]
    public void WrongKeyIsRefused()
    {
        using var folder = new TestFolder();
        var store = new LicenseStore([folder.File("a")], null);
        // The key is refused, nothing is written to the store, and the state stays unlicensed.
        Assert.False(License.Activate("AAAAA-BBBBB-CCCCC-DDDDD", store, Pc));
        Assert.Empty(store.ReadKeys());
        Assert.NotEqual(LicenseState.Licensed, License.Check(DateTime.Today, store, Pc).State);
    }
}
