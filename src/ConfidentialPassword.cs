using System.Linq;
using System.Security.Cryptography;

namespace StaffFolio;

// The password that opens Confidential Records, and the recovery code and keys kept with it.
public static class ConfidentialPassword
{
    public const int MinimumLength = 6;

    private const string SettingName = "ConfidentialPassword";
    private const int Rounds = 200_000;

    // The records' key, wrapped once with the password and once with the recovery code, and the
    // recovery code itself (scrambled). All are kept as settings in the database.
    private const string KeyByPasswordSetting = "ConfidentialKeyByPassword";
    private const string KeyByCodeSetting = "ConfidentialKeyByCode";
    private const string RecoverySettingName = "ConfidentialRecoveryCode";

    // Letters and digits that cannot be mistaken for one another - no 0/O or 1/I.
    private const string CodeLetters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    // Is anyone's password needed to open Confidential Records?
    public static bool IsSet(Database db) => db.GetSetting(SettingName, "").Length > 0;

    // Stores the password on its own, scrambled.
    public static void Set(Database db, string password) =>
        db.SetSetting(SettingName, Scramble(password));

    // Drops the password, and with it the recovery code and the keys.
    public static void Remove(Database db)
    {
        // All four settings are emptied. IsSet, IsEncrypting and HasRecoveryCode each read an
        // empty value as absent.
        db.SetSetting(SettingName, "");
        // The key and its code open the records; over and done with once they are decrypted.
        db.SetSetting(RecoverySettingName, "");
        db.SetSetting(KeyByPasswordSetting, "");
        db.SetSetting(KeyByCodeSetting, "");
    }

    // Whether the key is stored at all - a password from before keys existed does not guess at
    // a key it never had; KeyFromPassword creates and wraps one on the next unlock.
    public static bool IsEncrypting(Database db) => db.GetSetting(KeyByPasswordSetting, "").Length > 0;

    // Sets a new password around a KEY that already exists (Vault.NewKey, or taken from the
    // recovery code): every record is already encrypted with it, so re-wrapping it around a new
    // password costs nothing - which is also why a reset by recovery code never has to read a
    // single record back. The recovery code is NOT made here - a caller has to show it to the
    // owner, so that is up to them.
    public static void Set(Database db, string password, byte[] key)
    {
        Set(db, password);
        // The scramble and the wrapped key come from the same password, so the Matches check and
        // UnwrapKey in KeyFromPassword agree.
        db.SetSetting(KeyByPasswordSetting, Vault.WrapKey(key, password));
    }

    // The records' key, unwrapped with the password. A password from before keys existed gets a
    // new key here, and its old recovery code is dropped, since that code could not open
    // encrypted records. null when the typed text is not the password.
    public static byte[]? KeyFromPassword(Database db, string password)
    {
        // The scramble is checked before any unwrapping, so a wrong password returns null without
        // reaching UnwrapKey.
        if (!Matches(db, password)) return null;
        var wrapped = db.GetSetting(KeyByPasswordSetting, "");
        if (wrapped.Length > 0) return Vault.UnwrapKey(wrapped, password);

        // A password from a version that never had keys: the first unlock gives it one.
        var key = Vault.NewKey();
        // The old code and its wrapped key are cleared together. HasRecoveryCode then turns false,
        // and the callers make a new code around this key.
        db.SetSetting(RecoverySettingName, "");
        db.SetSetting(KeyByCodeSetting, "");
        db.SetSetting(KeyByPasswordSetting, Vault.WrapKey(key, password));
        return key;
    }

    // The records' key, unwrapped with a recovery code. null when the code is not right.
    public static byte[]? KeyFromCode(Database db, string typed)
    {
        if (!RecoveryCodeMatches(db, typed)) return null;
        var wrapped = db.GetSetting(KeyByCodeSetting, "");
        // This unwraps with the tidied code, the same form NewRecoveryCode wrapped with. For
        // example, "ab2c-d3ef" and "AB2CD3EF" give the same key.
        if (wrapped.Length > 0) return Vault.UnwrapKey(wrapped, TidyCode(typed));

        // A code from before keys existed has no key wrapped with it: while nothing is encrypted
        // yet a fresh key will do; once the records are encrypted the code cannot open them.
        return IsEncrypting(db) ? null : Vault.NewKey();
    }

    // Makes a NEW recovery code (the old one stops working) and wraps the key with it, so the key
    // can be taken back with the code (KeyFromCode). Wrapped with the code tidied, so it opens
    // with exactly what the owner types.
    public static string NewRecoveryCode(Database db, byte[] key)
    {
        var code = NewRecoveryCode(db);
        db.SetSetting(KeyByCodeSetting, Vault.WrapKey(key, TidyCode(code)));
        return code;
    }

    // Is there a recovery code at all? An encrypting password without one locks the owner out for
    // good when the password is forgotten, so the password windows check this first and make one.
    public static bool HasRecoveryCode(Database db) => db.GetSetting(RecoverySettingName, "").Length > 0;

    // A recovery code for the owner to write down - remembered only as a scramble, and shown once,
    // in five groups of four.
    public static string NewRecoveryCode(Database db)
    {
        // This draws 20 characters from a 32-letter alphabet, giving 32^20 = 2^100 possible codes.
        var chars = new char[20];
        for (int i = 0; i < chars.Length; i++)
            chars[i] = CodeLetters[RandomNumberGenerator.GetInt32(CodeLetters.Length)];
        var code = new string(chars);
        db.SetSetting(RecoverySettingName, Scramble(code));
        // The scramble holds the 20 bare characters, which is exactly what TidyCode returns. The
        // shown form is five groups of four joined by dashes, 24 characters in all.
        return string.Join("-", Enumerable.Range(0, 5).Select(i => code.Substring(i * 4, 4)));
    }

    // Compared tidied - capitals, with spaces and dashes removed - so the code can be typed
    // either way.
    public static bool RecoveryCodeMatches(Database db, string typed)
    {
        var stored = db.GetSetting(RecoverySettingName, "");
        return Matches(stored, TidyCode(typed));
    }

    /// <summary>
    /// Letters and digits are kept only after upper-casing, so "abcd-efgh" and "ABCD EFGH" both
    /// become "ABCDEFGH".
    /// </summary>
    public static string TidyCode(string typed) => new(typed.ToUpperInvariant()
        .Where(char.IsLetterOrDigit).ToArray());

    // Has the password been typed?
    public static bool Matches(Database db, string password) =>
        Matches(db.GetSetting(SettingName, ""), password);

    // Salt and hash stored together, separated by a colon. Salted PBKDF2 rather than a bare
    // hash, which can be tried billions of times a second on a graphics card.
    public static string Scramble(string password)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        // Each check costs 200,000 rounds of PBKDF2-SHA256. The round count is not stored with the
        // scramble, so changing Rounds makes every stored entry stop matching.
        byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Rounds, HashAlgorithmName.SHA256, 32);
        return $"{Convert.ToBase64String(salt)}:{Convert.ToBase64String(hash)}";
    }

    public static bool Matches(string stored, string password)
    {
        // Anything without exactly one colon fails to match, including the empty setting when no
        // password is set.
        var parts = stored.Split(':');
        if (parts.Length != 2) return false;
        try
        {
            var salt = Convert.FromBase64String(parts[0]);
            var hash = Convert.FromBase64String(parts[1]);
            // The hash length comes from the stored entry. FixedTimeEquals takes the same time
            // wherever the bytes differ.
            return CryptographicOperations.FixedTimeEquals(
                Rfc2898DeriveBytes.Pbkdf2(password, salt, Rounds, HashAlgorithmName.SHA256, hash.Length), hash);
        }
        catch (FormatException)
        {
            return false;   // a hand-edited entry
        }
    }
}
