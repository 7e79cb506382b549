/*
 * Checks that company files stay readable only with the right key. A database is first written in
 * plain form, then encrypted in place and reopened with its key and with a wrong one. A backup is
 * made under one PC key and a password, and then restored after the PC key changes, so that only
 * the password can unlock it.
 */
using Microsoft.Data.Sqlite;
using Xunit;

namespace StaffFolio.Tests;

public class CompanyTests
{
    /// <summary>
    /// Gives a minimal employee with a fixed hire date, enough for SaveEmployee to store and for
    /// GetEmployees to return.
    /// </summary>
    static Employee Person(string first, string last) => new() { FirstName = first, LastName = last, HireDate = new DateTime(2026, 3, 2) };

    [Fact]
    public void EncryptedCompanyOpensOnlyWithItsKey()
    {
        using var folder = new TestFolder();
        var file = folder.File("stafffolio.db");
        new Database(file).SaveEmployee(Person("Ann", "Smith"));
        var key = Vault.NewKey();

        Database.EncryptFile(file, key);

        // IsPlainFile turning false shows the file was rewritten, and the same key must still open
        // it and find the one saved employee.
        Assert.False(Database.IsPlainFile(file));
        Assert.Equal("Smith", Assert.Single(new Database(file, key).GetEmployees()).LastName);
        Database.ReleaseFiles();
        // A freshly made key differs from the one the file was encrypted with, so opening must
        // throw SqliteException.
        Assert.Throws<SqliteException>(() => new Database(file, Vault.NewKey()));
    }

    [Fact]
    public void BackupWithPasswordRestoresTheEmployees()
    {
        using var folder = new TestFolder();
        var key = Vault.NewKey();
        // Secure.PcKey is static, so this value is the PC key the backup below is made under.
        Secure.PcKey = Vault.NewKey();
        Directory.CreateDirectory(folder.File("made"));
        var made = new Database(Path.Combine(folder.Path, "made", "stafffolio.db"), key);
        made.SaveEmployee(Person("Ann", "Smith"));
        // The last argument is the backup password, and the fixed time keeps the backup's creation
        // moment the same on every run.
        var zip = BackupService.Create(made, "Acme", folder.File("backups"), new DateTime(2026, 12, 1, 9, 30, 0), "long enough");

        // Another PC: its own key cannot open the backup, so the password must.
        Secure.PcKey = Vault.NewKey();
        // After the PC key changes, LockOf must report the password lock.
        Assert.Equal(BackupLock.Password, BackupService.LockOf(zip));
        Directory.CreateDirectory(folder.File("other"));
        var other = new Database(Path.Combine(folder.Path, "other", "stafffolio.db"), Vault.NewKey());
        Assert.Throws<BackupPasswordException>(() => BackupService.Restore(other, "Other", zip, DateTime.Now, "wrong password"));

        BackupService.Restore(other, "Other", zip, DateTime.Now, "long enough");

        // The company key is read from the restored folder with the current PC key, so the restore
        // must have stored it for this PC, and it opens the file holding Ann.
        var restoredKey = Secure.ReadCompanyKey(Path.Combine(folder.Path, "other"), Secure.PcKey);
        Assert.Equal("Smith", Assert.Single(new Database(other.FilePath, restoredKey).GetEmployees()).LastName);
    }
}
