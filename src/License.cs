using System.Globalization;
using System.IO;
using System.Text;

namespace StaffFolio;

/// <summary>Where the program is, in the trial or the simple license for one PC.</summary>
public enum LicenseState
{
    /// <summary>Day one through fourteen.</summary>
    Trial,

    /// <summary>Day fifteen through twenty-nine with no valid key.</summary>
    PaymentDue,

    /// <summary>Day thirty onward with no valid key.</summary>
    TrialEnded,

    /// <summary>A valid key is entered.</summary>
    Licensed,
}

/// <summary>What a check found and the number worth showing.</summary>
public record LicenseStatus(LicenseState State, int TrialDay)
{
    /// <summary>Days left in the trial, counting today. Zero once the trial is over.</summary>
    public int DaysLeft => Math.Max(0, License.TrialDays - TrialDay + 1);

    /// <summary>Days left before the payment-due notice gives way to the trial-ended state. Zero from day thirty on.</summary>
    public int DaysLeftToPay => Math.Max(0, (License.TrialDays + License.DaysToPay) - TrialDay + 1);
}

/// <summary>
/// Where the trial record is kept: one file in the shared program-data folder, one in this
/// user's local folder, and a copy in the user's registry branch. The longest trial any copy
/// records counts, and each copy carries a check so a hand edit is ignored. The license key and
/// the acceptance record are kept in the two folders.
/// </summary>
public sealed class LicenseStore
{
    private const string TrialFile = "trial.dat";
    private const string KeyFile = "license.txt";
    private const string TrialValue = "Trial";
    private const string AcceptedFile = "accepted.txt";

    private readonly string[] _folders;
    private readonly string? _registryPath;

    public LicenseStore(string[] folders, string? registryPath)
    {
        _folders = folders;
        _registryPath = registryPath;
    }

    public static LicenseStore Default => new(
    [
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "StaffFolio"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StaffFolio"),
    ], @"Software\StaffFolio");

    /// <summary>
    /// Ties both dates to this PC's code, so a trial line copied from another PC or edited by hand
    /// fails. Changing the text before the dates voids every stored trial.
    /// </summary>
    private static string Check(string first, string last, string pcCode) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes($"StaffFolio trial|{first}|{last}|{pcCode}")))[..16];
    private static string Text(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static (DateTime First, DateTime Last)? Parse(string? line, string pcCode)
    {
        var parts = (line ?? "").Trim().Split('|');
        // A wrong field count or check drops this copy before its dates are parsed. A missing or
        // unreadable copy arrives as an empty line and is dropped here too.
        if (parts.Length != 3 || parts[2] != Check(parts[0], parts[1], pcCode)) return null;
        return DateTime.TryParseExact(parts[0], "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                      DateTimeStyles.None, out var first) &&
               DateTime.TryParseExact(parts[1], "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                      DateTimeStyles.None, out var last)
            ? (first, last)
            : null;
    }

    private static string? ReadFile(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path) : null; } catch (IOException) { return null; } catch (UnauthorizedAccessException) { return null; }
    }

    private static bool WriteFile(string folder, string name, string text)
    {
        try
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name), text);
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>The longest trial any copy recorded (first trial day and last), or null.</summary>
    public (DateTime First, DateTime Last)? ReadTrial(string pcCode)
    {
        var all = _folders.Select(f => Parse(ReadFile(Path.Combine(f, TrialFile)), pcCode)).ToList();
        if (_registryPath != null)
        {
            try
            {
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(_registryPath);
                all.Add(Parse(key?.GetValue(TrialValue) as string, pcCode));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (System.Security.SecurityException) { }
        }
        // Takes the earliest first day and the latest last day across valid copies, so deleting or
        // rolling back one copy does not shorten the trial.
        var valid = all.Where(x => x != null).Select(x => x!.Value).ToList();
        return valid.Count == 0
            ? null
            : (valid.Min(x => x.First), valid.Max(x => x.Last));
    }

    public void WriteTrial(DateTime first, DateTime last, string pcCode)
    {
        var line = $"{Text(first)}|{Text(last)}|{Check(Text(first), Text(last), pcCode)}";
        // Every copy is written even if another fails, so a deleted copy is put back.
        foreach (var f in _folders) WriteFile(f, TrialFile, line);
        if (_registryPath == null) return;
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(_registryPath);
            key.SetValue(TrialValue, line);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (System.Security.SecurityException) { }
    }

    /// <summary>Every key stored.</summary>
    public IEnumerable<string> ReadKeys() =>
        _folders.Select(f => ReadFile(Path.Combine(f, KeyFile)))
                .Where(k => !string.IsNullOrWhiteSpace(k))
                .Select(k => k!);

    /// <summary>Saves the key in each folder. True if saved anywhere.</summary>
    public bool WriteKey(string key)
    {
        var ok = false;
        // The |= operator, unlike ||, still tries every folder after one has succeeded.
        foreach (var f in _folders) ok |= WriteFile(f, KeyFile, key);
        return ok;
    }

    /// <summary>Every stored copy of the acceptance record, one line each.</summary>
    public IEnumerable<string> ReadAccepted() =>
        _folders.Select(f => ReadFile(Path.Combine(f, AcceptedFile))).Where(k => !string.IsNullOrWhiteSpace(k)).Select(k => k!.Trim());

    /// <summary>Saves the acceptance record. True if saved anywhere.</summary>
    public bool WriteAccepted(string line)
    {
        var ok = false;
        // As with the key, every folder is tried. Each file holds one line, so a new acceptance
        // replaces the earlier one there.
        foreach (var f in _folders) ok |= WriteFile(f, AcceptedFile, line);
        return ok;
    }
}

/// <summary>One PC's key check and trial clock.</summary>
public static class License
{
    /// <summary>
    /// With DaysToPay 15, days 1 to 14 are Trial, 15 to 29 PaymentDue, and 30 onward TrialEnded. On
    /// day 15 DaysLeft is 0 and DaysLeftToPay is 15. On day 29 DaysLeftToPay is 1.
    /// </summary>
    public const int TrialDays = 14;

    /// <summary>Fifteen more days (day fifteen through twenty-nine) of the payment-due notice after the trial.</summary>
    public const int DaysToPay = 15;

    public const string Price = "$249";

    /// <summary>PCs per license, for writing.</summary>
    public const int PcsPerLicense = 3;

    /// <summary>The same number spelled out, for a sentence that has to read well.</summary>
    public const string PcsPerLicenseText = "three";

    public const string SupportEmail = "support@vendor.example";
    public const string BuyUrl = "https://vendor.example/buy";

    /// <summary>Where a given trial day falls.</summary>
    public static LicenseState StateOn(int day) =>
        day <= TrialDays ? LicenseState.Trial :
        (day <= TrialDays + DaysToPay ? LicenseState.PaymentDue : LicenseState.TrialEnded);

    /// <summary>This PC's code. The same answer every time on the same PC.</summary>
    public static string PcCode()
    {
        var machine = "";
        try
        {
            using var hive = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                                                                     Microsoft.Win32.RegistryView.Registry64);
            using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            machine = key?.GetValue("MachineGuid") as string ?? "";
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        catch (System.Security.SecurityException) { }
        // Without a readable machine ID, the computer name is used instead. That gives a different
        // code, so renaming such a PC changes its code and needs a new key.
        if (machine.Length == 0) machine = Environment.MachineName;
        // The same ID always gives the same code, grouped by four as XXXX-XXXX-XXXX-XXXX.
        return PcCodeFrom(machine);
    }

    /// <summary>The code a given machine's ID gives.</summary>
    public static string PcCodeFrom(string machine) =>
        LicenseKey.Group(LicenseKey.Encode(
            System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes("StaffFolio PC|" + machine))[..10]),
            4);

    /// <summary>The page where the key for this PC is bought.</summary>
    public static string BuyLink(string pcCode) => BuyUrl + "?pc=" + pcCode;

    /// <summary>Where the trial stands today, recording this PC's first and last trial days so a turned-back clock changes nothing.</summary>
    public static LicenseStatus Check(DateTime today, LicenseStore store, string pcCode,
                                      string publicKey = LicenseKey.PublicKey)
    {
        // The time of day is dropped, so every check on one date counts as the same day.
        today = today.Date;
        // A valid key in any folder wins, and the trial record is left untouched.
        if (store.ReadKeys().Any(k => LicenseKey.Verify(k, pcCode, publicKey)))
            return new LicenseStatus(LicenseState.Licensed, 0);
        var recorded = store.ReadTrial(pcCode);
        // Never count backwards once we have seen a later date, however the clock is set now.
        var last = recorded is { } r && r.Last > today ? r.Last : today;
        // First is never later than last. A first run with no record gives first = last = today,
        // which is day 1.
        var first = recorded is { } f && f.First < last ? f.First : last;
        store.WriteTrial(first, last, pcCode);
        // Say the record holds first day 1 and last day 10, and the clock is now set to day 5.
        // Last stays day 10, so this is day 10, not day 5.
        var day = (last - first).Days + 1;
        return new LicenseStatus(StateOn(day), day);
    }

    /// <summary>Saves an entered key if it is the right one for this PC.</summary>
    public static bool Activate(string key, LicenseStore store, string pcCode,
                                 string publicKey = LicenseKey.PublicKey)
    {
        if (!LicenseKey.Verify(key, pcCode, publicKey)) return false;
        // Saved wherever it can be, and an error if it could be saved nowhere.
        if (!store.WriteKey(LicenseKey.Group(key, 5)))
            throw new IOException("The license key is right, but Staff Folio could not save it on this PC.");
        return true;
    }
}

/// <summary>
/// The simple license for one PC. A key is the owner's signature over the PC code it is for.
/// Checking one needs only the PC code, the key, and the public key, so the keys need no
/// server and still cannot be made without the owner's private key.
/// </summary>
public static class LicenseKey
{
    /// <summary>The public key that is built into every copy of the program.</summary>
    public const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEI/Oy+BwmHcXrWfdT1xidxNqKg++/gioyWwbTFSW0GCX8LOyS+cpq832TnIQtRKPuhcbvJzQLZmo8aaZhWpgDCA==";

    /// <summary>The letters keys and PC codes are written in. No letters that are easy to get wrong.</summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>
    /// Sixteen letters of 5 bits are the 10 hash bytes PcCodeFrom keeps.
    /// </summary>
    public const int PcCodeLength = 16;
    /// <summary>
    /// 64 signature bytes are 512 bits, which Encode writes as 103 letters, the last one padded.
    /// Decode reads 515 bits back and drops the 3 spare.
    /// </summary>
    private const int SignatureBytes = 64;

    /// <summary>Bytes to letters, five bits at a time.</summary>
    public static string Encode(byte[] data)
    {
        var sb = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                // Only the low bits still pending are read, so high bits lost as the int keeps
                // shifting do not matter.
                sb.Append(Alphabet[(buffer >> (bits - 5)) & 0x1F]);
                bits -= 5;
            }
        }
        // Leftover bits are padded with zeros on the right to fill one last letter.
        if (bits > 0) sb.Append(Alphabet[(buffer << (5 - bits)) & 0x1F]);
        return sb.ToString();
    }

    /// <summary>Letters back to bytes. Null if there is a letter that should not be there.</summary>
    public static byte[]? Decode(string cleaned)
    {
        var bytes = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var ch in cleaned)
        {
            var value = Alphabet.IndexOf(ch);
            if (value < 0) return null;
            // Kept to 16 bits. At most 12 are ever pending, so nothing needed is masked off.
            buffer = ((buffer << 5) | value) & 0xFFFF;
            bits += 5;
            // Fewer than 8 bits left at the end are padding and are dropped.
            if (bits >= 8) { bytes.Add((byte)((buffer >> (bits - 8)) & 0xFF)); bits -= 8; }
        }
        return bytes.ToArray();
    }

    /// <summary>Capital letters and numbers only, with misreadable letters turned into the digits they stand for.</summary>
    public static string Clean(string text)
    {
        var sb = new StringBuilder();
        // U passes through here but is not in Alphabet, so Decode gives null for any text holding
        // it.
        foreach (var raw in text.ToUpperInvariant())
        {
            // O, I and L are never written by the encoding, so they always mean 0 and 1 when read back.
            if (raw == 'O') sb.Append('0');
            else if (raw is 'I' or 'L') sb.Append('1');
            else if (raw is >= 'A' and <= 'Z' or >= '0' and <= '9') sb.Append(raw);
        }
        return sb.ToString();
    }

    /// <summary>The same thing, written out so a person can read or say it without missing a letter.</summary>
    public static string Group(string text, int size)
    {
        var clean = Clean(text);
        var sb = new StringBuilder();
        for (int i = 0; i < clean.Length; i++)
        {
            if (i > 0 && i % size == 0) sb.Append('-');
            sb.Append(clean[i]);
        }
        return sb.ToString();
    }

    /// <summary>Whether this is a PC code as the program makes it. Any other letters and numbers are not one.</summary>
    public static bool IsPcCode(string text)
    {
        var clean = Clean(text);
        return clean.Length == PcCodeLength && Decode(clean) != null;
    }

    /// <summary>
    /// The code is cleaned first, so case and dashes never change what is signed. Changing this
    /// prefix voids every key already issued.
    /// </summary>
    private static byte[] Payload(string pcCode) =>
        Encoding.UTF8.GetBytes("StaffFolio license 1|" + Clean(pcCode));

    /// <summary>True only if the key was signed for this exact PC code. A made-up PC code with a real key fails.</summary>
    public static bool Verify(string key, string pcCode, string publicKey = PublicKey)
    {
        var data = Decode(Clean(key));
        if (data == null || data.Length != SignatureBytes || !IsPcCode(pcCode)) return false;
        try
        {
            using var ecdsa = System.Security.Cryptography.ECDsa.Create();
            // A badly formed public key string raises FormatException and an unusable key raises
            // CryptographicException. Both count as not valid.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            return ecdsa.VerifyData(Payload(pcCode), data, System.Security.Cryptography.HashAlgorithmName.SHA256);
        }
        catch (System.Security.Cryptography.CryptographicException) { return false; }
        catch (FormatException) { return false; }
    }

    /// <summary>Signs one PC's key with the owner's private key.</summary>
    public static string Sign(System.Security.Cryptography.ECDsa privateKey, string pcCode) =>
        Group(Encode(privateKey.SignData(Payload(pcCode), System.Security.Cryptography.HashAlgorithmName.SHA256)), 5);
}
