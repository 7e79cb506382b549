using System.Text.RegularExpressions;

namespace StaffFolio;

/// <summary>Finding words in the manual's source text, one entry per line.</summary>
public static class ManualSearch
{
    /// <summary>How many hits are worth showing.</summary>
    public const int MostHits = 60;

    /// <summary>How the line reads with heading marks, list marks and numbering stripped,
    /// returning the heading depth too (0 = not a heading).</summary>
    public static (int Level, string Text) Parse(string raw)
    {
        // A mark counts only with its trailing space, so "#tag" or "-5" stays as text. Only one
        // mark is removed, so "- 1. x" keeps "1. x".
        var text = raw.Trim();
        int level;
        if (text.StartsWith("### "))
        {
            (level, text) = (3, text[4..]);
        }
        else if (text.StartsWith("## "))
        {
            (level, text) = (2, text[3..]);
        }
        else if (text.StartsWith("# "))
        {
            (level, text) = (1, text[2..]);
        }
        else if (text.StartsWith("- "))
        {
            (level, text) = (0, text[2..]);
        }
        else
        {
            (level, text) = (0, Regex.Replace(text, @"^\d+\.\s+", ""));
        }

        // Bold marks go from anywhere in the line, then the text is trimmed again, so "# **Pay**"
        // gives (1, "Pay").
        return (level, text.Replace("**", "").Trim());
    }

    public record Entry(int Index, int Level, string Text, string Section);

    /// <summary>Where a keyword search lands: an entry number for the manual window to show,
    /// the section's heading, and the text it matched — already cut down to what was asked.</summary>
    public record Hit(int Index, string Title, string Detail, bool IsHeading);

    /// <summary>The whole manual, each row tagged with the heading above it — which is how
    /// a hit on a body line says what section it came from.</summary>
    public static List<Entry> Entries(string manual)
    {
        var list = new List<Entry>();
        var section = "";
        // Windows line ends are normalized first so no stray \r is left on a line.
        foreach (var line in manual.Replace("\r\n", "\n").Split('\n'))
        {
            var (level, text) = Parse(line);
            // Index is taken from list.Count, so it counts kept rows, not source lines.
            if (text.Length == 0)
            {
                continue;
            }

            if (level > 0)
            {
                // A heading is its own section. Body lines before any heading get "".
                section = text;
            }

            list.Add(new(list.Count, level, text, section));
        }

        return list;
    }

    /// <summary>The words worth matching — separated by spaces, tabs or commas.</summary>
    public static string[] Words(string typed) =>
        typed.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public static List<Hit> Find(IReadOnlyList<Entry> entries, string typed)
    {
        var words = Words(typed);
        var hits = new List<Hit>();
        // At least one word needs two or more characters, so a lone single letter finds nothing.
        if (words.Length == 0 || words.All(w => w.Length < 2))
        {
            return hits;   // an empty search finds nothing, rather than every line
        }

        bool All(string text) => words.All(w => text.Contains(w, StringComparison.OrdinalIgnoreCase));

        // Headings are added uncapped and ahead of body lines. The final cut trims the list if
        // headings alone pass MostHits.
        foreach (var e in entries.Where(e => e.Level > 0 && All(e.Text)))
        {
            hits.Add(new(e.Index, e.Text, "", true));
        }

        foreach (var e in entries.Where(e => e.Level == 0 && All(e.Text)))
        {
            if (hits.Count >= MostHits)
            {
                break;
            }

            // The snippet is placed around the first word only, even when several were typed.
            hits.Add(new(e.Index, e.Section, Snippet(e.Text, words[0]), false));
        }

        return hits.Count > MostHits ? hits.GetRange(0, MostHits) : hits;
    }

    /// <summary>A caption too long to show whole, cut to the part with the match in it —
    /// whole words, marked as cut with an ellipsis.</summary>
    public static string Snippet(string text, string word, int length = 110)
    {
        if (text.Length <= length)
        {
            return text;
        }

        // A word that is not found (IndexOf gives -1) is treated as being at the start.
        var at = Math.Max(0, text.IndexOf(word, StringComparison.OrdinalIgnoreCase));
        // Puts the match about a third of the way in without running past the end. E.g. length
        // 300, match at 200: start = min(163, 190) = 163.
        var start = Math.Max(0, Math.Min(at - length / 3, text.Length - length));
        if (start > 0)
        {
            var space = text.IndexOf(' ', start);
            // Moves to the next word start only if that space comes before the match, so the match
            // is never cut.
            if (space >= 0 && space < at)
            {
                start = space + 1;
            }
        }

        var end = Math.Min(text.Length, start + length);
        if (end < text.Length)
        {
            var back = text.LastIndexOf(' ', end);
            // Ends at a space only if it lies past the matched word.
            if (back > at + word.Length)
            {
                end = back;
            }
        }

        // An ellipsis is added on each side that was cut.
        return (start > 0 ? "..." : "") + text[start..end].Trim() + (end < text.Length ? "..." : "");
    }
}
