/*
 * Turns a spreadsheet file into a list of text rows. Read chooses a reader by file extension:
 * .xlsx and .xlsm go through the zip-based Open XML reader, while .csv, .txt and .tsv are decoded
 * from bytes and split on a guessed delimiter. Both readers can return rows of different widths,
 * so Read then drops blank rows and pads the rest to one width. The xlsx reader first loads the
 * shared strings and which styles are dates, then finds the first sheet through the workbook's
 * relationships, and turns each cell into text; date-styled numbers become yyyy-MM-dd.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace StaffFolio;

/// <summary>
/// Reads .xlsx and .csv files, so the data already keyed in can be brought into
/// Staff Folio. No extra program is needed.
/// </summary>
public static class SpreadsheetReader
{
    /// <summary>
    /// S names the spreadsheet elements, R the relationship-id attribute on a workbook's sheet
    /// entries, and PR the elements of the package relationships part.
    /// </summary>
    static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    static readonly XNamespace PR = "http://schemas.openxmlformats.org/package/2006/relationships";

    public static List<string[]> Read(string path)
    {
        // Lower-cased so that ".XLSX" or ".Csv" reach the same case as their lower-case forms.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        List<string[]> rows;
        switch (ext)
        {
            case ".xlsx":
            case ".xlsm":
                rows = ReadXlsx(path);
                break;
            case ".csv":
            case ".txt":
            case ".tsv":
                rows = ReadCsv(path);
                break;
            case ".xls":
                throw new NotSupportedException(
                    "This is an older Excel file (.xls). Open it in Excel, choose Save As, and save it as " +
                    @"""Excel Workbook (.xlsx)"" or ""CSV"". Then import that file.");
            default:
                throw new NotSupportedException("Please choose an Excel file ending in .xlsx, or a CSV file.");
        }

        // Rows with nothing in them are left out, and every row is made as wide as the widest
        rows = rows.Where(r => r.Any(c => c.Trim().Length > 0)).ToList();
        // An empty list gives width 0, because Max would throw on no rows.
        int width = rows.Count == 0 ? 0 : rows.Max(r => r.Length);
        // Rows of lengths 3 and 5 give width 5, so the 3-cell row gains two empty strings.
        return rows.Select(r => r.Length == width ? r
            : r.Concat(Enumerable.Repeat("", width - r.Length)).ToArray()).ToList();
    }

    static List<string[]> ReadCsv(string path)
    {
        byte[] bytes;
        // FileShare.ReadWrite lets the file be opened even while another program has it open for
        // writing.
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var memory = new MemoryStream())
        {
            stream.CopyTo(memory);
            bytes = memory.ToArray();
        }

        string text;
        // The second argument makes the decoder throw on invalid bytes, so text that is not UTF-8
        // falls back to Latin-1, which maps every byte to a character.
        try { text = new UTF8Encoding(false, true).GetString(bytes); }
        catch (DecoderFallbackException) { text = Encoding.Latin1.GetString(bytes); }

        // GetString keeps a byte order mark, which would otherwise start the first header cell.
        text = text.TrimStart('\uFEFF');
        return ParseCsv(text, GuessDelimiter(text));
    }

    static char GuessDelimiter(string text)
    {
        // Only the first line is looked at; a quoted field with a line break can cut it short.
        var firstLine = text.Split('\n')[0];
        // The delimiter that appears most often wins; OrderByDescending keeps ties in array order,
        // so "a;b;c" gives ';' and a line with none of them gives ','.
        return new[] { ',', ';', '\t', '|' }
            .OrderByDescending(d => firstLine.Count(c => c == d)).First();
    }

    public static List<string[]> ParseCsv(string text, char delimiter)
    {
        var rows = new List<string[]>();
        var row = new List<string>();
        var cell = new StringBuilder();
        bool quoted = false;

        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (quoted)
            {
                // Inside quotes, a doubled quote adds one literal quote and skips the second; a
                // single quote ends quoting.
                if (ch == '"' && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else if (ch == '"') quoted = false;
                else cell.Append(ch);
            }
            else if (ch == '"' && cell.Length == 0)
            {
                // A quote opens a quoted field only at the start of a cell; elsewhere it is kept
                // as text, and characters after a closing quote are appended, so "ab"c gives abc.
                quoted = true;
            }
            else if (ch == delimiter)
            {
                // Delimiters, carriage returns and line feeds reach these branches only outside
                // quotes; inside quotes they are part of the cell.
                row.Add(cell.ToString()); cell.Clear();
            }
            else if (ch == '\r') { /* ignore, the next character is the line feed */ }
            else if (ch == '\n')
            {
                // A line feed ends both the cell and the row.
                row.Add(cell.ToString()); cell.Clear();
                rows.Add(row.ToArray()); row = new List<string>();
            }
            else cell.Append(ch);
        }
        // Saves a last row with no closing line feed; after a trailing line feed both are empty,
        // so no extra row is added.
        if (cell.Length > 0 || row.Count > 0)
        {
            row.Add(cell.ToString()); rows.Add(row.ToArray());
        }
        return rows;
    }

    static List<string[]> ReadXlsx(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // Load captures this archive, so every part must be read before the method returns and the
        // archive is disposed.
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read);

        XDocument? Load(string name)
        {
            // Part names match without regard to case; a missing part gives null, and each caller
            // has a fallback.
            var entry = zip.Entries.FirstOrDefault(e =>
                string.Equals(e.FullName, name, StringComparison.OrdinalIgnoreCase));
            if (entry == null) return null;
            using var s = entry.Open();
            return XDocument.Load(s);
        }

        // Text stored once and shared by every cell that uses it
        var shared = Load("xl/sharedStrings.xml")?.Root?.Elements(S + "si")
                .Select(CellText).ToList()
            ?? new List<string>();

        // Which cell styles show a date rather than a number
        var dateStyles = new List<bool>();
        // Without a styles part, dateStyles stays empty and no number is shown as a date.
        var styles = Load("xl/styles.xml")?.Root;
        if (styles != null)
        {
            // Custom number formats by id; a format with no id is keyed -1.
            var formats = styles.Element(S + "numFmts")?.Elements(S + "numFmt")
                .ToDictionary(f => (int?)f.Attribute("numFmtId") ?? -1,
                              f => (string?)f.Attribute("formatCode") ?? "")
                ?? new Dictionary<int, string>();
            // Each xf's position in cellXfs is the number a cell's s attribute refers to, so
            // dateStyles is indexed the same way.
            foreach (var xf in styles.Element(S + "cellXfs")?.Elements(S + "xf")
                     ?? Enumerable.Empty<XElement>())
            {
                // A custom format code is checked for date letters; otherwise the built-in ids in
                // the listed ranges count as dates.
                int id = (int?)xf.Attribute("numFmtId") ?? 0;
                dateStyles.Add(formats.TryGetValue(id, out var code) ? IsDateFormat(code)
                    : (id >= 14 && id <= 17) || id == 22 || (id >= 27 && id <= 36) || (id >= 50 && id <= 58));
            }
        }

        // The first sheet, wherever the file keeps it
        string sheetPath = "xl/worksheets/sheet1.xml";
        // The r:id of the first sheet listed in the workbook, which is then looked up among the
        // relationships.
        var rel = Load("xl/workbook.xml")?.Root?.Element(S + "sheets")?.Elements(S + "sheet").FirstOrDefault()
            ?.Attribute(R + "id")?.Value;
        var target = Load("xl/_rels/workbook.xml.rels")?.Root?.Elements(PR + "Relationship")
            .FirstOrDefault(r => (string?)r.Attribute("Id") == rel)?.Attribute("Target")?.Value;
        // A relative target such as "worksheets/sheet2.xml" becomes "xl/worksheets/sheet2.xml"; an
        // absolute one loses its leading slash. With no target, sheet1.xml is kept.
        if (target != null) sheetPath = target.StartsWith('/') ? target.TrimStart('/') : "xl/" + target;

        var sheet = Load(sheetPath) ?? throw new InvalidDataException("The first sheet of this Excel file could not be found.");
        var rows = new List<string[]>();
        foreach (var row in sheet.Descendants(S + "row"))
        {
            var cells = new List<string>();
            // A cell without an r reference goes one column past the previous cell.
            int next = 0;
            foreach (var c in row.Elements(S + "c"))
            {
                // For "C5" the column is 2; skipped columns A and B are filled with empty strings
                // by the loop.
                int col = ColumnIndex((string?)c.Attribute("r")) ?? next;
                while (cells.Count <= col) cells.Add("");
                cells[col] = CellValue(c, shared, dateStyles);
                next = col + 1;
            }
            rows.Add(cells.ToArray());
        }
        return rows;
    }

    /// <summary>
    /// Joins every text run of a string item into one value, leaving out the text of rPh runs.
    /// </summary>
    static string CellText(XElement element)
        => string.Concat(element.Descendants(S + "t")
            .Where(t => t.Parent?.Name != S + "rPh").Select(t => t.Value));

    static string CellValue(XElement c, List<string> shared, List<bool> dateStyles)
    {
        // A cell without a t attribute is read as a number.
        string type = (string?)c.Attribute("t") ?? "n";
        string raw = c.Element(S + "v")?.Value ?? "";

        switch (type)
        {
            case "s":
                // A shared-string index that is not a number or is out of range gives an empty
                // cell.
                return int.TryParse(raw, out int index) && index >= 0 && index < shared.Count ? shared[index] : "";
            case "inlineStr":
                var inline = c.Element(S + "is");
                return inline == null ? "" : CellText(inline);
            case "b":
                return raw == "1" ? "TRUE" : "FALSE";
            case "str":
            // Formula text and error values are returned as stored.
            case "e":
                return raw;
        }

        if (raw.Length == 0) return "";
        // Parsed with the invariant culture because the file stores numbers with a dot; anything
        // that does not parse is returned unchanged.
        if (!double.TryParse(raw, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double number))
            return raw;

        // A style number past the end of dateStyles is treated as not a date.
        int style = (int?)c.Attribute("s") ?? 0;
        // Values below 1, such as a time alone, and values past the largest that
        // DateTime.FromOADate accepts (the end of year 9999) are shown as numbers.
        if (style < dateStyles.Count && dateStyles[style] && number >= 1 && number < 2958466)
            return DateTime.FromOADate(number).ToString("yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture);

        // 0.1 + 0.2 should show as 0.3, not 0.30000000000000004
        return Math.Round(number, 10).ToString("0.##########",
            System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// "dd/mm/yyyy" counts as a date; "[Red]0.00" does not, and neither does a code with only m, h
    /// or s, such as mm:ss.
    /// </summary>
    static bool IsDateFormat(string code)
    {
        // Remove text between quotes, colour codes and escaped characters before
        // looking for the letters that stand for year, month and day
        var stripped = System.Text.RegularExpressions.Regex.Replace(code, "\"[^\"]*\"|\\[[^\\]]*\\]|\\\\.", "");
        stripped = stripped.ToLowerInvariant();
        return stripped.Contains('y') || stripped.Contains('d');
    }

    /// <summary>
    /// Reads the leading letters as a base-26 column number: "AB12" gives 1*26+2 = 28, returned as
    /// index 27. A reference with no leading letters gives null.
    /// </summary>
    static int? ColumnIndex(string? reference)
    {
        if (string.IsNullOrEmpty(reference)) return null;
        int value = 0, letters = 0;
        foreach (char ch in reference)
        {
            if (!char.IsLetter(ch)) break;
            value = value * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
            letters++;
        }
        return letters == 0 ? null : value - 1;
    }
}
