/*
 * Shows the print dialog and, once a printer is chosen, builds a FlowDocument sized to that
 * printer's printable area. The document holds three heading paragraphs and then a table with one
 * column per report column: a bold header row, then one line per report row, with each cell's text
 * taken from report.CellText. It ends with a notice when there are no rows, and the note when
 * there is one. The finished document goes to the dialog's paginator as a single job.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace StaffFolio;

/// <summary>
/// Prints one Report as a table: the company name, the title and subtitle,
/// the column headers in bold with a line under them, then the rows, and
/// the report's note.
/// </summary>
public static class ReportPrinter
{
    /// <summary>
    /// Print one report table. Returns false when nothing was printed
    /// (the print dialog cancelled).
    /// </summary>
    public static bool Print(string companyName, Report report, double fontSize = 9.0)
    {
        var dlg = new System.Windows.Controls.PrintDialog();
        // A cancelled dialog returns before anything is built, so the caller can tell that nothing
        // was printed.
        if (dlg.ShowDialog() != true)
        {
            return false;
        }

        // Laid out to the printable area of the chosen printer, one column
        // across the page.
        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = fontSize,
            PagePadding = new Thickness(40),
            PageWidth = dlg.PrintableAreaWidth,
            PageHeight = dlg.PrintableAreaHeight,
            ColumnWidth = double.PositiveInfinity,
        };

        doc.Blocks.Add(new Paragraph(new Run(companyName))
        {
            FontSize = 11,
            Margin = new Thickness(0),
        });
        doc.Blocks.Add(new Paragraph(new Run(report.Title))
        {
            FontSize = 16,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Margin = new Thickness(0, 2, 0, 0),
        });
        doc.Blocks.Add(new Paragraph(new Run(report.Subtitle))
        {
            Margin = new Thickness(0, 2, 0, 10),
        });

        // With no spacing between cells, the bottom borders drawn by Cell run unbroken across each
        // row.
        var table = new Table { CellSpacing = 0 };
        foreach (string _ in report.Columns)
        {
            table.Columns.Add(new TableColumn());
        }
        var groups = new TableRowGroup();
        table.RowGroups.Add(groups);

        var header = new TableRow();
        foreach (string heading in report.Columns)
        {
            header.Cells.Add(Cell(heading, bold: true));
        }
        groups.Rows.Add(header);

        for (int r = 0; r < report.Rows.Count; r++)
        {
            object[] row = report.Rows[r];
            var line = new TableRow();
            for (int c = 0; c < report.Columns.Length; c++)
            {
                // A row shorter than the column list is padded with blank cells, so every line has
                // as many cells as the header. Rows whose index is in GroupRows print bold, like
                // the header.
                line.Cells.Add(Cell(
                    c < row.Length ? report.CellText(row[c], c) : "",
                    report.GroupRows.Contains(r)));
            }
            groups.Rows.Add(line);
        }

        doc.Blocks.Add(table);

        // The header row is still printed above this notice.
        if (report.Rows.Count == 0)
        {
            doc.Blocks.Add(new Paragraph(new Run("Nothing to list.")));
        }
        if (report.Note.Length > 0)
        {
            doc.Blocks.Add(new Paragraph(new Run(report.Note))
            {
                Margin = new Thickness(0, 10, 0, 0),
            });
        }

        // The job name seen in the print queue carries the report title.
        dlg.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)doc).DocumentPaginator,
            "Staff Folio - " + report.Title);
        return true;
    }

    /// <summary>
    /// Bold cells get a 1-unit gray rule beneath them and others a 0.25 hairline, so header and
    /// group heading rows stand out.
    /// </summary>
    internal static TableCell Cell(string text, bool bold)
    {
        return new TableCell(new Paragraph(new Run(text))
        {
            Margin = new Thickness(0),
        })
        {
            Padding = new Thickness(3, 3, 6, 3),
            FontWeight = bold ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
            BorderBrush = System.Windows.Media.Brushes.Gray,
            BorderThickness = new Thickness(0, 0, 0, bold ? 1 : 0.25),
        };
    }
}
