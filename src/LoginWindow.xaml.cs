using System;
using System.IO;
using System.Windows;

namespace StaffFolio;

/// <summary>
/// The window that opens when Staff Folio starts, and asks who is logging in.
/// </summary>
/// <remarks>
/// <para>
/// Someone who has typed the right name and password walks straight into
/// Staff Folio, because nobody can read its encrypted records without that
/// password. Getting it wrong five times in a row closes the window.
/// </para>
/// <para>
/// <see cref="User"/> and <see cref="PcKey"/> are read after a successful log in, and are the user and the key to all of it.
/// </para>
/// </remarks>
public partial class LoginWindow : Window
{
	private const int MaximumTries = 5;

	private readonly UserList _list;
	private readonly UserStore _store;
	private readonly LogInHistory _history;
	private int _wrongTries;
	// Set once this window has made a new key; until the list holding it is saved, nobody logs in with it.
	private bool _newKey;

	/// <summary>One user's record and password.</summary>
	/// <remarks>
	/// <para>
	/// Read this after a log in has succeeded.
	/// </para>
	/// </remarks>
	public UserAccount User { get; private set; } = null!;

	/// <summary>The random key those records are locked with.</summary>
	public byte[] PcKey { get; private set; } = null!;

	public LoginWindow(UserList list, UserStore store, LogInHistory history)
	{
		InitializeComponent();
		_list = list;
		_store = store;
		_history = history;
		// Focus is given once the window has loaded, because a box cannot take it before then.
		Loaded += (_, _) => NameBox.Focus();
	}

	/// <summary>Shows what has gone wrong just under the two boxes.</summary>
	private void Say(string message)
	{
		MessageText.Text = message;
		MessageText.Visibility = Visibility.Visible;
	}

	private void LogIn_Click(object sender, RoutedEventArgs e)
	{
		// Only the name is trimmed. The password is used exactly as typed.
		var name = NameBox.Text.Trim();
		if (name.Length == 0)
		{
			Say("Type your user name.");
			NameBox.Focus();
			return;
		}

		var account = Users.LogIn(_list, name, PasswordBox.Password, DateTime.Now);
		if (account is not null)
		{
			string? recoveryCode = null;
			var key = Users.KeyFor(account, PasswordBox.Password);
			if (key is null && !Users.HasKey(_list))
			{
				// A list that has no key yet starts here: a new key is
				// made and locked with this person's password, and the
				// recovery code can be made.
				key = Vault.NewKey();
				_newKey = true;
				Users.SetPassword(account, PasswordBox.Password, key);
				if (account.Administrator)
				{
					recoveryCode =
						Users.NewRecoveryCode(_list, key);
				}
				else
				{
					// Only an administrator gets a recovery code, and
					// the old one cannot open the encrypted records.
					_list.RecoveryCode = "";
				}
			}

			// This way out does not add to the wrong-try count, because the password was right.
			if (key is null)
			{
				// The password matches the one stored, but that one
				// cannot open the records. The way in is to be given
				// the password again, or the recovery code if it was
				// an administrator.
				LogInHistory.Note(_history, account.Name,
					"Password right, but it does not unlock the encrypted records",
					"");
				PasswordBox.Clear();
				Say(account.Administrator
					? "Your password is right, but it does not yet unlock the encrypted records. Click Use the Recovery Code and set your password again."
					: "Your password is right, but it does not yet unlock the encrypted records. Ask an administrator to set your password again: Company Settings, then Users.");
				return;
			}

			try
			{
				// This is saved before anything is noted as logged in, so a first log in that
				// cannot be saved never reaches the history as one.
				Users.Save(_store, _list);
			}
			catch (IOException) when (!_newKey)
			{
				// A computer where people log in by turns may not let
				// Staff Folio write the user list; that is not enough
				// reason to keep this person out.
			}
			catch (IOException ex)
			{
				// A first log in that could not be saved must not be
				// logged in, because the new key and the recovery code
				// it just made would be lost.
				MessageBox.Show(this, ex.Message, "Staff Folio",
					MessageBoxButton.OK, MessageBoxImage.Warning);
				return;
			}

			LogInHistory.Note(_history, account.Name,
				"Logged in", "");
			if (recoveryCode is not null)
			{
				// The administrator has to be told that the old
				// recovery code was not kept, and shown the new one.
				LogInHistory.Note(_history, account.Name,
					"New recovery code made", "");
				MessageBox.Show(this,
					"Staff Folio now encrypts every company's records. They can be opened only by logging in.\n\nA new recovery code is needed, because the earlier code cannot open encrypted records. Write the new code down when it appears.",
					"Staff Folio", MessageBoxButton.OK,
					MessageBoxImage.Information);
				new RecoveryCodeWindow(recoveryCode,
					"If an administrator forgets their password, this code is the only way to set a new one and get back into Staff Folio. Give it only to the people allowed to do that, such as the owner and the HR manager, and keep it away from this computer.") { Owner = this }.ShowDialog();
			}
			// User and PcKey are set only here, just before the window closes with true, so a
			// window closed any other way leaves them unset.
			User = account;
			PcKey = key;
			DialogResult = true;
			return;
		}

		LogInHistory.Note(_history, name,
			Users.Find(_list, name) is null
				? "Unknown user name"
				: "Wrong password", "");

		// Both unknown names and wrong passwords count, whatever name was typed each time. The
		// count is never set back while the window is open, not even after a recovery.
		_wrongTries++;
		PasswordBox.Clear();
		if (_wrongTries >= MaximumTries)
		{
			LogInHistory.Note(_history, name,
				"Staff Folio closed after too many wrong passwords", "");
			MessageBox.Show(this,
				$"The user name or password was wrong {MaximumTries} times. Staff Folio will now close.",
				"Staff Folio", MessageBoxButton.OK,
				MessageBoxImage.Warning);
			DialogResult = false;
			return;
		}

		// Always 1 to 4 here, because the fifth wrong try closes the window first. After three
		// wrong tries, 5 - 3 = 2 tries are left.
		var left = MaximumTries - _wrongTries;
		Say($"The user name or password is not right. {left} {(left == 1 ? "try" : "tries")} left.");
		PasswordBox.Focus();
	}

	/// <summary>Takes back an administrator's password with the recovery code, and sets a new one.</summary>
	/// <remarks>
	/// <para>
	/// Afterwards the person is asked to log in as themselves with the new
	/// password.
	/// </para>
	/// </remarks>
	private void Recover_Click(object sender, RoutedEventArgs e)
	{
		// An empty code means none was made. A first log in by someone who is not an administrator
		// leaves it empty.
		if (_list.RecoveryCode.Length == 0)
		{
			MessageBox.Show(this,
				"No recovery code has been made on this PC.",
				"Staff Folio", MessageBoxButton.OK,
				MessageBoxImage.Information);
			return;
		}

		var window = new UserWindow(UserWindowMode.Recover, _list, null, _history, null) { Owner = this };
		// A cancelled recovery changes and saves nothing.
		if (window.ShowDialog() != true || window.User is null)
		{
			return;
		}

		// Made from the key the new password opened, which is what the next
		// log in will open the records with.
		var fresh = Users.NewRecoveryCode(_list, window.PcKey!);
		// The new code is shown only once the list holding it has been saved.
		try
		{
			Users.Save(_store, _list);
		}
		catch (IOException ex)
		{
			MessageBox.Show(this, ex.Message, "Staff Folio",
				MessageBoxButton.OK, MessageBoxImage.Warning);
			return;
		}
		LogInHistory.Note(_history, window.User.Name,
			"Recovery code used",
			"New password set");
		LogInHistory.Note(_history, window.User.Name,
			"New recovery code made", "");
		new RecoveryCodeWindow(fresh,
			"If an administrator forgets their password, this code is the only way to set a new one and get back into Staff Folio. Give it only to the people allowed to do that, such as the owner and the HR manager, and keep it away from this computer.")
		{ Owner = this }.ShowDialog();

		// This does not log the person in. They log in again the usual way, and that is how their
		// key is opened.
		NameBox.Text = window.User.Name;
		PasswordBox.Clear();
		MessageText.Visibility = Visibility.Collapsed;
		PasswordBox.Focus();
	}
}
