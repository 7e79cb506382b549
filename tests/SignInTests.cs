using Xunit;

namespace StaffFolio.Tests;

public class SignInTests
{
    [Fact]
    public void FirstUserLogsInAgainAndGetsThePcKeyBack()
    {
        using var folder = new TestFolder();
        var store = new UserStore([folder.File("shared"), folder.File("local")], null);
        var users = Users.Load(store);
        var pcKey = Vault.NewKey();
        // As the first user is set up: an administrator, with the PC key and a recovery code.
        Users.Add(users, "Dana", "correct horse", true, DateTime.Now, pcKey);
        var code = Users.NewRecoveryCode(users, pcKey);
        Users.Save(store, users);

        var again = Users.Load(store);
        Assert.Null(Users.LogIn(again, "Dana", "wrong horse", DateTime.Now));
        var dana = Users.LogIn(again, " dana ", "correct horse", DateTime.Now);
        Assert.NotNull(dana);
        Assert.Equal(pcKey, Users.KeyFor(dana, "correct horse"));

        // A forgotten password: the recovery code opens the key, and a new password is set with it.
        Assert.False(Users.RecoveryCodeMatches(again, "AAAA-BBBB-CCCC-DDDD-EEEE"));
        Assert.True(Users.RecoveryCodeMatches(again, code.ToLowerInvariant()));
        Users.SetPassword(dana, "battery staple", Users.KeyFromCode(again, code));
        Assert.Equal(pcKey, Users.KeyFor(Users.LogIn(again, "Dana", "battery staple", DateTime.Now)!, "battery staple"));
    }

    [Fact]
    public void HistoryIsReadNewestFirst()
    {
        using var folder = new TestFolder();
        var history = LogInHistory.Open([folder.File("history")]);
        Assert.NotNull(history);

        LogInHistory.Note(history, "Dana", "Logged in", "");
        LogInHistory.Note(history, "nobody", "Unknown user name", "typed\tat the door");
        LogInHistory.Note(null, "Dana", "Not kept", "");

        var lines = LogInHistory.Open([folder.File("history")])!.Read();
        Assert.Equal([("nobody", "Unknown user name", "typed at the door"), ("Dana", "Logged in", "")],
            lines.Select(l => (l.User, l.What, l.Detail)));
    }

    [Fact]
    public void FolderThatCannotBeWrittenKeepsNoHistory()
    {
        using var folder = new TestFolder();
        // A file where the folder should be: nothing can be written under it.
        File.WriteAllText(folder.File("blocked"), "");
        Assert.Null(LogInHistory.Open([folder.File("blocked")]));
        Assert.NotNull(LogInHistory.Open([folder.File("blocked"), folder.File("second")]));
    }
}
