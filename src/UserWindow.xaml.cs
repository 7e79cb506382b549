/*
 * A single dialog serves five purposes. The constructor shows or hides its panels and sets its
 * wording by mode. Save_Click then checks the input in a fixed order and either adds a user or
 * sets a password through Users. Each failed check shows a message, moves focus and leaves the
 * window open. On success it sets DialogResult to true, and the caller reads User and PcKey.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace StaffFolio;

/// <summary>Why UserWindow was opened, which decides what it shows.</summary>
public enum UserWindowMode
{
	/// <summary>The first user on this PC, who becomes its administrator.</summary>
	First,
	/// <summary>An administrator adds a user.</summary>
	Add,
	/// <summary>Someone changes their own password.</summary>
	ChangeOwn,
	/// <summary>An administrator sets another user's password.</summary>
	SetForOther,
	/// <summary>An administrator sets a new password with the recovery code.</summary>
	Recover
}

// The window where someone sets up the first user, adds a user, or
// sets a password. What it shows depends on why it was opened.
public partial class UserWindow : Window
{
	private readonly UserWindowMode _mode;
	private readonly UserList _list;
	/// <summary>
	/// May be null. It is only handed on to LogInHistory.Note when a recovery code is wrong.
	/// </summary>
	private readonly LogInHistory? _history;

	// The new user, or the user whose password was changed.
	public UserAccount? User { get; private set; }

	// The key that comes with the recovery code, when there was one.
	public byte[]? PcKey { get; private set; }

	/// <summary>
	/// ChangeOwn and SetForOther need a non-null user, because the switch and Save_Click
	/// dereference it with the null-forgiving operator.
	/// </summary>
	public UserWindow(UserWindowMode mode, UserList list,
		UserAccount? user = null, LogInHistory? history = null, byte[]? pcKey = null)
	{
		InitializeComponent();
		_mode = mode;
		_list = list;
		_history = history;
		User = user;
		PcKey = pcKey;

		// This chained assignment gives the pick list and the code box the same visibility.
		PickPanel.Visibility = CodePanel.Visibility = Show(mode == UserWindowMode.Recover);
		NamePanel.Visibility = Show(mode is UserWindowMode.First or UserWindowMode.Add);
		CurrentPanel.Visibility = Show(mode == UserWindowMode.ChangeOwn);
		// The administrator box appears only in Add mode. In First mode the new user is made an
		// administrator at the Users.Add call whatever the box holds.
		AdminBox.Visibility = AdminHint.Visibility = Show(mode == UserWindowMode.Add);
		// With a minimum of 8, for example, First and Add modes read "Password (at least 8
		// characters) *", and the other modes read "New password (at least 8 characters) *".
		NewLabel.Text = (mode is UserWindowMode.First or UserWindowMode.Add ? "Password" : "New password")
			+ $" (at least {Users.MinimumPasswordLength} characters) *";

		switch (mode)
		{
			case UserWindowMode.First:
				Title = "Staff Folio: First User";
				TaglineText.Visibility = Visibility.Visible;
				HeadingText.Text = "Set up the first user";
				ExplainText.Text = "From now on, Staff Folio opens only for a person "
					+ "who logs in with their own user name and password. Choose a user "
					+ "name and password for yourself. You will be the administrator, "
					+ "who can add the other users.";
				CancelButton.Content = "Close Staff Folio";
				break;
			case UserWindowMode.Add:
				Title = "Add User";
				HeadingText.Text = "Add a user";
				ExplainText.Text = "Give the user name and password to that person only. "
					+ "They can change the password after they log in.";
				break;
			case UserWindowMode.ChangeOwn:
				Title = "Change Password";
				HeadingText.Text = "Change your password";
				ExplainText.Text = "User name: " + user!.Name;
				break;
			case UserWindowMode.SetForOther:
				Title = "Set Password";
				HeadingText.Text = $"Set a new password for {user!.Name}";
				ExplainText.Text = "Use this when the user has forgotten their password. "
					+ "Give the new password to that person only.";
				break;
			case UserWindowMode.Recover:
				Title = "Staff Folio: Recovery Code";
				HeadingText.Text = "Set a new password with the recovery code";
				ExplainText.Text = "Type the recovery code that Staff Folio showed when the "
					+ "first user was set up. It can set a new password for an "
					+ "administrator. Afterward Staff Folio gives you a new recovery code; "
					+ "the old one stops working.";
				// Only administrators are offered. If there are none, the list is empty,
				// SelectedItem stays null, and Save_Click refuses with a message.
				PickBox.ItemsSource = list.Users.Where(u => u.Administrator).ToList();
				PickBox.SelectedIndex = 0;
				break;
		}

		// Focus goes to the first field the current mode shows, once the window has loaded.
		Loaded += (_, _) =>
		{
			if (mode == UserWindowMode.Recover) CodeBox.Focus();
			else if (NamePanel.Visibility == Visibility.Visible) NameBox.Focus();
			else if (mode == UserWindowMode.ChangeOwn) CurrentBox.Focus();
			else NewBox.Focus();
		};

		static Visibility Show(bool show) => show ? Visibility.Visible : Visibility.Collapsed;
	}

	private void Tell(string message)
	{
		MessageBox.Show(this, message, "Staff Folio",
			MessageBoxButton.OK, MessageBoxImage.Information);
	}

	/// <summary>
	/// The checks run in this order: name, recovery code, current password, then new password. A
	/// later check never runs while an earlier one fails.
	/// </summary>
	private void Save_Click(object sender, RoutedEventArgs e)
	{
		if (_mode is UserWindowMode.First or UserWindowMode.Add)
		{
			// A non-null result is the message to show for a refused name.
			string? refusal = Users.CheckName(_list, NameBox.Text, null);
			if (refusal is not null)
			{
				Tell(refusal);
				NameBox.Focus();
				return;
			}
		}

		if (_mode == UserWindowMode.Recover)
		{
			if (PickBox.SelectedItem is not UserAccount picked)
			{
				Tell("Choose the administrator whose password to set.");
				return;
			}

			if (!Users.RecoveryCodeMatches(_list, CodeBox.Text))
			{
				LogInHistory.Note(_history, picked.Name, "Wrong recovery code", "");
				// This separates someone who typed this PC's license code from a plain typo. The
				// hint appears only when the text has the PC-code form and its group 4 equals
				// group 4 of this PC's own code.
				Tell(LicenseKey.IsPcCode(CodeBox.Text)
					&& LicenseKey.Group(CodeBox.Text, 4) == LicenseKey.Group(License.PcCode(), 4)
					? "That is this PC's code for the license, not the recovery code.\n\n"
						+ "The recovery code is the one Staff Folio showed, to be written down, "
						+ "when the first user was set up or when a new recovery code was made."
					: "That recovery code is not right. Check each letter and number "
						+ "and try again.");
				CodeBox.Focus();
				return;
			}

			// User and PcKey are replaced only after the code matches. SetPassword below then uses
			// them.
			User = picked;
			PcKey = Users.KeyFromCode(_list, CodeBox.Text);
		}

		// Here User is the one passed to the constructor, which this mode requires to be non-null.
		if (_mode == UserWindowMode.ChangeOwn
			&& !Users.PasswordMatches(User!, CurrentBox.Password))
		{
			Tell("Your current password is not right.");
			CurrentBox.Clear();
			CurrentBox.Focus();
			return;
		}

		string? refusalPassword = Users.CheckPassword(NewBox.Password, RepeatBox.Password);
		if (refusalPassword is not null)
		{
			Tell(refusalPassword);
			NewBox.Clear();
			RepeatBox.Clear();
			NewBox.Focus();
			return;
		}

		// First and Add create a new user with the PcKey passed in. Every other mode changes the
		// password of User.
		if (_mode is UserWindowMode.First or UserWindowMode.Add)
			User = Users.Add(_list, NameBox.Text, NewBox.Password,
				_mode == UserWindowMode.First || AdminBox.IsChecked == true, DateTime.Now, PcKey);
		else
			Users.SetPassword(User!, NewBox.Password, PcKey);

		// Setting DialogResult closes a window shown with ShowDialog and returns true to the
		// caller.
		DialogResult = true;
	}
}
