using System.IO;
using System.Security.Cryptography;
using System.Windows;

namespace StaffFolio;

// The one password that opens Confidential Records. It is kept scrambled in the database
// (see ConfidentialPassword).
//
// If the owner has set one, the confidential records (I-9 forms, medical records and
// discipline records) are kept encrypted, with a key the password wraps (see Vault).
public partial class ConfidentialPasswordWindow : Window
{
    private readonly Database _db;
    private readonly bool _hasPassword;
    private readonly bool _reset;

    // The password can be typed hidden (dots) or shown (plain) - the tick box switches between them.
    // Every field is read from whichever box is visible.
    private readonly (System.Windows.Controls.PasswordBox Hidden, System.Windows.Controls.TextBox Shown)[] _boxes;
    private bool Showing => ShowBox.IsChecked == true;
    private bool IsShown(int i) => Showing || (_reset && i == 0);   // on Reset the Current box is a recovery code, which is shown
    /// <summary>
    /// The two boxes of a pair are synced only when the tick box is clicked, so text has to be read
    /// from the box that is visible. Reading the collapsed box would return stale text.
    /// </summary>
    private string Typed(int i) => IsShown(i) ? _boxes[i].Shown.Text : _boxes[i].Hidden.Password;

    // The key that opens the records. On Reset it is taken (unwrapped) with the recovery
    // code; otherwise with the current password, or it is a new key when there is no password
    // yet. The new password is wrapped around it.
    private byte[]? _key;

    public ConfidentialPasswordWindow(Database db, bool reset = false)
    {
        InitializeComponent();
        _db = db;
        _reset = reset;
        _hasPassword = ConfidentialPassword.IsSet(db);
        // The order of these pairs fixes the indexes used throughout: 0 is the current password
        // (or the recovery code), 1 is the new password and 2 is the repeat.
        _boxes = [(CurrentBox, CurrentText), (NewBox, NewText), (RepeatBox, RepeatText)];

        if (reset)
        {
            Title = "Reset the Confidential Records Password";
            ExplainText.Text = "Type the recovery code that was written down when the password was set, then choose a new password. The code can be typed with or without the dashes.";
            CurrentLabel.Text = "Recovery code *";
            CurrentBox.Visibility = Visibility.Collapsed;   // a recovery code is typed in the clear
            CurrentText.Visibility = Visibility.Visible;
            RemoveButton.Visibility = NewCodeButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            ExplainText.Text = _hasPassword
                ? "Confidential Records is protected by a password. Type the current password to change or remove it, or to make a new recovery code."
                : "Set a password that must be typed before Confidential Records (I-9 forms, medical records and discipline records) can be seen. Staff Folio also encrypts those records and the contractor documents with it. Each company has its own password.";
            CurrentPanel.Visibility = RemoveButton.Visibility = NewCodeButton.Visibility = _hasPassword ? Visibility.Visible : Visibility.Collapsed;
        }
        NewLabel.Text = $"New password *  (at least {ConfidentialPassword.MinimumLength} characters)";

        // With no password set, the Current panel is collapsed, so the cursor starts on the new
        // password instead.
        Loaded += (_, _) => Focus(_hasPassword ? 0 : 1);
    }

    private void Show_Click(object sender, RoutedEventArgs e)
    {
        // On Reset, box 0 stays the plain recovery-code box, so the loop starts at 1. The text is
        // copied before visibility changes, so nothing typed is lost.
        for (int i = _reset ? 1 : 0; i < _boxes.Length; i++)
        {
            var (hidden, shown) = _boxes[i];
            if (Showing) shown.Text = hidden.Password;
            else hidden.Password = shown.Text;
            shown.Visibility = Showing ? Visibility.Visible : Visibility.Collapsed;
            hidden.Visibility = Showing ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    // Checks the current password, or on Reset the recovery code, and takes the records' key
    // from it (KeyFromPassword, KeyFromCode) - the key the new password has to wrap around, or
    // the records could not be unlocked.
    private bool CurrentIsRight()
    {
        if (_reset)
        {
            _key = ConfidentialPassword.KeyFromCode(_db, Typed(0));
            if (_key is not null) return true;
            // KeyFromCode returns null both for a wrong code and for a matching code that has no
            // wrapped key once records are encrypted. Matching again tells these apart, so the
            // right message is shown.
            Tell(ConfidentialPassword.RecoveryCodeMatches(_db, Typed(0))
                ? "That recovery code was made before the records were encrypted, so it cannot open them."
                : "That recovery code is not right.");
            Focus(0);
            return false;
        }
        // With no password yet, a fresh key is made here. It is stored only when Set wraps it on
        // Save.
        _key = _hasPassword ? ConfidentialPassword.KeyFromPassword(_db, Typed(0)) : Vault.NewKey();
        if (_key is not null) return true;
        Tell("The current password is not right.");
        Clear(0);
        Focus(0);
        return false;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // This runs first, so _key is filled before the lines below use it with the null-forgiving
        // operator.
        if (!CurrentIsRight()) return;
        if (Typed(1).Length < ConfidentialPassword.MinimumLength)
        {
            Tell($"Please type a new password of at least {ConfidentialPassword.MinimumLength} characters.");
            Focus(1);
            return;
        }
        if (Typed(1) != Typed(2))
        {
            Tell("The two new passwords are not the same. Please type them again.");
            Clear(1);
            Clear(2);
            Focus(1);
            return;
        }

        // On Reset a new code is always made afterwards, so the code just used stops working.
        ConfidentialPassword.Set(_db, Typed(1), _key!);
        if (_reset || !ConfidentialPassword.HasRecoveryCode(_db))
            ShowNewCode();   // an encrypting password with no code is a trap - see HasRecoveryCode
        // Encrypting runs last, after the key is wrapped by the new password. The records are
        // therefore encrypted with a key the stored settings can unwrap.
        ConfidentialSession.EncryptPending(this, _db, _key!);
        DialogResult = true;
    }

    private void NewCode_Click(object sender, RoutedEventArgs e)
    {
        if (!CurrentIsRight()) return;
        if (MessageBox.Show(this, "Make a new recovery code?\n\nThe old recovery code will stop working.", "Staff Folio",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        ShowNewCode();
    }

    private void ShowNewCode()
    {
        var code = ConfidentialPassword.NewRecoveryCode(_db, _key!);
        new RecoveryCodeWindow(code, null) { Owner = this }.ShowDialog();
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (!CurrentIsRight()) return;
        if (MessageBox.Show(this, "Remove the password?\n\nAnyone who can open Staff Folio on this computer will be able to see Confidential Records, and the records will no longer be encrypted.", "Staff Folio",
                MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;

        try
        {
            // Decrypt every record first, and only then drop the password. If something cannot be
            // read or written, the password is kept - otherwise whoever still holds it could not
            // open those records either.
            var key = _key!;
            WorkingWindow.Run(this, "Removing the encryption...",
                () => Vault.DecryptAll(_db, key).ToString());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            Tell("The password was not removed, because some records could not be decrypted:\n\n" + ex.Message);
            return;
        }
        // This is reached only when DecryptAll finished without one of the caught exceptions.
        ConfidentialPassword.Remove(_db);
        DialogResult = true;
    }

    private void Clear(int i)
    {
        _boxes[i].Hidden.Clear();
        _boxes[i].Shown.Clear();
    }

    private void Focus(int i)
    {
        if (IsShown(i)) _boxes[i].Shown.Focus();
        else _boxes[i].Hidden.Focus();
    }

    private void Tell(string message) => MessageBox.Show(this, message, "Staff Folio",
        MessageBoxButton.OK, MessageBoxImage.Information);
}

// Opens Confidential Records for this visit (Vault.Key), and closes them again.
internal static class ConfidentialSession
{
    // Unlocking also finishes any encrypting that was left undone. Records that still cannot be
    // encrypted stay unencrypted and wait for the next unlock, which is better than losing them.
    // A password without a recovery code (see ConfidentialPassword.HasRecoveryCode) is given one
    // here, on the strength of having just been typed, before its key - and so the records - can
    // be lost.
    public static bool Unlock(Window owner, Database db, string typed)
    {
        var key = ConfidentialPassword.KeyFromPassword(db, typed);
        if (key is null) return false;
        // The key is set as soon as the password matches. A missing recovery code is then made
        // around this same key, before any record is encrypted with it.
        Vault.Key = key;
        if (!ConfidentialPassword.HasRecoveryCode(db))
        {
            MessageBox.Show(owner, "Staff Folio now encrypts Confidential Records with this password.\n\nA new recovery code is needed, because an earlier code cannot open encrypted records. Write the new code down when it appears.", "Staff Folio",
                MessageBoxButton.OK, MessageBoxImage.Information);
            new RecoveryCodeWindow(ConfidentialPassword.NewRecoveryCode(db, key), null) { Owner = owner }.ShowDialog();
        }
        // EncryptPending catches its own IO, access and crypto failures. Unlock still returns
        // true, even if some records stay unencrypted.
        EncryptPending(owner, db, key);
        return true;
    }

    public static void EncryptPending(Window owner, Database db, byte[] key)
    {
        try
        {
            // Checking first means no working window appears when nothing is left to encrypt.
            if (!Vault.NeedsEncrypting(db)) return;
            WorkingWindow.Run(owner, "Encrypting Confidential Records...",
                () => Vault.EncryptAll(db, key).ToString());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            MessageBox.Show(owner, "Some confidential records could not be encrypted yet. Staff Folio will try again the next time Confidential Records is unlocked.\n\n" + ex.Message,
                "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // "db" is null when the file is being closed, so there is no database left to clear.
    public static void Lock(Database? db)
    {
        // The key is dropped first, so it is cleared even when db is null or clearing the copies
        // fails.
        Vault.Key = null;
        if (db is null) return;
        try
        {
            Vault.ClearViewCopies(db);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The copies are left behind.
        }
    }
}
