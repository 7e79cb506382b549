using System.Text.RegularExpressions;
using UglyToad.PdfPig;

namespace StaffFolio;

/// <summary>Text from a typed PDF, and a guess at which fields its forms fill in.</summary>
public static class DocumentReader
{
    /// <summary>Fewer than this many letters on a page means it is a scan.</summary>
    const int MinLetters = 40;

    /// <summary>The text the form's creator typed itself.</summary>
    public static List<string> ReadTypedText(string pdfPath)
    {
        var lines = new List<string>();
        try
        {
            using var pdf = PdfDocument.Open(pdfPath);
            // Only the first 30 pages are read; later pages never reach the lines.
            foreach (var page in pdf.GetPages().Take(30))
            {
                // PdfPig gives words, not lines, so the rows are rebuilt from the
                // words' positions here.
                var rows = new List<List<UglyToad.PdfPig.Content.Word>>();
                // PDF heights grow upward, so sorting by Bottom, largest first, takes words top to
                // bottom. A word joins the last row when its bottom is within half that row's
                // first word height, or 2 units if that is more. For a first word at 700 and 10
                // high, 696 joins (4 < 5) and 694 starts a new row.
                foreach (var word in page.GetWords().OrderByDescending(w => w.BoundingBox.Bottom))
                {
                    var row = rows.Count > 0 ? rows[^1] : null;
                    if (row is not null &&
                        Math.Abs(word.BoundingBox.Bottom - row[0].BoundingBox.Bottom) < Math.Max(2, row[0].BoundingBox.Height * 0.5))
                    {
                        row.Add(word);
                    }
                    else
                    {
                        rows.Add([word]);
                    }
                }
                // Each row is read left to right, its words joined by single spaces.
                lines.AddRange(rows.Select(r => string.Join(" ", r.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text))));
            }
        }
        catch (Exception)
        {
            // A PDF whose text cannot be read is treated as a scan.
        }
        // A failure partway through still returns the lines of the pages read before it.
        return lines;
    }

    /// <summary>The text on a form, from the PDF's own text or, failing that, from
    /// OCR of what is printed in it.</summary>
    public static async Task<ReadResult> ReadAsync(string pdfPath)
    {
        var lines = await Task.Run(() => ReadTypedText(pdfPath));
        // The letters are counted over all lines together, so the threshold is a total across the
        // pages read.
        if (lines.Sum(l => l.Count(char.IsLetter)) >= MinLetters)
        {
            return new ReadResult(lines, Scanned: false);
        }
        // When OCR is used, any text the PDF did yield is dropped.
        return new ReadResult(await OcrService.ReadPdfAsync(pdfPath), Scanned: true);
    }

    public record ReadResult(List<string> Lines, bool Scanned);

    /// <summary>
    /// Every label of the fields a scan can fill in, and of the whole name and
    /// city, state and zip lines, with its pattern and field, longest first so that
    /// a longer label wins over a shorter one it contains.
    /// </summary>
    static readonly (string Label, Regex Pattern, string Key)[] Labels =
        ImportFields.All
            .Where(f => f.Scan || f.Key is "FullName" or "CityStateZip")
            .SelectMany(f => f.Labels.Select(label => (label, LabelPattern(label), f.Key)))
            .OrderByDescending(l => l.label.Length)
            .ToArray();

    /// <summary>Characters trimmed from around a value.</summary>
    static readonly char[] Junk = [' ', ':', '-', '_', '.', '|', '\t', ',', ';'];

    /// <summary>A label: its words one after another with any spacing, however it
    /// is cased, read through the easy OCR slips, and not part of a longer word.
    /// OCR cannot tell a capital I, a lower case l, a vertical bar and the digit 1
    /// apart, or a capital O from a zero.</summary>
    static Regex LabelPattern(string label)
    {
        // Only lower case o, l and i get alternatives. "Cell" becomes "Ce[l1I|][l1I|]", which also
        // matches "Ce11".
        string glyph = string.Concat(label.Select(c => c switch
        {
            ' ' => @"\s*",
            'o' => "[o0]",
            'l' => "[l1I|]",
            'i' => "[i1l]",
            _ => Regex.Escape(c.ToString()),
        }));
        // Lookarounds keep "Name" from matching inside "Surname". They test only ASCII letters and
        // digits.
        return new Regex(@"(?<![A-Za-z0-9])" + glyph + @"(?![A-Za-z0-9])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }

    /// <summary>Guesses for a form's fields, from its lines of text.
    ///
    /// A value follows its label on the same line or, when the label stands alone
    /// at the end of its line, is the whole next line.</summary>
    public static Dictionary<string, string> Suggest(IReadOnlyList<string> lines)
    {
        var suggestions = new Dictionary<string, string>();
        // Labels are found for every line up front so that a line can ask whether the next one has
        // any.
        var found = lines.Select(FindLabels).ToList();

        // Once the word Emergency has been seen, a name and a phone belong to an
        // emergency contact; a second name moves on to the second contact.
        bool emergency = false;
        int contact = 1;

        for (int line = 0; line < lines.Count; line++)
        {
            string text = lines[line];
            if (found[line].Count == 0)
            {
                // A heading carries the word, a sentence does not.
                if (text.Contains("emergency", StringComparison.OrdinalIgnoreCase) && text.Length < 60)
                {
                    emergency = true;
                }
                continue;
            }
            for (int i = 0; i < found[line].Count; i++)
            {
                var (_, valueStart, field) = found[line][i];
                // A value runs to where the next label on the line begins, or to the line's end.
                int next = i + 1 < found[line].Count ? found[line][i + 1].Start : text.Length;
                string value = text[valueStart..next].Trim(Junk);

                // The label sits on its own line and the value is on the next.
                if (value.Length == 0 && i == found[line].Count - 1 && line + 1 < lines.Count && found[line + 1].Count == 0 && lines[line + 1].Length <= 60)
                {
                    value = lines[line + 1].Trim(Junk);
                }

                // This comes before the empty check, so an emergency label with no value still
                // starts the emergency part.
                if (field.StartsWith("Emergency"))
                {
                    emergency = true;
                }
                if (value.Length == 0 || value.Length > 100)
                {
                    continue;
                }
                if (!field.StartsWith("Emergency") && emergency)
                {
                    // Only a name arriving after contact 1 has one moves on to contact 2. Later
                    // names are dropped, because TryAdd keeps the first value.
                    if (field == "FullName" && suggestions.ContainsKey($"Emergency{contact}Name") && contact == 1)
                    {
                        contact = 2;
                    }
                    // Other fields, such as an address, keep their own key even in the emergency
                    // part.
                    field = field switch
                    {
                        "FullName" => $"Emergency{contact}Name",
                        "Phone" => $"Emergency{contact}Phone",
                        _ => field,
                    };
                }
                // The relationship skips the switch above, since its key already starts with
                // Emergency.
                if (field == "Emergency1Relationship" && contact == 2)
                {
                    field = "Emergency2Relationship";
                }
                suggestions.TryAdd(field, value);
            }
        }

        // Parts already suggested by labels of their own win over those split from the full name.
        if (suggestions.Remove("FullName", out string? full))
        {
            var (first, middle, last) = ImportFields.SplitName(full);
            if (first.Length > 0)
            {
                suggestions.TryAdd("FirstName", first);
            }
            if (middle.Length > 0)
            {
                suggestions.TryAdd("MiddleName", middle);
            }
            if (last.Length > 0)
            {
                suggestions.TryAdd("LastName", last);
            }
        }
        // The line is removed even when it cannot be split, and then nothing takes its place.
        if (suggestions.Remove("CityStateZip", out string? csz) && ImportFields.SplitCityStateZip(csz) is var place && place is not null)
        {
            suggestions.TryAdd("City", place.Value.City);
            suggestions.TryAdd("State", place.Value.State);
            suggestions.TryAdd("Zip", place.Value.Zip);
        }
        return suggestions;
    }

    record Hit(int Start, int ValueStart, string Key);

    /// <summary>Every label on a line, where it begins and where its value does.</summary>
    static List<Hit> FindLabels(string line)
    {
        var found = new List<(int Start, int End, int ValueStart, string Key)>();
        foreach (var (label, pattern, key) in Labels)
        {
            foreach (Match match in pattern.Matches(line))
            {
                int at = match.Index, end = match.Index + match.Length;
                // Labels run longest first, so a shorter label inside a span already claimed is
                // skipped. A longer match that was rejected claims nothing.
                if (found.Any(h => at < h.End && end > h.Start))
                {
                    continue; // the longer label got here first
                }

                // A label followed, past any spaces, hashes or dots, by a colon or
                // semicolon names a field: "Zip:", "Phone #:".
                int value = end;
                while (value < line.Length && line[value] is ' ' or '#' or '.')
                {
                    value++;
                }
                bool punctuated = value < line.Length && line[value] is ':' or ';';

                // So does a label of more than one word when nothing but numbering,
                // bullets and the like runs up to it: "2. First name".
                bool leading = Regex.IsMatch(line[..at], @"^[\s\d.)(*•-]*$");
                // A one-word label with no colon after it is ignored, so such a word in running
                // text names no field.
                if (punctuated || (leading && label.Contains(' ')))
                {
                    // The value begins just past the colon, or right after an unpunctuated label.
                    found.Add((at, end, punctuated ? value + 1 : end, key));
                }
            }
        }

        // Sorting by position lets each label's value end where the next label begins.
        return found.OrderBy(h => h.Start).Select(h => new Hit(h.Start, h.ValueStart, h.Key)).ToList();
    }
}
