using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Streams;

namespace StaffFolio;

/// <summary>
/// Reads the text on a scanned page with the PC's own text reader (Windows' OCR), in the languages
/// of the user's profile. The file never leaves the computer. A scanned page is a picture of a
/// page, so its text has to be "seen" before it can be used.
/// </summary>
public static class OcrService {
    /// <summary>The most pages read, enough for any application form and not enough to stall a
    /// slow computer on a long pasted letter.</summary>
    public const int MaxPages = 30;

    /// <summary>Whether this Windows has an OCR engine for the user's languages. When it does not,
    /// OCR is simply not offered.</summary>
    public static bool IsAvailable => OcrEngine.TryCreateFromUserProfileLanguages() is not null;

    /// <summary>The text of the file's pages, line by line, top line first. Each page is drawn to a
    /// bitmap and read by the engine, which marks where each word sits; at most
    /// <see cref="MaxPages"/> pages are read.</summary>
    public static async Task<List<string>> ReadPdfAsync(string path) {
        // IsAvailable makes the same check, but the engine can still be missing here if this is
        // called without checking it first.
        var engine = OcrEngine.TryCreateFromUserProfileLanguages()
            ?? throw new InvalidOperationException(
                "Windows' text reader is not installed for this PC's language. In Windows Settings, open "
                + "Time & language, then Language & region, and add the language's optional features.");
        var file = await StorageFile.GetFileFromPathAsync(path);
        var document = await PdfDocument.LoadFromFileAsync(file);
        var lines = new List<string>();
        // Pages past MaxPages are skipped without notice.
        for (uint i = 0; i < document.PageCount && i < MaxPages; i++) {
            using var page = document.GetPage(i);
            // Draw the page at up to 2.6 times its size, so the strokes are clean, while its longest
            // side stays under the largest picture the reader can take.
            var shown = page.Size;
            // The 16 pixels keep rounding from pushing the longest side over the limit. A 612 by
            // 792 page is drawn 2.6 times larger, at 1591 by 2059; a page too large for the limit
            // is drawn smaller than its own size.
            double factor = Math.Min(2.6, (OcrEngine.MaxImageDimension - 16) / Math.Max(shown.Width, shown.Height));
            var options = new PdfPageRenderOptions {
                DestinationWidth = (uint)(shown.Width * factor),
                DestinationHeight = (uint)(shown.Height * factor),
                BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255),
            };
            using var stream = new InMemoryRandomAccessStream();
            await page.RenderToStreamAsync(stream, options);
            var decoder = await BitmapDecoder.CreateAsync(stream);
            var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
            // The bitmap is freed even when reading fails, but the failure still ends the whole
            // call and the lines already read are lost.
            try { lines.AddRange(ToLines(await engine.RecognizeAsync(bitmap))); }
            finally { bitmap.Dispose(); }
        }
        return lines;
    }

    /// <summary>Rows of words, top line first, in reading order. The reader's own lines can carry
    /// a printed label and the writing beside it apart or together, so the words are regrouped by
    /// where they sit on the page: a word joins the row above when its middle lies close to that
    /// row's middle.</summary>
    static IEnumerable<string> ToLines(OcrResult result) {
        // Sorting by vertical middle lets each word be tested only against the last row.
        var words = result.Lines.SelectMany(l => l.Words)
            .Select(w => (text: w.Text, x: w.BoundingRect.X,
                midY: w.BoundingRect.Y + w.BoundingRect.Height / 2, height: w.BoundingRect.Height))
            .OrderBy(w => w.midY).ToList();
        var rows = new List<List<(string text, double x, double midY, double height)>>();
        foreach (var w in words) {
            var row = rows.Count > 0 ? rows[^1] : null;
            // A row's middle and height are averages of its words so far, so the row can drift as
            // words join. With an average height of 20, a word joins when its middle is within 11
            // of the row's middle.
            if (row is not null && Math.Abs(w.midY - row.Average(v => v.midY)) < row.Average(v => v.height) * 0.55)
                row.Add(w);
            else rows.Add(new List<(string, double, double, double)> { w });
        }
        // Within a row, words run left to right by their left edge.
        return rows.Select(r => string.Join(" ", r.OrderBy(w => w.x).Select(w => w.text)));
    }
}
