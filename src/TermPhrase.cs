using System.Text.RegularExpressions;

namespace StaffFolio;

/// <summary>
/// What an employment agreement says after a number. When a term such as "[Pay] per hour" is answered with
/// the number alone, the blank is widened to take in the words written after it, so that filling the blank
/// in again cannot leave "$24.50 per hour per hour" behind. The same holds for the hours line and for
/// probation and notice periods.
/// </summary>
public static class TermPhrase
{
    /// <summary>The units a rate can be given per.</summary>
    private const string Period = @"(?:hour|hr|day|week|wk|month|mo|year|yr|pay\s+period|annum)";

    /// <summary>A rate's unit after a number, such as "/hr" or "per hour", with an optional full stop.</summary>
    private const string Per = @"(?:\s*/\s*|\s+(?:per|a|an|each)\s+)" + Period + @"\b\.?";

    /// <summary>The length of time after a number on its own.</summary>
    private const string Time = @"\s+(?:\(\s*\d+\s*\)\s+)?(?:calendar\s+|working\s+|business\s+)?(?:days?|weeks?|months?|years?)\b";

    /// <summary>The hint shown for a field, saying what kind of answer it wants.</summary>
    public static string Example(string tag) => tag switch
    {
        "Employee Name" => "Example: Dana Whitfield",
        "First Name" => "Only if it appears by itself, as in \"Dear Dana\"",
        "Last Name" => "Only if it appears by itself, as in \"Ms. Whitfield\"",
        "Employee Address" => "Example: 218 Orchard Lane, Fernbrook, OH 43004",
        "Position" => "Example: Warehouse Supervisor",
        "Department" => "Example: Operations",
        "Department Manager" => "The manager's name, if it is there",
        "Start Date" => "Example: March 4, 2019",
        "Employment Type" => "Example: full-time",
        "Classification" => "Example: non-exempt",
        "Pay" => "The number only. Example: 24.50",
        "Hours" => "The number only. Example: 40",
        "Probation Period" => "The number only. Example: 90",
        "Notice Period" => "The number only. Example: two",
        "Bonus" or "Non-Compete" or "Other Terms" => "The whole term as written, if there is one",
        "Agreement Date" => "Example: March 1, 2019",
        _ => ""
    };

    /// <summary>The terms whose blank Staff Folio may make over, so as to take in what the text says after them.</summary>
    public static bool Applies(string tag) => After.ContainsKey(tag);

    /// <summary>Whether what was typed is just a number: digits with an optional dollar sign, or one of the
    /// written-out numbers.</summary>
    public static bool IsNumberOnly(string typed)
    {
        typed = typed.Trim();
        // Dollar amounts such as "$24.50", "$ 1,200" and "40" pass the pattern. Written numbers
        // are compared without regard to case, so "Two" counts as well as "two".
        return Regex.IsMatch(typed, @"^\$?\s*\d[\d,]*(?:\.\d+)?$") || NumberWords.Contains(typed, System.StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// What to write for a term's blank when somebody has answered it with nothing but a number.
    ///
    /// <para>
    /// The number is looked for in the paragraphs, skipping places where it is only part of a longer word
    /// or number, and the blank is widened to take in the unit written after it (and, for pay, the dollar
    /// sign before it). When no such place is found, the typed text is returned as it is.
    /// </para>
    /// </summary>
    public static string Widen(IEnumerable<string> paragraphs, string tag, string typed)
    {
        typed = typed.Trim();
        if (!After.TryGetValue(tag, out Regex? unit) || !IsNumberOnly(typed))
        {
            return typed;
        }

        // "$24.50" is searched for as "24.50". A written number such as "two" is searched for as
        // typed.
        string digits = typed.TrimStart('$').Trim();
        foreach (string paragraph in paragraphs)
        {
            // Hard spaces are read as ordinary ones.
            string text = paragraph.Replace('\u00A0', ' ');
            int at = 0;
            while (at < text.Length)
            {
                // The search ignores case, so a typed "two" also finds "Two weeks" at the start of
                // a sentence.
                int found = text.IndexOf(digits, at, System.StringComparison.OrdinalIgnoreCase);
                if (found < 0)
                {
                    break;
                }
                int after = found + digits.Length;
                // The search position moves past this match before any check can reject it, so
                // every pass of the loop goes forward.
                at = after;

                // A match inside a longer number is skipped. Typed "240" is not taken from "1240"
                // or from the end of "3,240". "hours, 40" is still accepted because the comma
                // follows a letter.
                if (found > 0 && (char.IsLetterOrDigit(text[found - 1]) || ((text[found - 1] is ',' or '.') && found > 1 && char.IsDigit(text[found - 2]))))
                    continue;
                // A match followed by more digits is skipped. Typed "24.50" is not taken from
                // "24.505", and "40" is not taken from "40.5". "40, with" is still accepted.
                if (after < text.Length && (char.IsLetterOrDigit(text[after]) || ((text[after] is ',' or '.') && after + 1 < text.Length && char.IsDigit(text[after + 1]))))
                    continue;

                int start = found;
                bool money = false;
                if (tag == "Pay")
                {
                    int before = found;
                    // Spaces between the dollar sign and the number are allowed, as in "$ 24.50".
                    while (before > 0 && text[before - 1] == ' ')
                    {
                        before--;
                    }
                    if (before > 0 && text[before - 1] == '$')
                    {
                        start = before - 1;
                        money = true;
                    }
                }

                // The unit pattern starts with \G, so it only counts when the unit comes straight
                // after the number. The pay pattern is wholly optional, so it always succeeds,
                // sometimes with zero length.
                Match after2 = unit.Match(text, after);
                int end = after2.Success ? after + after2.Length : after;
                // A pay may be the dollar amount alone; any other term needs its unit after it.
                if (tag == "Pay" ? money || end != after : end != after)
                {
                    // A closing full stop is cut off, since it is usually the end of the sentence.
                    // "$24.50 per hour." gives "$24.50 per hour".
                    return text[start..end].TrimEnd('.').Trim();
                }
            }
        }
        // When no place is found, the trimmed text is returned as typed, dollar sign included.
        return typed;
    }

    /// <summary>What may follow the number for each term that is answered with one, read from just after the number.</summary>
    private static readonly Dictionary<string, Regex> After = new()
    {
        ["Pay"] = new Regex(@"\G(?:" + Per + @"|\s+(?:hourly|annually|yearly|monthly|weekly)\b)?", RegexOptions.IgnoreCase),
        ["Hours"] = new Regex(@"\G\s+(?:hours?|hrs?)\b\.?(?:" + Per + @")?", RegexOptions.IgnoreCase),
        ["Probation Period"] = new Regex(@"\G" + Time, RegexOptions.IgnoreCase),
        ["Notice Period"] = new Regex(@"\G" + Time, RegexOptions.IgnoreCase)
    };

    /// <summary>The written-out numbers a term may be answered with.</summary>
    private static readonly string[] NumberWords =
    [
        "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten", "eleven",
        "twelve", "fourteen", "fifteen", "twenty", "thirty", "forty", "forty-five", "sixty", "ninety"
    ];
}
