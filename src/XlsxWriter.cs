/*
 * Builds an .xlsx package by hand. The report becomes rows of inline-text and number cells: title,
 * optional subtitle, headings, data rows and optional note. Each drop-down becomes a list
 * validation below the heading row. The content types, relationships, workbook, styles and
 * worksheet parts are then zipped. The style indexes Cell picks must stay in step with the order
 * Styles writes its cellXfs. Row references come from rows.Count when each row is added, so rows
 * are added strictly in order. A second sheet named Lists is written only when some drop-down's
 * choices cannot be typed inline.
 */
using System.Globalization;
using System.IO.Compression;
using System.Xml.Linq;

namespace StaffFolio;

/// <summary>
/// Saves a report as an Excel workbook (.xlsx), laid out as the printed report is. No extra
/// program is needed. SpreadsheetReader reads what this writes.
/// </summary>
public static class XlsxWriter
{
    static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    static readonly XNamespace PR = "http://schemas.openxmlformats.org/package/2006/relationships";
    static readonly XNamespace CT = "http://schemas.openxmlformats.org/package/2006/content-types";

    /// <summary>The cell styles written in styles.xml, by their index there.</summary>
    const int Plain = 0, Bold = 1, Date = 2, Money = 3, BoldDate = 4, BoldMoney = 5;

    /// <summary>Excel refuses a typed list of choices longer than this.</summary>
    const int MostListText = 255;

    /// <summary>How many rows under the headings a drop-down covers.</summary>
    const int DropDownRows = 1000;

    /// <summary>
    /// Writes the report to path, replacing any file there. A file open in Excel throws the
    /// IOException the callers tell the user about.
    /// </summary>
    public static void Write(string path, Report report)
    {
        var rows = new List<XElement>();
        // The new row is numbered rows.Count + 1 before it is added, and callers build cell
        // references with the same rows.Count + 1 just before calling, so the row number and each
        // cell reference agree.
        void AddRow(IEnumerable<XElement> cells) =>
            rows.Add(new XElement(S + "row", new XAttribute("r", rows.Count + 1), cells));

        AddRow([TextCell(rows.Count + 1, 0, report.Title, Bold)]);
        if (report.Subtitle.Length > 0)
        {
            AddRow([TextCell(rows.Count + 1, 0, report.Subtitle, Plain)]);
        }
        AddRow(report.Columns.Select((heading, c) => TextCell(rows.Count + 1, c, heading, Bold)).ToList());
        // rows.Count now equals the 1-based row of the headings (3 with a subtitle, 2 without);
        // drop-downs begin on the row after it.
        int headingRow = rows.Count;
        for (int r = 0; r < report.Rows.Count; r++)
        {
            // GroupRows holds zero-based indexes into report.Rows, not sheet row numbers.
            bool bold = report.GroupRows.Contains(r);
            // A null value gives no cell and the cell stays empty, but each remaining cell keeps
            // the column index it had in the report row, so later cells keep their letters.
            AddRow(report.Rows[r].Select((cell, c) => Cell(rows.Count + 1, c, cell, bold, report.MoneyColumns.Contains(c)))
                .Where(cell => cell != null).Select(cell => cell!).ToList());
        }
        if (report.Note.Length > 0)
        {
            AddRow([TextCell(rows.Count + 1, 0, report.Note, Plain)]);
        }

        // The choices of a list too long to type, or with a comma in a choice, go in cells of a
        // second sheet, one column per drop-down.
        var listSheet = new List<XElement>();
        var validations = new List<XElement>();
        foreach (var dropDown in report.DropDowns)
        {
            string formula;
            string typed = string.Join(",", dropDown.Choices);
            // A comma in a choice would split it in a typed list, and a quote would end the quoted
            // formula. Either, or a joined length over 255, sends the choices to the Lists sheet.
            // Example: "Full time" and "Part time" join to 19 characters and become the formula
            // "Full time,Part time" in quotes.
            if (typed.Length <= MostListText && !dropDown.Choices.Any(c => c.Contains(',') || c.Contains('"')))
            {
                formula = "\"" + typed + "\"";
            }
            else
            {
                // The Lists column is the drop-down's position among all drop-downs so far, so a
                // drop-down typed inline leaves its Lists column empty; choice i goes in row i +
                // 1.
                int column = validations.Count;
                for (int i = 0; i < dropDown.Choices.Length; i++)
                {
                    // Rows of Lists are shared by every drop-down, so only a list longer than any
                    // before it adds rows; a shorter one adds cells to rows already there.
                    while (listSheet.Count <= i)
                    {
                        listSheet.Add(new XElement(S + "row", new XAttribute("r", listSheet.Count + 1)));
                    }
                    listSheet[i].Add(TextCell(i + 1, column, dropDown.Choices[i], Plain));
                }
                string letters = ColumnName(column);
                // Math.Max keeps the range at least one cell when there are no choices. Example:
                // column 1 with three choices gives Lists!$B$1:$B$3.
                formula = $"Lists!${letters}$1:${letters}${Math.Max(1, dropDown.Choices.Length)}";
            }
            string column0 = ColumnName(dropDown.Column);
            // The range runs DropDownRows rows from just below the headings: heading row 3 in
            // column C gives C4:C1003.
            validations.Add(new XElement(S + "dataValidation",
                new XAttribute("type", "list"),
                new XAttribute("allowBlank", "1"),
                new XAttribute("showInputMessage", "1"),
                // With AnyValue, a value that is not on the list is let through.
                new XAttribute("showErrorMessage", dropDown.AnyValue ? "0" : "1"),
                new XAttribute("prompt", dropDown.Prompt),
                new XAttribute("sqref", $"{column0}{headingRow + 1}:{column0}{headingRow + DropDownRows}"),
                new XElement(S + "formula1", formula)));
        }

        // XElement skips a null child, so with no drop-downs the worksheet has no dataValidations
        // element at all.
        var sheet = new XElement(S + "worksheet",
            new XAttribute(XNamespace.Xmlns + "r", R),
            new XElement(S + "sheetData", rows),
            validations.Count == 0 ? null : new XElement(S + "dataValidations", new XAttribute("count", validations.Count), validations));

        // The order of this list gives Report sheet1.xml and rId1, and Lists sheet2.xml and rId2,
        // in the content types, workbook and relationships alike.
        var sheets = new List<(string Name, XElement Sheet)> { ("Report", sheet) };
        if (listSheet.Count > 0)
        {
            sheets.Add(("Lists", new XElement(S + "worksheet", new XElement(S + "sheetData", listSheet))));
        }

        // FileMode.Create replaces an existing file.
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write);
        // Declared after the stream, the archive is disposed first, so its central directory is
        // written before the file is closed.
        using var zip = new ZipArchive(stream, ZipArchiveMode.Create);
        void Add(string name, XElement root)
        {
            using var entry = zip.CreateEntry(name).Open();
            // Each part's entry stream is closed before the next entry is created, since an
            // archive in Create mode writes one entry at a time.
            new XDocument(new XDeclaration("1.0", "UTF-8", "yes"), root).Save(entry);
        }

        Add("[Content_Types].xml", new XElement(CT + "Types",
            new XElement(CT + "Default", new XAttribute("Extension", "rels"), new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
            new XElement(CT + "Default", new XAttribute("Extension", "xml"), new XAttribute("ContentType", "application/xml")),
            new XElement(CT + "Override", new XAttribute("PartName", "/xl/workbook.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml")),
            new XElement(CT + "Override", new XAttribute("PartName", "/xl/styles.xml"), new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml")),
            sheets.Select((_, i) => new XElement(CT + "Override", new XAttribute("PartName", $"/xl/worksheets/sheet{i + 1}.xml"),
                new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml")))));
        Add("_rels/.rels", new XElement(PR + "Relationships",
            new XElement(PR + "Relationship", new XAttribute("Id", "rId1"), new XAttribute("Target", "xl/workbook.xml"),
                new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument"))));
        Add("xl/workbook.xml", new XElement(S + "workbook",
            new XAttribute(XNamespace.Xmlns + "r", R),
            new XElement(S + "sheets", sheets.Select((s, i) => new XElement(S + "sheet",
                new XAttribute("name", s.Name), new XAttribute("sheetId", i + 1), new XAttribute(R + "id", $"rId{i + 1}"))))));
        // The styles relationship takes the id after the last sheet's, rId{sheets.Count + 1}, so
        // it never clashes with a sheet's id.
        Add("xl/_rels/workbook.xml.rels", new XElement(PR + "Relationships",
            sheets.Select((_, i) => new XElement(PR + "Relationship", new XAttribute("Id", $"rId{i + 1}"), new XAttribute("Target", $"worksheets/sheet{i + 1}.xml"),
                new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet"))),
            new XElement(PR + "Relationship", new XAttribute("Id", $"rId{sheets.Count + 1}"), new XAttribute("Target", "styles.xml"),
                new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles"))));
        Add("xl/styles.xml", Styles());
        for (int i = 0; i < sheets.Count; i++)
        {
            Add($"xl/worksheets/sheet{i + 1}.xml", sheets[i].Sheet);
        }
    }

    /// <summary>
    /// One cell as its value's type: text, a date (numFmtId 14), a number (money with two
    /// decimals), or no cell at all for null.
    /// </summary>
    static XElement? Cell(int row, int column, object? value, bool bold, bool money)
    {
        switch (value)
        {
            case null:
                return null;
            case DateTime date:
                // ToOADate gives the day serial number the date format shows; the invariant
                // culture keeps a period as the decimal mark.
                return NumberCell(row, column, date.ToOADate().ToString(CultureInfo.InvariantCulture), bold ? BoldDate : Date);
            // Only int, long and decimal are written as numbers; a double or any other type falls
            // to the default case and is written as text.
            case int or long or decimal:
                return NumberCell(row, column, Convert.ToString(value, CultureInfo.InvariantCulture)!,
                    money ? (bold ? BoldMoney : Money) : (bold ? Bold : Plain));
            default:
                // Report.Text turns the value into the text shown, as the printed report does.
                return TextCell(row, column, Report.Text(value), bold ? Bold : Plain);
        }
    }

    static XElement NumberCell(int row, int column, string number, int style) =>
        new(S + "c", new XAttribute("r", ColumnName(column) + row), new XAttribute("s", style), new XElement(S + "v", number));

    static XElement TextCell(int row, int column, string text, int style) =>
        new(S + "c", new XAttribute("r", ColumnName(column) + row), new XAttribute("s", style), new XAttribute("t", "inlineStr"),
            new XElement(S + "is", new XElement(S + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), text)));

    /// <summary>A column's letters: 0 is A, 26 is AA.</summary>
    static string ColumnName(int column)
    {
        string name = "";
        // Bijective base 26. Example: column 27 gives n = 28; (27 % 26) = 1 is B, then n = 27 / 26
        // = 1 and 0 % 26 is A, so AB.
        for (int n = column + 1; n > 0; n = (n - 1) / 26)
        {
            name = (char)('A' + (n - 1) % 26) + name;
        }
        return name;
    }

    /// <summary>Plain, bold, date, money, and bold date and money, in the order of the style constants.</summary>
    static XElement Styles()
    {
        // Font 0 is regular and font 1 bold; applyNumberFormat is set only for a format other than
        // general.
        XElement Xf(int format, int font) => new(S + "xf", new XAttribute("numFmtId", format), new XAttribute("fontId", font),
            new XAttribute("fillId", 0), new XAttribute("borderId", 0), new XAttribute("applyNumberFormat", format == 0 ? 0 : 1));
        // The six cellXfs calls below are in the order of Plain, Bold, Date, Money, BoldDate and
        // BoldMoney, so each constant is the index of its style here.
        return new XElement(S + "styleSheet",
            new XElement(S + "fonts", new XAttribute("count", 2),
                new XElement(S + "font", new XElement(S + "sz", new XAttribute("val", 11)), new XElement(S + "name", new XAttribute("val", "Calibri"))),
                new XElement(S + "font", new XElement(S + "b"), new XElement(S + "sz", new XAttribute("val", 11)), new XElement(S + "name", new XAttribute("val", "Calibri")))),
            new XElement(S + "fills", new XAttribute("count", 2),
                new XElement(S + "fill", new XElement(S + "patternFill", new XAttribute("patternType", "none"))),
                new XElement(S + "fill", new XElement(S + "patternFill", new XAttribute("patternType", "gray125")))),
            new XElement(S + "borders", new XAttribute("count", 1), new XElement(S + "border")),
            new XElement(S + "cellStyleXfs", new XAttribute("count", 1),
                new XElement(S + "xf", new XAttribute("numFmtId", 0), new XAttribute("fontId", 0), new XAttribute("fillId", 0), new XAttribute("borderId", 0))),
            // numFmtId 14 is Excel's built-in short date and 4 is #,##0.00.
            new XElement(S + "cellXfs", new XAttribute("count", 6),
                Xf(0, 0), Xf(0, 1), Xf(14, 0), Xf(4, 0), Xf(14, 1), Xf(4, 1)));
    }
}
