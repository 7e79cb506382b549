using System.IO;
using System.Security;
using System.Text.Json;
using Microsoft.Win32;

namespace StaffFolio;

/// <summary>
/// One account on Staff Folio, as it is stored.
///
/// <para>
/// The password is kept only in scrambled form; checking one is done by scrambling what was typed the same
/// way and comparing the two. <see cref="Key"/> holds the licence key wrapped with the person's password, so
/// it can be opened while they are logged in.
/// </para>
/// </summary>
public class UserAccount
{
    /// <summary>The only thing that tells one account from another.</summary>
    public string Name { get; set; } = "";

    /// <summary>What the password is kept as, which is its scrambled form and not the password itself.</summary>
    public string Password { get; set; } = "";

    /// <summary>
    /// The licence key, wrapped with the password, so that the person gets it while they are logged in.
    /// Empty when there was no key to wrap.
    /// </summary>
    public string Key { get; set; } = "";

    /// <summary>Somebody who can do anything, and can decide who else can.</summary>
    public bool Administrator { get; set; }

    /// <summary>When the account was made.</summary>
    public DateTime Created { get; set; }

    /// <summary>When this person last got past the password question, or null if they never have.</summary>
    public DateTime? LastLogIn { get; set; }

    /// <summary>What the account is, as the Users dialogue says it.</summary>
    public string Role => Administrator ? "Administrator" : "User";

    /// <summary>When someone last got past the password question, as Staff Folio says it.</summary>
    public string LastLogInText => LastLogIn?.ToString("MMM d, yyyy  h:mm tt") ?? "Never";
}

/// <summary>
/// What is kept about who is allowed to use Staff Folio. Every user is in <see cref="Users"/>.
///
/// <para>
/// <see cref="Version"/> goes up on every save, so that when more than one copy is found the newest is used.
/// <see cref="RecoveryCode"/> lets an administrator who has lost their password get back in; only its
/// scrambled form is kept.
/// </para>
/// </summary>
public class UserList
{
    /// <summary>
    /// Load keeps the copy with the highest Version. When two copies tie, the first one read wins:
    /// folders in the order given, then the registry.
    /// </summary>
    public int Version { get; set; }

    /// <summary>
    /// A copy whose Users is missing is ignored by Load.
    /// </summary>
    public List<UserAccount> Users { get; set; } = new();

    /// <summary>The scrambled recovery code. Empty until somebody asks for one.</summary>
    public string RecoveryCode { get; set; } = "";

    /// <summary>
    /// The licence key wrapped with the recovery code, so that recovering a password also gets the key back.
    /// Empty until there is a code and a key to wrap.
    /// </summary>
    public string KeyByCode { get; set; } = "";
}

/// <summary>
/// Where <see cref="UserList"/> lives: a file in each of the given folders, and a value under the current
/// user's registry key when a registry path is given.
/// </summary>
public sealed class UserStore(string[] folders, string? registryPath)
{
    /// <summary>
    /// Every folder uses the same file name. A copy saved under another name would not be read.
    /// </summary>
    private const string FileName = "users.dat";
    private const string ValueName = "Users";

    private readonly string[] _folders = folders;
    private readonly string? _registryPath = registryPath;

    /// <summary>
    /// The order of these places decides which copy wins when versions tie. The registry value sits
    /// under the current user, so each Windows user can have a different one.
    /// </summary>
    public static UserStore Default => new(
        [
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "StaffFolio"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StaffFolio"),
            @"C:\StaffFolio\data"
        ],
        @"Software\StaffFolio");

    /// <summary>Every copy of the list this PC can read, each as the text it was kept as.</summary>
    public List<string> ReadAll()
    {
        var all = new List<string>();
        // Each place is tried on its own. A folder that cannot be read is skipped, and the others
        // are still read.
        foreach (string folder in _folders)
        {
            try
            {
                string file = Path.Combine(folder, FileName);
                if (File.Exists(file))
                {
                    all.Add(File.ReadAllText(file));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        if (_registryPath is not null)
        {
            try
            {
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(_registryPath);
                // OpenSubKey gives null when the key is missing. A value that is not a string is
                // ignored.
                if (key?.GetValue(ValueName) is string text)
                {
                    all.Add(text);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
            {
            }
        }

        // The result may be empty. Copies come in folder order, then the registry copy.
        return all;
    }

    /// <summary>
    /// Puts the list in every folder and in the registry. True when at least one of them took it.
    /// </summary>
    public bool Write(string text)
    {
        bool written = false;
        // A failure in one place does not stop the others. Some copies can therefore be older than
        // others; Load picks by Version, so an older copy loses.
        foreach (string folder in _folders)
        {
            try
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, FileName), text);
                written = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }

        if (_registryPath is not null)
        {
            try
            {
                using RegistryKey key = Registry.CurrentUser.CreateSubKey(_registryPath);
                key.SetValue(ValueName, text);
                written = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
            {
            }
        }

        return written;
    }
}

/// <summary>
/// Who may use Staff Folio, how they prove it, and when they last did.
///
/// <para>
/// Passwords are kept scrambled and cannot be turned back. An administrator who forgets theirs can use the
/// recovery code instead, when one has been made. <see cref="KeyFor"/> opens the licence key wrapped with a
/// person's password, and <see cref="KeyFromCode"/> the one wrapped with the recovery code.
/// </para>
/// </summary>
public static class Users
{
    /// <summary>Fewer characters than this is easy to guess by running through every combination of them.</summary>
    public const int MinimumPasswordLength = 8;

    /// <summary>How many tries are allowed at the password.</summary>
    public const int Tries = 5;

    /// <summary>The longest user name allowed.</summary>
    public const int MaximumNameLength = 40;

    /// <summary>Letters and numbers a person copes with reading: none of the ones that look like something else (I, O, 0 and 1 are all left out).</summary>
    private const string CodeLetters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// The newest copy of the list that can be read, or an empty list when there is none.
    /// </summary>
    public static UserList Load(UserStore store)
    {
        UserList? newest = null;
        // A copy that is not valid JSON, or that holds JSON null, is skipped rather than failing
        // the load.
        foreach (string text in store.ReadAll())
        {
            try
            {
                UserList? list = JsonSerializer.Deserialize<UserList>(text);
                if (list?.Users is null)
                {
                    continue;
                }
                // The comparison is strictly greater, so on a tie the copy read earlier is kept.
                if (newest is null || list.Version > newest.Version)
                {
                    newest = list;
                }
            }
            catch (JsonException)
            {
            }
        }

        // When nothing can be read, the result is an empty list with Version 0 and no
        // administrator.
        return newest ?? new UserList();
    }

    /// <summary>
    /// Raises the version and writes the list; throws when it could not be written anywhere.
    /// </summary>
    public static void Save(UserStore store, UserList list)
    {
        // The raised Version stays on the list even when writing fails and an exception is thrown.
        list.Version++;
        if (!store.Write(JsonSerializer.Serialize(list)))
        {
            throw new IOException("Staff Folio could not save the list of users on this PC.");
        }
    }

    /// <summary>Whoever has this name in this list, which is only one person because names cannot be repeated.</summary>
    public static UserAccount? Find(UserList list, string name) =>
        list.Users.FirstOrDefault(u => string.Equals(u.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>What is wrong with this name, or null when it is all right. <paramref name="self"/> is the account being changed, if there is one, so keeping its own name does not count as using it.</summary>
    public static string? CheckName(UserList list, string name, UserAccount? self = null)
    {
        // Names are trimmed before they are counted, matching how Add and Find handle them.
        name = name.Trim();
        if (name.Length == 0)
        {
            return "Type a user name.";
        }
        if (name.Length > MaximumNameLength)
        {
            return $"A user name can have up to {MaximumNameLength} characters.";
        }

        UserAccount? other = Find(list, name);
        // ReferenceEquals lets an account keep its own name, even in different case. Find ignores
        // case, so "dana" clashes with "Dana".
        return other is not null && !ReferenceEquals(other, self) ? "There is already a user with that name." : null;
    }

    public static string? CheckPassword(string password, string repeat)
    {
        // The password is not trimmed, so spaces count toward the eight characters.
        if (password.Length < MinimumPasswordLength)
        {
            return $"A password needs at least {MinimumPasswordLength} characters.";
        }

        return password != repeat ? "The two passwords are not the same. Type them again." : null;
    }

    /// <summary>
    /// Add does not check the name or the password itself. Callers use CheckName and CheckPassword
    /// for that.
    /// </summary>
    public static UserAccount Add(UserList list, string name, string password, bool administrator, DateTime now, byte[]? pcKey = null)
    {
        var account = new UserAccount
        {
            Name = name.Trim(),
            Administrator = administrator,
            Created = now
        };
        SetPassword(account, password, pcKey);
        list.Users.Add(account);
        return account;
    }

    /// <summary>Whether the list holds a licence key for anybody, wrapped by a password or by the recovery code.</summary>
    public static bool HasKey(UserList list) =>
        list.KeyByCode.Length > 0 || list.Users.Any(u => u.Key.Length > 0);

    /// <summary>
    /// The licence key for this person, or null when they have none or it cannot be opened with this password.
    /// </summary>
    public static byte[]? KeyFor(UserAccount user, string password) =>
        user.Key.Length == 0 ? null : Vault.UnwrapKey(user.Key, password);

    /// <summary>
    /// The licence key opened with a recovery code, or null when the list holds none. The
    /// <paramref name="typed"/> code is tidied first.
    /// </summary>
    public static byte[]? KeyFromCode(UserList list, string typed) =>
        list.KeyByCode.Length == 0 ? null : Vault.UnwrapKey(list.KeyByCode, ConfidentialPassword.TidyCode(typed));

    /// <summary>Who is signing in, if the name and password match somebody, recording the time they did.</summary>
    public static UserAccount? LogIn(UserList list, string name, string password, DateTime now)
    {
        // The name is matched trimmed and without regard to case. The password must match exactly.
        UserAccount? user = Find(list, name);
        if (user is null || !ConfidentialPassword.Matches(user.Password, password))
        {
            return null;
        }

        // Only the account in memory is changed here. The time is kept only once the list is
        // saved.
        user.LastLogIn = now;
        return user;
    }

    /// <summary>Whether a password is this person's.</summary>
    public static bool PasswordMatches(UserAccount user, string password) =>
        ConfidentialPassword.Matches(user.Password, password);

    /// <summary>
    /// Sets somebody's password, and wraps the licence key with it when there is one.
    /// </summary>
    public static void SetPassword(UserAccount user, string password, byte[]? pcKey = null)
    {
        user.Password = ConfidentialPassword.Scramble(password);
        // When no key is given, any key already held is dropped, because the old one was wrapped
        // with the previous password.
        user.Key = pcKey is null ? "" : Vault.WrapKey(pcKey, password);
    }

    public static int Administrators(UserList list) => list.Users.Count(u => u.Administrator);

    /// <summary>What stops somebody being removed, or null when they can be. Nobody removes themselves, and at least one administrator is needed.</summary>
    public static string? WhyNotRemove(UserList list, UserAccount user, UserAccount current)
    {
        // Accounts are compared by reference, so current must come from this same list.
        if (ReferenceEquals(user, current))
        {
            return "You cannot remove yourself. Another administrator can remove you.";
        }

        // The count includes the user themselves, so with one administrator left the answer is no.
        return user.Administrator && Administrators(list) <= 1
            ? "This is the only administrator. Staff Folio needs at least one."
            : null;
    }

    /// <summary>What stops somebody's role being changed, or null when it can be. The last administrator stays one.</summary>
    public static string? WhyNotChangeRole(UserList list, UserAccount user)
    {
        // Only taking away the last administrator is stopped; making somebody an administrator is
        // always allowed.
        return user.Administrator && Administrators(list) <= 1
            ? "This is the only administrator. Staff Folio needs at least one."
            : null;
    }

    /// <summary>
    /// A random recovery code of twenty characters, shown as five groups of four. Only its scrambled form is
    /// kept, along with the licence key wrapped with it.
    /// </summary>
    public static string NewRecoveryCode(UserList list, byte[]? pcKey = null)
    {
        var characters = new char[20];
        for (int i = 0; i < characters.Length; i++)
        {
            // Each of the 20 characters is drawn evenly from 32 letters, giving 32^20 = 2^100
            // possible codes.
            characters[i] = CodeLetters[System.Security.Cryptography.RandomNumberGenerator.GetInt32(CodeLetters.Length)];
        }

        string code = new(characters);
        // This replaces any earlier code and its wrapped key, so the earlier code stops working.
        // Both the scrambled code and the key use the code without dashes.
        list.RecoveryCode = ConfidentialPassword.Scramble(code);
        list.KeyByCode = pcKey is null ? "" : Vault.WrapKey(pcKey, code);
        // An example of the grouped form is "ABCD-EFGH-JKLM-NPQR-STUV".
        return string.Join("-", Enumerable.Range(0, 5).Select(i => code.Substring(i * 4, 4)));
    }

    /// <summary>
    /// An empty RecoveryCode means no code has been made, so nothing typed can match.
    /// </summary>
    public static bool RecoveryCodeMatches(UserList list, string typed) =>
        list.RecoveryCode.Length > 0 && ConfidentialPassword.Matches(list.RecoveryCode, ConfidentialPassword.TidyCode(typed));
}
