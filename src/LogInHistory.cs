using System.Globalization;

namespace StaffFolio;

/// <summary>
/// One history per PC of who logged in and what each administrator did, kept as a plain text
/// file beside the user list, one line for each thing that happened. Lines stay when a user is
/// removed. It cannot be sealed with the users' key, because most lines are written before
/// anybody has logged in.
/// </summary>
public sealed class LogInHistory
{
    private const string FileName = "loginhistory.txt";
    private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

    private readonly string _path;

    private LogInHistory(string path) => _path = path;

    /// <summary>The same folders the user list and the licence use, the shared one first.</summary>
    public static LogInHistory? OpenDefault() => Open(
    [
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "StaffFolio"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "StaffFolio"),
    ]);

    /// <summary>
    /// The history in the first of the folders that can be written to, or null when none can,
    /// and then no history is kept.
    /// </summary>
    public static LogInHistory? Open(string[] folders)
    {
        foreach (var folder in folders)
        {
            try
            {
                Directory.CreateDirectory(folder);
                var path = Path.Combine(folder, FileName);
                // Opening it for appending proves it can be written before anything is noted.
                using (new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { }
                return new LogInHistory(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
            {
            }
        }
        return null;
    }

    /// <summary>
    /// Adds one line: the time, the user name as typed, what happened and the detail. A null
    /// history is ignored, and a line that cannot be written is dropped, so this never throws.
    /// </summary>
    public static void Note(LogInHistory? history, string user, string what, string detail)
    {
        if (history is null) return;
        // A tab or a line break would split the line, so each becomes a space.
        static string Clean(string text) => text.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        var line = string.Join("\t", DateTime.Now.ToString(TimeFormat, CultureInfo.InvariantCulture),
            Clean(user), Clean(what), Clean(detail)) + Environment.NewLine;
        try
        {
            File.AppendAllText(history._path, line);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>The lines written so far, newest first. A line that cannot be read is left out.</summary>
    public List<Entry> Read()
    {
        var entries = new List<Entry>();
        foreach (var line in File.Exists(_path) ? File.ReadAllLines(_path) : [])
        {
            var parts = line.Split('\t');
            if (parts.Length == 4 && DateTime.TryParseExact(parts[0], TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var when))
            {
                entries.Add(new Entry(when, parts[1], parts[2], parts[3]));
            }
        }
        entries.Reverse();
        return entries;
    }

    /// <summary>One line of the history.</summary>
    public record Entry(DateTime When, string User, string What, string Detail)
    {
        /// <summary>When it happened, as the users list says a last log in.</summary>
        public string WhenText => When.ToString("MMM d, yyyy  h:mm tt");
    }
}
