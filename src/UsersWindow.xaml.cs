/*
 * Loads the stored user list, shows it in the grid sorted by name, and shows the
 * administrator-only buttons only when the person logged in is an administrator. Each action edits
 * the in-memory list, calls Save, and only after a successful save writes a line to the log in
 * history and refreshes the grid. When saving fails, the list is read back from the store, which
 * drops the unsaved edit. The logged-in account is looked up again in every freshly loaded list,
 * so that reference comparisons can recognise the person's own row.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace StaffFolio;

/// <summary>
/// Who may open Staff Folio and who may change who they are.
///
/// <para>
/// An administrator can add and remove users, change roles, set passwords, make a recovery code and read the
/// log in history. Anybody else can only change their own password. Every change is saved straight away;
/// when saving fails, the list last saved is shown again.
/// </para>
/// </summary>
public partial class UsersWindow : Window
{
    private readonly UserStore _store;
    private readonly LogInHistory? _history;
    private readonly string _companyName;
    private UserList _list;
    private UserAccount _current;

    public UsersWindow(UserStore store, UserAccount current, LogInHistory? history, string companyName)
    {
        InitializeComponent();
        _store = store;
        _history = history;
        _companyName = companyName;
        _list = Users.Load(store);
        // The grid's items come from this list, and the checks below compare by reference, so the
        // current person must be the object inside _list; the account passed in is used only when
        // its name is not found.
        _current = Users.Find(_list, current.Name) ?? current;

        bool administrator = _current.Administrator;
        ExplainText.Text = administrator
            ? "You are logged in as " + _current.Name + ", an administrator. Each person should have their own user name and password, so the log in history shows who opened Staff Folio."
            : "You are logged in as " + _current.Name + ". You can change your own password here. Only an administrator can add or remove users.";
        // Buttons that only an administrator may use are hidden, not disabled, so an ordinary user
        // only ever reaches the password button.
        HistoryButton.Visibility = CodeButton.Visibility = AddButton.Visibility = RoleButton.Visibility = RemoveButton.Visibility = administrator ? Visibility.Visible : Visibility.Collapsed;

        Reload(_current);
    }

    private UserAccount? Selected => Grid.SelectedItem as UserAccount;

    /// <summary>
    /// Shows the users in name order and selects one.
    /// </summary>
    private void Reload(UserAccount? select)
    {
        Grid.ItemsSource = _list.Users.OrderBy(u => u.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        // The selection is an object from the new list, so the grid can find it among the items
        // just set; with no argument the logged-in person's row is selected.
        Grid.SelectedItem = select ?? _current;
        UpdateButtons();
    }

    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateButtons();

    private void UpdateButtons()
    {
        UserAccount? user = Selected;
        // An ordinary user may only change their own password; an administrator may set anybody's.
        PasswordButton.IsEnabled = user is not null && (_current.Administrator || ReferenceEquals(user, _current));
        PasswordButton.Content = user is null || ReferenceEquals(user, _current) ? "Change Password..." : "Set Password...";
        // Any selection enables these buttons; the rules that can forbid the change, such as
        // keeping one administrator, are checked when they are clicked.
        RoleButton.IsEnabled = RemoveButton.IsEnabled = user is not null;
        RoleButton.Content = user?.Administrator == true ? "Make an Ordinary User" : "Make Administrator";
    }

    private void Tell(string message) =>
        MessageBox.Show(this, message, "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>
    /// Saves the list; when that fails, says so and shows the list as it was last saved.
    /// </summary>
    private bool Save()
    {
        try
        {
            Users.Save(_store, _list);
            return true;
        }
        catch (IOException ex)
        {
            MessageBox.Show(this, ex.Message, "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Warning);
            // What was last saved is put back on screen.
            _list = Users.Load(_store);
            // The reloaded list holds new objects, so the old reference would no longer match any
            // row or pass the ReferenceEquals checks.
            _current = Users.Find(_list, _current.Name) ?? _current;
            Reload(_current);
            return false;
        }
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        var window = new UserWindow(UserWindowMode.Add, _list, null, null, Secure.PcKey) { Owner = this };
        if (window.ShowDialog() != true || window.User is null)
        {
            return;
        }
        // On failure Save has already warned and reloaded, so nothing is noted in the history.
        if (!Save())
        {
            return;
        }

        LogInHistory.Note(_history, _current.Name, "User added", window.User.Name + " (" + window.User.Role + ")");
        Reload(window.User);
    }

    private void Password_Click(object sender, RoutedEventArgs e)
    {
        UserAccount? user = Selected;
        if (user is null)
        {
            return;
        }

        // Picking your own row opens the dialogue for changing your own password; any other row
        // opens it for setting that person's.
        var window = new UserWindow(ReferenceEquals(user, _current) ? UserWindowMode.ChangeOwn : UserWindowMode.SetForOther, _list, user, null, Secure.PcKey) { Owner = this };
        if (window.ShowDialog() != true)
        {
            return;
        }
        if (!Save())
        {
            return;
        }

        LogInHistory.Note(_history, _current.Name, "Password changed", ReferenceEquals(user, _current) ? "Own password" : "For " + user.Name);
        Tell(ReferenceEquals(user, _current) ? "Your password has been changed." : "The password for " + user.Name + " has been set.");
    }

    private void Role_Click(object sender, RoutedEventArgs e)
    {
        UserAccount? user = Selected;
        if (user is null)
        {
            return;
        }

        // Checked before any question is asked; for example, with one administrator in the list,
        // selecting that person only shows the reason and changes nothing.
        if (Users.WhyNotChangeRole(_list, user) is { } why)
        {
            Tell(why);
            return;
        }

        // Only an administrator reaches this button, so acting on your own row always means
        // demoting yourself; No is the default answer.
        if (ReferenceEquals(user, _current) && MessageBox.Show(this,
                "You will no longer be an administrator. You will not be able to add or remove users or read the log in history.\n\nGo ahead?",
                "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        // The role is flipped on the object in _list before saving; if the save fails, the list is
        // reloaded and the flip is lost.
        user.Administrator = !user.Administrator;
        if (!Save())
        {
            return;
        }

        LogInHistory.Note(_history, _current.Name, "Role changed", user.Name + " is now: " + user.Role);
        if (ReferenceEquals(user, _current))
        {
            // The buttons shown no longer match what this person may do, so the window closes.
            Tell("Your role has been changed. This window will now close.");
            Close();
            return;
        }

        Reload(user);
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        UserAccount? user = Selected;
        if (user is null)
        {
            return;
        }

        if (Users.WhyNotRemove(_list, user, _current) is { } why)
        {
            Tell(why);
            return;
        }

        if (MessageBox.Show(this, "Remove " + user.Name + "?\n\nThey will no longer be able to open Staff Folio. Their lines in the log in history are kept.",
                "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        // The removal is undone by the reload in Save if the list cannot be written.
        _list.Users.Remove(user);
        if (!Save())
        {
            return;
        }

        LogInHistory.Note(_history, _current.Name, "User removed", user.Name + " (" + user.Role + ")");
        Reload(_current);
    }

    private void NewCode_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, "Make a new recovery code?\n\nThe earlier recovery code will stop working. Staff Folio shows the new one once, for you to write down.",
                "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        // The new scrambled code replaces the old one in _list, so it is shown only after it has
        // been saved, and never when saving fails.
        string code = Users.NewRecoveryCode(_list, Secure.PcKey);
        if (!Save())
        {
            return;
        }

        LogInHistory.Note(_history, _current.Name, "New recovery code made", "");
        new RecoveryCodeWindow(code, "If an administrator forgets their password, this code is the only way to set a new one and get back into Staff Folio. Give it only to the people allowed to do that, such as the owner and the HR manager, and keep it away from this computer.") { Owner = this }.ShowDialog();
    }

    private void History_Click(object sender, RoutedEventArgs e)
    {
        // Without a history there is nothing to show, and no viewing is noted.
        if (_history is null)
        {
            Tell("Staff Folio could not open the log in history on this PC, so no history is being kept.");
            return;
        }

        // The viewing is noted before the window opens, so it is recorded even if the window is
        // closed at once.
        LogInHistory.Note(_history, _current.Name, "Log in history viewed", "");
        new LogInHistoryWindow(_history, _current, _companyName) { Owner = this }.ShowDialog();
    }
}
