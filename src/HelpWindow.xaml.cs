/*
 * Turns the manual text embedded in the assembly into a FlowDocument with a clickable contents
 * list and a word search over its lines. Build walks the manual once. It adds blocks to the
 * document while filling the contents list and, for the screen copy, two parallel lists of search
 * entries and their blocks, so a search hit's index leads straight to its block. The left-hand
 * list shows either the contents or the search hits, and ListTitle's text doubles as the flag that
 * tells the other handlers which one is showing. Printing builds a second, separate document laid
 * out for paper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace StaffFolio;

public partial class HelpWindow : Window
{
    /// <summary>
    /// One line in the left-hand list; Target is the block that clicking the line scrolls to, and
    /// Detail stays empty for contents lines.
    /// </summary>
    public record ContentsLine(string Title, Thickness Indent, FontWeight Weight, Block Target, string Detail = "");

    /// <summary>
    /// Holds level one and level two headings in manual order, and is shown whenever no search is
    /// active.
    /// </summary>
    private readonly List<ContentsLine> _contents = [];
    /// <summary>
    /// Kept in step with _blocks by Build's Note, so entry number i and _blocks[i] describe the
    /// same line of the manual.
    /// </summary>
    private readonly List<ManualSearch.Entry> _entries = [];
    private readonly List<Block> _blocks = [];
    /// <summary>
    /// The block currently shaded yellow, kept so its shading can be removed when another line is
    /// chosen.
    /// </summary>
    private Block? _marked;

    public HelpWindow()
    {
        InitializeComponent();
        // Build fills all three lists while it builds, so they are complete before ContentsList is
        // bound to _contents.
        Reader.Document = Build(ReadManual(), _contents, false, _entries, _blocks);
        ContentsList.ItemsSource = _contents;
        Loaded += (_, _) => SearchBox.Focus();
    }

    private void Search_TextChanged(object sender, TextChangedEventArgs e)
    {
        var query = SearchBox.Text.Trim();
        ClearButton.IsEnabled = SearchBox.Text.Length > 0;
        // An empty box gives no words, and All over no words is true, so clearing the search also
        // brings the contents back; a query made only of single letters counts as too short too.
        if (ManualSearch.Words(query).All(w => w.Length < 2))
        {
            ContentsList.ItemsSource = _contents;
            ListTitle.Text = "Contents";
            SearchHint.Text = "Type a word or two, then click a line below to go there.";
            return;
        }
        var found = ManualSearch.Find(_entries, query);
        // Each hit's Index is the number Note gave it, which picks its block out of _blocks.
        ContentsList.ItemsSource = found
            .Select(h => new ContentsLine(h.Title, new Thickness(0, 2, 0, 0), h.IsHeading ? FontWeights.SemiBold : FontWeights.Normal, _blocks[h.Index], h.Detail))
            .ToList();
        ListTitle.Text = "Found";
        // Reaching MostHits is taken to mean the list was cut off there.
        SearchHint.Text = found.Count == 0 ? "Nothing found. Try one word, or a shorter word. Click Clear to see the contents again."
                        : found.Count >= ManualSearch.MostHits ? $"The first {ManualSearch.MostHits} places are shown. Add a word to narrow it down."
                        : found.Count == 1 ? "Found in 1 place. Click it to go there."
                        : $"Found in {found.Count} places. Click one to go there.";
    }

    private void Search_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter acts only on a hit list, never on the contents, and picks its first line as if it
        // had been clicked.
        if (e.Key == Key.Enter && ContentsList.Items.Count > 0 && ListTitle.Text == "Found")
        {
            ContentsList.SelectedIndex = -1;   // so the first match is chosen even if it was chosen before
            ContentsList.SelectedIndex = 0;
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && SearchBox.Text.Length > 0)
        {
            SearchBox.Clear();
            e.Handled = true;
        }
    }

    private void ClearSearch_Click(object sender, RoutedEventArgs e)
    {
        SearchBox.Clear();
        SearchBox.Focus();
    }

    public static string ReadManual()
    {
        using var stream = typeof(HelpWindow).Assembly.GetManifestResourceStream("StaffFolio.Manual.txt");
        // Returning a one-line heading instead of failing still gives the window a titled document
        // with one contents line.
        if (stream is null) return "# The manual is missing from this copy of Staff Folio.";
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private static readonly Brush Mark = new SolidColorBrush(Color.FromRgb(0xFF, 0xF4, 0xC2));

    private static readonly Brush Navy = new SolidColorBrush(Color.FromRgb(0x1F, 0x3A, 0x5F));

    // collects the contents entries as it builds the document, so the two never disagree
    private static FlowDocument Build(string manual, List<ContentsLine> contents, bool forPrinting,
                                      List<ManualSearch.Entry>? entries = null, List<Block>? blocks = null)
    {
        var section = "";   // the heading a line belongs to, for the search list
        void Note(string raw, Block place)
        {
            // The printed copy passes no lists, so it records no search entries.
            if (entries is null || blocks is null) return;
            var (level, text) = ManualSearch.Parse(raw);
            // Lines that are not headings keep the last heading seen, so a hit on a list item can
            // show which section it sits in.
            if (level > 0) section = text;
            entries.Add(new ManualSearch.Entry(entries.Count, level, text, section));
            blocks.Add(place);
        }
        var bodySize = forPrinting ? 11.0 : 14.0;
        var document = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = bodySize,
            PagePadding = new Thickness(forPrinting ? 60 : 28),
            ColumnWidth = double.PositiveInfinity,   // one column, so the document keeps filling the window when it is resized
            TextAlignment = TextAlignment.Left
        };
        document.Blocks.Add(new Paragraph(new Run("Staff Folio User Manual"))
        {
            FontSize = bodySize * 2,
            FontWeight = FontWeights.SemiBold,
            Foreground = Navy,
            Margin = new Thickness(0, 0, 0, 4)
        });
        // ToString(3) keeps three parts of the version, e.g. 2.1.0; if the assembly has no
        // version, the line reads just "Version ".
        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3);
        document.Blocks.Add(new Paragraph(new Run("Version " + version))
        {
            Foreground = Brushes.Gray,
            Margin = new Thickness(0, 0, 0, 8)
        });

        List? currentList = null;
        var currentOrdered = false;

        // Splitting on one character after folding \r\n means every line ends the same way, and
        // Trim then lets indented items still match their markers.
        foreach (var rawLine in manual.Replace("\r\n", "\n").Split('\n'))
        {
            var line = rawLine.Trim();
            // For "3. Open the file" the group holds "Open the file"; the number itself is dropped
            // because the list numbers its own items from 1.
            var orderedItem = Regex.Match(line, @"^\d+\.\s+(.*)$");
            var bulletItem = line.StartsWith("- ");
            if (!bulletItem && !orderedItem.Success) currentList = null;   // a list ends at the first line that is not one of its items
            // Because this runs after the reset, a blank line between items ends the list, and the
            // next item opens a new one numbered from 1.
            if (line.Length == 0) continue;

            // Each marker check needs its trailing space, so "### x" matches neither "# " nor "##
            // " and reaches its own branch. Only levels one and two go into the contents, while
            // level three can only be found by search.
            if (line.StartsWith("# "))
            {
                var h1 = Heading(line[2..], bodySize * 1.7, new Thickness(0, 26, 0, 8));
                h1.BorderBrush = Navy;
                h1.BorderThickness = new Thickness(0, 0, 0, 1.5);
                h1.Padding = new Thickness(0, 0, 0, 4);
                // In print, each top heading begins a new page.
                if (forPrinting) h1.BreakPageBefore = true;
                document.Blocks.Add(h1);
                Note(line, h1);
                contents.Add(new ContentsLine(line[2..], new Thickness(0, 6, 0, 0), FontWeights.SemiBold, h1));
            }
            else if (line.StartsWith("### "))
            {
                var h3 = Heading(line[4..], bodySize * 1.08, new Thickness(0, 14, 0, 4));
                document.Blocks.Add(h3);
                Note(line, h3);
            }
            else if (line.StartsWith("## "))
            {
                var h2 = Heading(line[3..], bodySize * 1.35, new Thickness(0, 20, 0, 6));
                document.Blocks.Add(h2);
                Note(line, h2);
                contents.Add(new ContentsLine(line[3..], new Thickness(14, 0, 0, 0), FontWeights.Normal, h2));
            }
            else if (bulletItem || orderedItem.Success)
            {
                // A bullet after a numbered item, or the reverse, starts a new list even without a
                // blank line between them.
                if (currentList is null || currentOrdered != orderedItem.Success)
                {
                    currentOrdered = orderedItem.Success;
                    currentList = new List
                    {
                        MarkerStyle = currentOrdered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc,
                        Margin = new Thickness(0, 2, 0, 8),
                        Padding = new Thickness(26, 0, 0, 0)
                    };
                    document.Blocks.Add(currentList);
                }
                var item = new Paragraph { Margin = new Thickness(0, 0, 0, 4) };
                AddRuns(item, bulletItem ? line[2..] : orderedItem.Groups[1].Value);
                currentList.ListItems.Add(new ListItem(item));
                // The item paragraph, not the whole list, is recorded, so a hit scrolls to and
                // shades that single item.
                Note(line, item);
            }
            else
            {
                // KeepWithNext keeps a line ending in a colon on the same page as the block that
                // follows it.
                var paragraph = new Paragraph { Margin = new Thickness(0, 0, 0, 8), KeepWithNext = line.EndsWith(':') };
                AddRuns(paragraph, line);
                document.Blocks.Add(paragraph);
                Note(line, paragraph);
            }
        }
        return document;
    }

    /// <summary>
    /// Headings also keep with the next block, so a heading is not left alone at the foot of a
    /// page.
    /// </summary>
    private static Paragraph Heading(string text, double size, Thickness margin) => new(new Run(text))
    {
        FontSize = size,
        FontWeight = FontWeights.SemiBold,
        Foreground = Navy,
        Margin = margin,
        KeepWithNext = true
    };

    private static void AddRuns(Paragraph paragraph, string text)
    {
        // **bold** is marked in the manual; everything else stays plain
        var parts = Regex.Split(text, @"\*\*(.+?)\*\*");
        for (var i = 0; i < parts.Length; i++)
        {
            if (parts[i].Length == 0) continue;
            paragraph.Inlines.Add(new Run(parts[i]) { FontWeight = i % 2 == 1 ? FontWeights.SemiBold : FontWeights.Normal });
        }
    }

    private void Contents_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ContentsList.SelectedItem is not ContentsLine line) return;
        // The previous shading is removed first, even when the new line comes from the contents,
        // which marks nothing.
        if (_marked is not null) _marked.Background = null;
        _marked = ListTitle.Text == "Found" ? line.Target : null;   // the wording to find, marked yellow
        if (_marked is not null) _marked.Background = Mark;
        // Choosing the line already selected raises no change, which is why Enter clears the
        // selection before choosing again.
        line.Target.BringIntoView();
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new System.Windows.Controls.PrintDialog();
        if (dialog.ShowDialog() != true) return;
        // build its own copy for the printer, so the page on screen is left where it is
        var document = Build(ReadManual(), [], true);
        document.PageWidth = dialog.PrintableAreaWidth;
        document.PageHeight = dialog.PrintableAreaHeight;
        dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, "Staff Folio User Manual");
    }
}
