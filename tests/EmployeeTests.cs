/*
 * Runs the database calls behind the employee screens in the order those screens use them. An
 * employee is saved and then edited. An employee is deleted along with everything tied to their
 * id. A pay rate is added and removed, and saving an employee seeds a standard checklist.
 * SaveEmployee fills in Id, which every later per-employee call relies on.
 */
using Xunit;

namespace StaffFolio.Tests;

/// <summary>What the main window's Save, Delete and pay-rate and checklist tabs run.</summary>
public class EmployeeTests
{
    [Fact]
    public void EmployeeIsSavedChangedAndReadBack()
    {
        using var folder = new TestFolder();
        var db = new Database(folder.File("stafffolio.db"));
        // The field is made with no Type, so Assert.Single also confirms it was stored.
        db.SaveCustomField(new CustomField { Name = "Shirt size" });
        var field = Assert.Single(db.GetCustomFields());
        var ann = new Employee { FirstName = "Ann", LastName = "Smith", HireDate = new DateTime(2025, 3, 1), EmploymentType = "Part-time", HoursPerWeek = 20 };

        // As Save does for a new employee.
        db.SaveEmployee(ann);
        // Custom values are keyed by the field's Id, not its name.
        db.SaveCustomValues(ann.Id, new Dictionary<long, string> { [field.Id] = "M" });
        db.SaveAgreement(ann.Id, new Agreement { Pay = "$18 an hour" });
        // For a new employee the previous type is empty, the previous hours are null and the flag
        // is true.
        db.RecordHoursChange(ann, "", null, true, new DateTime(2026, 12, 1));

        // And again when her hours change.
        ann.HoursPerWeek = 32;
        ann.Position = "Clerk";
        // Saving the same object again updates her row, because Id is already set; GetEmployees
        // still returns a single employee.
        db.SaveEmployee(ann);
        db.SaveCustomValues(ann.Id, new Dictionary<long, string> { [field.Id] = "L" });
        // Passes the type and hours from before the edit, so the history can hold both.
        db.RecordHoursChange(ann, "Part-time", 20, false, new DateTime(2026, 12, 1));

        var back = Assert.Single(db.GetEmployees());
        Assert.Equal(("Clerk", 32m), (back.Position, back.HoursPerWeek));
        Assert.Equal("L", db.GetCustomValues(ann.Id)[field.Id]);
        Assert.Equal("$18 an hour", db.GetAgreementOrStandard(ann.Id).Pay);
        // Together the two calls leave two history rows, newest first: 32 hours from 12/1/2026 and
        // 20 from the hire date of 3/1/2025.
        Assert.Equal([(new DateTime(2026, 12, 1), (decimal?)32), (new DateTime(2025, 3, 1), 20)],
            db.GetHoursHistory(ann.Id).Select(h => (h.EffectiveDate, h.Hours)));
    }

    [Fact]
    public void DeletedEmployeeTakesEverythingTheirsAlong()
    {
        using var folder = new TestFolder();
        var db = new Database(folder.File("stafffolio.db"));
        var ann = new Employee { FirstName = "Ann", LastName = "Smith" };
        var bo = new Employee { FirstName = "Bo", LastName = "Lee" };
        db.SaveEmployee(ann);
        db.SaveEmployee(bo);
        // Both employees get one of each item, so the check can show that only Ann's are removed.
        foreach (var who in new[] { ann, bo })
        {
            db.SaveBenefit(new Benefit { OwnerId = who.Id, Name = "Dental insurance" });
            db.SaveLeaveEntry(new LeaveEntry { EmployeeId = who.Id, LeaveType = "PTO", Amount = 1 });
            db.SaveRecord(new HrRecord { EmployeeId = who.Id, Kind = HrRecord.Review, Date = DateTime.Today });
            db.SaveAgreement(who.Id, new Agreement { Pay = "$20" });
        }

        // As Delete Employee does.
        DocumentStore.DeleteEmployeeFolder(db, ann.Id);
        db.DeleteBenefitsOf(ann.Id);
        db.DeleteLeaveOf(ann.Id);
        db.DeleteRecordsOf(ann.Id);
        db.DeleteAgreement(ann.Id);
        db.DeleteEmployee(ann.Id);

        Assert.Equal(bo.Id, Assert.Single(db.GetEmployees()).Id);
        // Once the items are gone, the per-employee getters return empty lists and GetAgreement
        // returns null.
        Assert.Equal((0, 0, 0, (Agreement?)null), (db.GetBenefits(ann.Id).Count, db.GetLeaveEntries(ann.Id).Count, db.GetRecords(ann.Id).Count, db.GetAgreement(ann.Id)));
        Assert.Equal((1, 1, 1), (db.GetBenefits(bo.Id).Count, db.GetLeaveEntries(bo.Id).Count, db.GetRecords(bo.Id).Count));
    }

    [Fact]
    public void PayRateIsAddedAndRemoved()
    {
        using var folder = new TestFolder();
        var db = new Database(folder.File("stafffolio.db"));
        var ann = new Employee { FirstName = "Ann", LastName = "Smith" };
        db.SaveEmployee(ann);

        // No PayType is set, and it comes back as "Hourly".
        db.SavePayRate(new PayRate { EmployeeId = ann.Id, Amount = 18.5m, EffectiveDate = new DateTime(2026, 3, 2) });
        var rate = Assert.Single(db.GetPayRates(ann.Id));
        Assert.Equal((18.5m, "Hourly"), (rate.Amount, rate.PayType));

        // The rate is removed by its own Id, not the employee's.
        db.DeletePayRate(rate.Id);
        Assert.Empty(db.GetPayRates(ann.Id));
    }

    [Fact]
    public void NewEmployeeGetsTheStandardChecklistAndTheirOwnItems()
    {
        using var folder = new TestFolder();
        var db = new Database(folder.File("stafffolio.db"));
        var ann = new Employee { FirstName = "Ann", LastName = "Smith" };
        db.SaveEmployee(ann);

        // Saving the employee alone is enough to seed Choices.StandardChecklist in its order, with
        // every item marked standard.
        var seeded = db.GetChecklist(ann.Id);
        Assert.Equal(Choices.StandardChecklist, seeded.Select(i => i.Name));
        Assert.All(seeded, i => Assert.True(i.IsStandard));

        // An item added by hand is not standard, reads "Completed" once it has a completion date,
        // and comes after the standard items.
        db.SaveChecklistItem(new ChecklistItem { EmployeeId = ann.Id, Name = "Forklift training", DateCompleted = DateTime.Today });
        var items = db.GetChecklist(ann.Id);
        var own = items.Last();
        Assert.Equal(("Forklift training", false, "Completed"), (own.Name, own.IsStandard, own.StatusText));
        Assert.Equal(seeded.Count + 1, items.Count);
    }
}
