namespace StaffFolio;

/// <summary>
/// Custom fields - the boxes the agency adds to an employee's record for whatever
/// it wants to track: pay rate, a date of last inspection, a shift, Yes or No, and
/// so on.
///
/// A definition is (name, kind, list of choices); a value is the typed text for
/// that employee.
///
/// Stored stringly, except where sorting and adding up need more than text: a date
/// is kept as yyyy-MM-dd ("2017-03-20") and a number as its invariant digits, so
/// that they sort in the right order and a report can add them up.
/// </summary>
public class CustomField
{
    /// <summary>The row in the CustomFields table. 0 until the field has been saved.</summary>
    public long Id { get; set; }

    /// <summary>The heading above its table column, in the report, and on the form.</summary>
    public string Name { get; set; } = "";

    /// <summary>One of CustomFields.Types.</summary>
    public string Type { get; set; } = CustomFields.Text;

    /// <summary>For a "Pick from a list" field only: its choices, one on each line.</summary>
    public string Choices { get; set; } = "";

    public int SortOrder { get; set; }

    /// <summary>The distinct, non-blank choices, in the order they were typed.</summary>
    public List<string> ChoiceList =>
        Choices.Split('\n').Select(c => c.Trim()).Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>The choices as the form shows them: "Day, Night, Swing".</summary>
    public string ChoicesText => Type == CustomFields.List ? string.Join(", ", ChoiceList) : "";
}

public static class CustomFields
{
    // ---------------------------------------------------------- the kinds

    public const string Text = "Text";
    public const string Number = "Number";
    public const string Date = "Date";
    public const string YesNo = "Yes or No";
    public const string List = "Pick from a list";

    /// <summary>
    /// The Kind box lists the kinds in this order. These strings are what CustomField.Type holds,
    /// and a Type that matches none of them is handled as Text.
    /// </summary>
    public static readonly string[] Types = { Text, Number, Date, YesNo, List };

    // The two answers stored, whatever the question is called.
    public const string Yes = "Yes";
    public const string No = "No";

    // A stored date is in this one form whatever the clerk typed, so that it sorts
    // as a date.
    private const string DateFormat = "yyyy-MM-dd";

    // ---------------------------------------------------------- import keys

    private const string ImportPrefix = "Custom:";

    /// <summary>How an import (and a saved report column) names this field.</summary>
    public static string ImportKey(CustomField f) => ImportPrefix + f.Id;

    public static string ImportName(CustomField f) => f.Name + "  (custom field)";

    /// <summary>The field an import key refers to, or null if the field has since been deleted.</summary>
    public static CustomField? FromImportKey(string key, IEnumerable<CustomField> fields)
    {
        // The prefix is compared by ordinal, so it must match case exactly. A key whose tail is
        // not a number is treated like a deleted field.
        if (!key.StartsWith(ImportPrefix, StringComparison.Ordinal)) return null;
        if (!long.TryParse(key[ImportPrefix.Length..], out long id)) return null;
        return fields.FirstOrDefault(f => f.Id == id);
    }

    // ------------------------------------------------ value <-> storage

    /// <summary>
    /// What a value the clerk typed becomes when it is kept. A date or a number
    /// that will not read comes back as null rather than as rubbish or a lie.
    /// </summary>
    public static string? ToStored(CustomField f, string typed)
    {
        // ToStored returns "" for a blank entry, which clears the value. It returns null only when
        // the text cannot be read as the field's kind, so callers must tell the two apart.
        typed = typed.Trim();
        if (typed.Length == 0) return "";
        switch (f.Type)
        {
            case Number:
            {
                // Dollar signs and commas are dropped before parsing, so "$1,250.50" is stored as
                // "1250.50". Decimal keeps the scale that was typed, so the trailing zero stays.
                string digits = typed.Replace("$", "").Replace(",", "").Trim();
                return decimal.TryParse(digits, System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out decimal d)
                    ? d.ToString(System.Globalization.CultureInfo.InvariantCulture) : null;
            }
            case Date:
            {
                DateTime? d = ImportFields.ParseDate(typed);
                // Invariant culture keeps the stored form the same on every machine, for example
                // "2017-03-20".
                return d == null ? null : d.Value.ToString(DateFormat, System.Globalization.CultureInfo.InvariantCulture);
            }
            case YesNo:
            {
                // The typed text is compared in whatever form ImportFields.Simplify gives it. A
                // typed "x" counts as Yes, like a ticked box.
                string v = ImportFields.Simplify(typed);
                if (v is "yes" or "y" or "true" or "t" or "1" or "x") return Yes;
                if (v is "no" or "n" or "false" or "f" or "0") return No;
                return null;
            }
            case List:
            {
                return MatchChoice(f.ChoiceList, typed);   // null when it is not one of them
            }
            // Text, and any kind not listed above, is kept as the trimmed text.
            default:
                return typed;
        }
    }

    /// <summary>
    /// The stored form of a typed choice: the choice itself if it is one of them
    /// (ignoring letter case and surrounding spaces), then ignoring case and extra
    /// spaces, then matching what the clerk has typed at the start (so "dy" is Day
    /// when that is the only choice that begins with "dy"). One match and no other:
    /// anything looser than that is refused, because "Day" must not quietly become
    /// "Daytime".
    /// </summary>
    public static string? MatchChoice(IReadOnlyList<string> choices, string typed)
    {
        // The exact match is tried first, so "Day" stays Day even when "Daytime" is also a choice.
        string? exact = choices.FirstOrDefault(c => string.Equals(c.Trim(), typed.Trim(), StringComparison.OrdinalIgnoreCase));
        if (exact != null) return exact;

        string simple = ImportFields.Simplify(typed);
        // An empty simplified text would be a prefix of every choice, so it is refused here.
        if (simple.Length == 0) return null;
        var same = choices.Where(c => ImportFields.Simplify(c) == simple).ToList();
        if (same.Count == 1) return same[0];
        // With Day and Night, "ni" gives Night. With Day and Daytime, "d" gives null, because two
        // choices begin that way.
        var startsWith = choices.Where(c => ImportFields.Simplify(c).StartsWith(simple)).ToList();
        return startsWith.Count == 1 ? startsWith[0] : null;
    }

    /// <summary>A stored value read back as a date, wherever it came from.</summary>
    public static DateTime? StoredDate(string stored) =>
        DateTime.TryParseExact(stored, DateFormat, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out DateTime d) ? d : null;

    public static decimal? StoredNumber(string stored) =>
        decimal.TryParse(stored, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal d) ? d : null;

    /// <summary>
    /// The value for a spreadsheet or the printed page: a date is a date, a number
    /// a number, so that Excel sorts and adds them up. Null for an empty cell.
    /// </summary>
    public static object? ForReport(CustomField f, string? stored)
    {
        if (string.IsNullOrEmpty(stored)) return null;
        switch (f.Type)
        {
            // A stored value that does not read as the field's kind is passed on as text rather
            // than dropped.
            case Date:   return StoredDate(stored) is DateTime d ? d : stored;
            case Number: return StoredNumber(stored) is decimal n ? n : stored;
            default:     return stored;
        }
    }

    /// <summary>
    /// The value as the form shows it: a date in local short form, a number
    /// without trailing zeros.
    /// </summary>
    public static string ForScreen(CustomField f, string? stored)
    {
        if (string.IsNullOrEmpty(stored)) return "";
        switch (f.Type)
        {
            case Date:   return StoredDate(stored)?.ToShortDateString() ?? stored;
            // A stored "1250.50" shows as "1250.5", with the decimal mark of the current culture.
            case Number: return StoredNumber(stored) is decimal d ? d.ToString("0.############", System.Globalization.CultureInfo.CurrentCulture) : stored;
            default:     return stored;
        }
    }

    /// <summary>Null if the name will do, else the message to show the person (and why).</summary>
    public static string? NameProblem(string name, long id, IEnumerable<CustomField> existing)
    {
        // The 60-character limit and the duplicate check both apply to the trimmed name.
        name = name.Trim();
        if (name.Length == 0) return "Please type a name for the field.";
        if (name.Length > 60) return "Please keep the name to 60 characters or fewer.";
        // The field's own id is skipped, so saving it again, or changing only the case of its
        // name, is allowed.
        if (existing.Any(f => f.Id != id && string.Equals(f.Name.Trim(), name, StringComparison.OrdinalIgnoreCase)))
            return $"There is already a custom field called \"{name}\".";
        return null;
    }
}
