using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace StaffFolio;

/// <summary>
/// Reads and fills a Word (.docx) employment agreement template, whose tags are written in
/// braces: {Employee Name}. Word splits what is typed over several runs, so a paragraph's text
/// is always read as the joined text of its runs. No extra program is needed.
/// </summary>
public static class WordTemplate
{
    static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    /// <summary>A tag in braces, and the text inside it.</summary>
    static readonly Regex Braced = new(@"\{([^{}]+)\}");

    /// <summary>
    /// The tag as it is looked up: hard spaces read as spaces, runs of spaces as one, trimmed.
    /// Case is left to the callers' comparers.
    /// </summary>
    public static string Normalize(string tag) =>
        Regex.Replace(tag.Replace('\u00A0', ' '), " +", " ").Trim();

    /// <summary>The text inside each pair of braces, each written form once.</summary>
    public static IEnumerable<string> FindTags(string docxPath)
    {
        using var zip = ZipFile.OpenRead(docxPath);
        return Parts(zip).SelectMany(part => Paragraphs(Load(part)))
            .SelectMany(p => Braced.Matches(Text(p)).Select(m => m.Groups[1].Value))
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// A copy of the template with each tag that has a value replaced by it. An empty value
    /// leaves the place blank, and braced words with no value are left as written.
    /// </summary>
    public static void Fill(string templatePath, string outputPath, IReadOnlyDictionary<string, string> values)
    {
        Rewrite(templatePath, outputPath, text => Braced.Matches(text)
            .Where(m => values.ContainsKey(Normalize(m.Groups[1].Value)))
            .Select(m => (m.Index, m.Length, values[Normalize(m.Groups[1].Value)]))
            .ToList());
    }

    /// <summary>The text of each paragraph that has any, in order.</summary>
    public static List<string> ReadParagraphs(string docxPath)
    {
        using var zip = ZipFile.OpenRead(docxPath);
        return Parts(zip).SelectMany(part => Paragraphs(Load(part)))
            .Select(Text)
            .Where(t => t.Trim().Length > 0)
            .ToList();
    }

    /// <summary>How many places each tag's phrase would be swapped in, zero included.</summary>
    public static Dictionary<string, int> CountSwaps(IReadOnlyList<string> paragraphs, IReadOnlyList<(string Find, string Tag)> swaps)
    {
        var counts = swaps.ToDictionary(s => s.Tag, _ => 0);
        foreach (var paragraph in paragraphs)
        {
            foreach (var match in Matches(paragraph, swaps))
            {
                counts[match.Tag]++;
            }
        }
        return counts;
    }

    /// <summary>
    /// A copy of the source with {Tag} written in place of each phrase found, and how many
    /// places each tag took, zero included. Counts the same places as CountSwaps.
    /// </summary>
    public static Dictionary<string, int> SwapForTags(string sourcePath, string outputPath, IReadOnlyList<(string Find, string Tag)> swaps)
    {
        var counts = swaps.ToDictionary(s => s.Tag, _ => 0);
        Rewrite(sourcePath, outputPath, text =>
        {
            var found = Matches(text, swaps);
            foreach (var match in found)
            {
                counts[match.Tag]++;
            }
            return found.Select(m => (m.Start, m.Length, "{" + m.Tag + "}")).ToList();
        });
        return counts;
    }

    /// <summary>
    /// Where the phrases stand in a paragraph. Matching ignores case and reads a hard space as
    /// a space. Longer phrases go first and matches never overlap, so "Dana Whitfield" is taken
    /// before "Dana" alone.
    /// </summary>
    static List<(int Start, int Length, string Tag)> Matches(string paragraph, IReadOnlyList<(string Find, string Tag)> swaps)
    {
        string text = paragraph.Replace('\u00A0', ' ');
        var found = new List<(int Start, int Length, string Tag)>();
        foreach (var (find, tag) in swaps.OrderByDescending(s => s.Find.Trim().Length))
        {
            string phrase = find.Replace('\u00A0', ' ').Trim();
            if (phrase.Length == 0)
            {
                continue;
            }
            int at = text.IndexOf(phrase, StringComparison.OrdinalIgnoreCase);
            while (at >= 0)
            {
                int end = at + phrase.Length;
                if (found.Any(f => at < f.Start + f.Length && end > f.Start))
                {
                    at = text.IndexOf(phrase, at + 1, StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                found.Add((at, phrase.Length, tag));
                at = text.IndexOf(phrase, end, StringComparison.OrdinalIgnoreCase);
            }
        }
        return found.OrderBy(f => f.Start).ToList();
    }

    /// <summary>The body, headers and footers, where the wording is.</summary>
    static IEnumerable<ZipArchiveEntry> Parts(ZipArchive zip) =>
        zip.Entries.Where(e => e.FullName.Equals("word/document.xml", StringComparison.OrdinalIgnoreCase)
            || Regex.IsMatch(e.FullName, @"^word/(header|footer)\d*\.xml$", RegexOptions.IgnoreCase))
            .OrderBy(e => e.FullName.Equals("word/document.xml", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(e => e.FullName)
            .ToList();

    static XDocument Load(ZipArchiveEntry part)
    {
        using var stream = part.Open();
        return XDocument.Load(stream);
    }

    static IEnumerable<XElement> Paragraphs(XDocument part) => part.Descendants(W + "p");

    /// <summary>A paragraph's own text elements, leaving out those of a paragraph inside it (a text box).</summary>
    static List<XElement> Texts(XElement paragraph) =>
        paragraph.Descendants(W + "t").Where(t => t.Ancestors(W + "p").First() == paragraph).ToList();

    static string Text(XElement paragraph) => string.Concat(Texts(paragraph).Select(t => t.Value));

    /// <summary>
    /// Copies the source to the output and, in every paragraph of its wording, replaces the
    /// places the find function gives. A replacement goes into the run where its place begins,
    /// and the rest of the place is taken out of the runs it spans.
    /// </summary>
    static void Rewrite(string sourcePath, string outputPath,
        Func<string, List<(int Start, int Length, string With)>> find)
    {
        File.Copy(sourcePath, outputPath, true);
        using var zip = ZipFile.Open(outputPath, ZipArchiveMode.Update);
        foreach (var part in Parts(zip))
        {
            var document = Load(part);
            bool changed = false;
            foreach (var paragraph in Paragraphs(document).ToList())
            {
                var texts = Texts(paragraph);
                // Where each run's text began before anything was replaced. Places are replaced
                // from the last to the first, so an earlier place still finds its runs there.
                var starts = new List<int>();
                int total = 0;
                foreach (var t in texts)
                {
                    starts.Add(total);
                    total += t.Value.Length;
                }
                foreach (var (start, length, with) in find(Text(paragraph)).OrderByDescending(p => p.Start))
                {
                    bool written = false;
                    for (int i = 0; i < texts.Count; i++)
                    {
                        int from = Math.Max(start - starts[i], 0);
                        int to = Math.Min(start + length - starts[i], texts[i].Value.Length);
                        if (from >= to)
                        {
                            continue;
                        }
                        texts[i].Value = texts[i].Value[..from] + (written ? "" : with) + texts[i].Value[to..];
                        texts[i].SetAttributeValue(XNamespace.Xml + "space", "preserve");
                        written = true;
                    }
                    changed = true;
                }
            }
            if (changed)
            {
                using var stream = part.Open();
                stream.SetLength(0);
                document.Save(stream);
            }
        }
    }
}
