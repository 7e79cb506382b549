using System.Globalization;
using System.IO;
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.AcroForms;
using UglyToad.PdfPig.AcroForms.Fields;

namespace StaffFolio;

/// <summary>
/// Builds the family form as a one-page PDF with an <strong>interactive</strong> form
/// that a family can fill in with any viewer and send back.
///
/// The file is written by hand rather than through a PDF library. The document is a
/// single page holding a few text fields, and the output is an ordinary AcroForm, so
/// anything that can open a PDF can edit and return it.
/// </summary>
public class FormPdf
{
    /// <summary>The text position the next line is drawn at, moved down as lines are written.</summary>
    public double Y { get; set; } = 738;

    /// <summary>The left margin the form's text and boxes are laid out from.</summary>
    public const double Left = 54;
    /// <summary>The width of one form column; <see cref="Row"/> puts its cells in two of these.</summary>
    public const double ColumnWidth = 246;
    /// <summary>The gap between the two columns of a <see cref="Row"/>.</summary>
    public const double ColumnGap = 12;
    /// <summary>The right edge of a full-width rule or box that has no per-cell width.</summary>
    public const double Right = 558;
    private const double PageWidth = 612, PageHeight = 792;

    /// <summary>Colour operators (each ends with its own op, unlike an SVG paint value).</summary>
    public const string Navy = "0.12 0.23 0.37 rg";
    public const string Black = "0 g";
    public const string Gray = "0.3 0.34 0.4 rg";

    /// <summary>Draws one run of text in the named PDF font (F1 Helvetica, F2 Helvetica-Bold).</summary>
    public void Write(string font, double size, double x, double y, string text, string color = Black) =>
        _page.Append($"{color} BT /{font} {N(size)} Tf {N(x)} {N(y)} Td ({Escape(text)}) Tj ET\n");

    /// <summary>Draws one line of text; drawn in the left margin so the form's left text
    /// is laid out the same way as the full-width rules and boxes beneath it.</summary>
    public void Line(string text, bool bold = false, double size = 10.5, double space = 14,
        string color = Black)
    {
        Write(bold ? "F2" : "F1", size, Left, Y, text, color);
        Y -= space;
    }

    /// <summary>
    /// Makes the line just written a clickable mailto link for the given address. A PDF
    /// viewer acting on /URI ("mailto:...") opens the family's email client.
    /// </summary>
    public void EmailLinkOnLastLine(string address, double lineHeight = 14)
    {
        // Line has already moved Y down, so adding lineHeight back gives the baseline of the line
        // just written. This holds only if it is called straight after Line and lineHeight equals
        // that line's moveDown.
        _emailLinks.Add((Y + lineHeight, address));
    }

    private readonly List<(double Y, string Url)> _emailLinks = new();

    /// <summary>Draws a thin horizontal rule across the form (used between sections).</summary>
    public void Rule()
    {
        // Raises the pen 4 to draw, then drops 8, so the net advance is 4 down.
        Y += 4;
        _page.Append($"0.8 0.83 0.87 RG 1 w {N(Left)} {N(Y)} m {N(Right)} {N(Y)} l S\n");
        Y -= 8;
    }

    /// <summary>Draws a section title (navy bold) with its own baseline advance.</summary>
    public void Section(string title)
    {
        Y -= 6;
        // The title baseline sits 13 below Y, so the section advances 28 in all.
        Write("F2", 13, Left, Y - 13, title, Navy);
        Y -= 22;
    }

    /// <summary>Lays fillable fields side by side, one per column, each with its label
    /// above its box.</summary>
    public void Row(params (string Name, string Label)[] cells)
    {
        for (var i = 0; i < cells.Length; i++)
        {
            // Columns start at 54 and 312. The second ends at 558, which is Right, so only two
            // cells fit.
            var x = Left + i * (ColumnWidth + 12);   // 246 wide, 12 gap, both columns
            Write("F1", 9, x, Y - 10, cells[i].Label, Gray);
            // The box spans Y-34 to Y-14, below the label baseline at Y-10. The 40-point advance
            // leaves a 6-point gap before the next row.
            _page.Append($"0.6 0.65 0.7 RG 0.75 w {N(x)} {N(Y - 34)} {N(ColumnWidth)} 20 re S\n");   // empty box to write into
            _boxes.Add(new Box(cells[i].Name, cells[i].Label, x, Y - 34, ColumnWidth));
        }
        Y -= 40;
    }

    /// <summary>Lays one tall fillable field (address, medical issues) with its label above.</summary>
    public void LargeBox(string name, string label, double height)
    {
        const double w = Right - Left;                   // 504, the full width between the margins
        Write("F1", 9, Left, Y - 10, label, Gray);
        // The box top sits at Y-14, matching Row, and extends height points down from there.
        _page.Append($"0.6 0.65 0.7 RG 0.75 w {N(Left)} {N(Y - 14 - height)} {N(w)} {N(height)} re S\n");   // larger box to write into
        _boxes.Add(new Box(name, label, Left, Y - 14 - height, w, height, Large: true));
        Y -= height + 20;
    }

    /// <summary>Adds a field the form carries without the family seeing it. It is written
    /// as a hidden, read-only text widget, so it travels with the returned file.</summary>
    public void Hidden(string name, string value) => _hidden.Add((name, value));

    private readonly List<(string Name, string Value)> _hidden = new();

    /// <summary>Draws the small grey note the form carries at its foot.</summary>
    public void Footer(string text) => Write("F1", 8, Left, 40, text, "0.5 0.54 0.6 rg");

    /// <summary>
    /// Produces a small AcroForm PDF: one page with the drawn content, then one form
    /// field per box (named by its field name, with its on-page label as its tooltip),
    /// the hidden fields and the mailto links.
    /// When <paramref name="values"/> is given each field is pre-filled from it; with
    /// <c>NeedAppearances</c> set, a viewer draws the text inside the boxes.
    /// </summary>
    public void Save(string path, IReadOnlyDictionary<string, string>? values = null)
    {
        // References to the annotation objects, which are numbered from 8 on.
        string Refs(int count) =>
            string.Join(" ", Enumerable.Range(8, count).Select(g => $"{g} 0 R"));

        // Object layout (numbered from 1): catalog, pages, page, content stream, AcroForm,
        // Helvetica, Helvetica-Bold, then the field widgets, hidden fields and link annotations.
        int widgets = _boxes.Count, hiddenFields = _hidden.Count;
        // Objects 1 to 7 are fixed, so annotations start at 8 in list order: widgets, then hidden
        // fields, then links. With 5 boxes, 2 hidden fields and 1 link, the fields are 8 to 14 and
        // the link is 15. The objects below must be added in that same order.
        int baseObj = widgets + hiddenFields, linkObj = baseObj + _emailLinks.Count;

        var pageLabel = $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(PageWidth)} {N(PageHeight)}] " +
                        "/Resources << /Font << /F1 6 0 R /F2 7 0 R >> >> " +
                        "/Contents 4 0 R " +
                        "/Annots [" + Refs(linkObj) + "] >>";

        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R /AcroForm 5 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            pageLabel,
            "<< /Length " + _page.Length + " >>\nstream\n" + _page + "endstream",
            "<< /Fields [" + Refs(baseObj) + "] /NeedAppearances true /DA (/Helv 11 Tf 0 g) /DR << /Font << /Helv 6 0 R >> >> >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>",
        };

        // One object pairs a visible fillable field's widget and its wire name (T).
        foreach (var box in _boxes)
        {
            // A name missing from values, or no values at all, leaves the field empty.
            var answer = values != null && values.TryGetValue(box.Name, out var current) ? current : "";
            // The Rect is inset 1 point inside the drawn border so the field does not cover the
            // stroke. /Ff 4096 makes large boxes multiline, and /F 4 makes the field print.
            objects.Add("<< /Type /Annot /Subtype /Widget /FT /Tx " +
                $"/T ({box.Name}) /TU ({Escape(box.Label)}) /V ({Escape(answer)}) " +
                $"/Rect [{N(box.X + 1)} {N(box.Y + 1)} {N(box.X + box.Width - 1)} {N(box.Y + box.Height - 1)}] " +
                (box.Large ? "/Ff 4096 " : "") + "/F 4 /P 3 0 R /DA (/Helv 11 Tf 0 g) >>");
        }

        // One more object per hidden field: a hidden, read-only text widget holding its value.
        foreach (var (name, value) in _hidden)
            objects.Add($"<< /Type /Annot /Subtype /Widget /FT /Tx /T ({name}) /V ({Escape(value)}) " +
                "/Rect [0 0 1 1] /F 2 /Ff 1 /P 3 0 R /DA (/Helv 11 Tf 0 g) >>");

        // One object per clickable mailto link: a borderless link annotation over its line.
        foreach (var (linkY, url) in _emailLinks)
            objects.Add("<< /Type /Annot /Subtype /Link /Border [0 0 0] " +
                $"/Rect [{N(Left)} {N(linkY - 3)} {N(Right)} {N(linkY + 10)}] " +
                "/A << /S /URI /URI (mailto:" + Escape(url) + ") >> >>");

        // Serializes the file: each object in turn, then the cross-reference table the
        // reader uses to find them and the small trailer that closes the file.
        const int pagesObj = 1;
        var doc = new StringBuilder("%PDF-1.4\n");             // Helvetica and Bold (F1/F2) are included as 6/7
        var positions = new List<int>();
        for (var i = 0; i < objects.Count; i++)
        {
            // These are character offsets, which equal byte offsets because Latin-1 writes one
            // byte per character.
            positions.Add(doc.Length);
            doc.Append((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
        }
        var start = doc.Length;
        // Every xref entry must be exactly 20 bytes, so the space before each newline is required.
        doc.Append("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
        foreach (var p in positions) doc.Append($"{p:0000000000} 00000 n \n");
        // Object 1 is the catalog, because it is first in the list.
        doc.Append($"trailer\n<< /Size {objects.Count + 1} /Root {pagesObj} 0 R >>\nstartxref\n{start}\n%%EOF\n");

        File.WriteAllBytes(path, Encoding.Latin1.GetBytes(doc.ToString()));
    }

    /// <summary>C-style number format the PDF content expects (no thousands grouping).</summary>
    static string N(double number) =>
        number.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Escapes text for the PDF string syntax: a backslash goes before the parens and
    /// the backslash, and a newline becomes "\n". Other control characters and anything
    /// outside Latin-1 become "?", since the file is written as Latin-1.
    /// </summary>
    static string Escape(string text)
    {
        var b = new StringBuilder();
        foreach (var c in text)
        {
            // Parens are escaped so unbalanced ones cannot end the PDF string early.
            if (c == '(' || c == ')' || c == '\\') b.Append('\\').Append(c);
            else if (c == '\n') b.Append("\\n");
            else if (c < ' ' || c > 255) b.Append('?');
            else b.Append(c);
        }
        return b.ToString();
    }

    /// <summary>
    /// Reads the text typed into a returned form, keyed by each text field's name.
    /// A file without a form gives null so the import can say so.
    /// Values come out trimmed.
    /// </summary>
    public static Dictionary<string, string>? ReadAnswers(string path)
    {
        // Lookups ignore case. If two fields share a name, the last one read wins.
        var answers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var doc = PdfDocument.Open(path);
        if (!doc.TryGetForm(out var form)) return null;   // the file is not a form PDF
        // The field's partial name is the key.
        foreach (var field in form.GetFields())
        {
            if (field.Information.PartialName is not { } name) continue;
            // Only text fields are read, and hidden fields are text widgets, so their values come
            // back too. Other field kinds are skipped.
            if (field is AcroTextField text)
                answers[name] = (text.Value ?? "").Trim();
        }
        return answers;
    }

    /// <summary>
    /// Parses a date typed into the form. Tries US (en-US) culture first, then the
    /// machine's current culture; gives null when neither reads it.
    /// </summary>
    public static DateTime? ParseDate(string text)
    {
        // An ambiguous entry is always read month-first. Only text en-US rejects, such as one
        // whose first part is above 12, falls through to the local culture. Null text fails both
        // attempts and returns null.
        if (DateTime.TryParse(text, CultureInfo.GetCultureInfo("en-US"),
                DateTimeStyles.None, out var invariant)) return invariant;
        if (DateTime.TryParse(text, CultureInfo.CurrentCulture,
                DateTimeStyles.None, out var local)) return local;
        return null;
    }

    private readonly StringBuilder _page = new();
    private readonly List<Box> _boxes = new();

    /// <summary>One fillable text area: where it sits on the page and what label the
    /// family sees beside it (the label doubles as the field's tooltip).</summary>
    private record Box(string Name, string Label, double X, double Y,
        double Width, double Height = 20, bool Large = false);
}
