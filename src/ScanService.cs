using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace StaffFolio;

/// <summary>
/// Drives the Windows scanner through its own dialog and turns what comes back into a PDF.
///
/// Windows has an acquisition dialog built in. It shows the device's own settings,
/// so nothing is configured here. It is reached through COM (WIA.CommonDialog).
/// </summary>
public static class ScanService
{
    /// <summary>
    /// Passed as the format wanted from ShowAcquireImage. The saved file still takes its extension
    /// from the returned image.
    /// </summary>
    const string JpegFormat = "{B96B3CAE-0728-11D3-9D7B-0000F81EF32E}";
    /// <summary>
    /// Matched by the filter on the first catch, so a missing scanner gets its own message.
    /// </summary>
    const int NoScannerFound = unchecked((int)0x80210015);

    /// <summary>
    /// Runs the Windows scanning dialog and returns one PDF holding every page
    /// scanned in that pass, or null if nothing was scanned.
    /// After each page the user is asked whether there is another page to scan.
    /// </summary>
    public static string? ScanToPdf(Window owner, string tempFolder)
    {
        var pages = new List<ScannedPage>();
        // One stamp names every file of this pass. The raw files, the JPEGs and the PDF all share
        // it.
        var stamp = DateTime.Now.ToString("yyyy-MM-dd HHmmss");
        try
        {
            var progId = Type.GetTypeFromProgID("WIA.CommonDialog")
                         ?? throw new InvalidOperationException("Windows scanning is not available on this computer.");
            dynamic dialog = Activator.CreateInstance(progId)!;

            while (true)
            {
                // Full colour keeps the picture the same as the paper: handwriting
                // under a red line must not be lost before the text can be read.
                dynamic? image = dialog.ShowAcquireImage(1, 1, 0x00020000, JpegFormat, false, true, false);
                // Cancelling a later page keeps the pages already scanned.
                if (image is null) break; // cancelled

                var native = Path.Combine(tempFolder, $"scan {stamp} raw{pages.Count + 1}.{(string)image.FileExtension}");
                // SaveFile will not write over an existing file.
                if (File.Exists(native)) File.Delete(native);
                image.SaveFile(native);

                // The number is taken before Add, so page 1 pairs with raw1.
                pages.Add(ToJpeg(native, Path.Combine(tempFolder, $"scan {stamp} page{pages.Count + 1}.jpg")));
                // The raw file is not needed once it is a JPEG. The JPEGs stay until the finally
                // block.
                File.Delete(native);

                var another = MessageBox.Show(owner,
                    $"Page {pages.Count} scanned.\n\nScan another page into the same document?",
                    "Staff Folio", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                // The default is No, so Enter or closing the box ends scanning.
                if (another != MessageBoxResult.Yes) break;
            }

            // Only reached when the very first dialog was cancelled.
            if (pages.Count == 0) return null;

            var pdf = Path.Combine(tempFolder, "Scan " + stamp + ".pdf");
            WritePdf(pages, pdf);
            return pdf;
        }
        catch (COMException ex) when (ex.HResult == NoScannerFound)
        {
            MessageBox.Show(owner,
                "No scanner was found.\n\nCheck that the scanner is switched on and connected to this computer, then try again.",
                "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Information);
            return null;
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, "The scan could not be completed:\n\n" + ex.Message,
                "Staff Folio", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
        finally
        {
            // Runs on success too. The PDF already holds copies of the JPEG bytes.
            foreach (var page in pages) if (File.Exists(page.JpegPath)) File.Delete(page.JpegPath);
        }
    }

    /// <summary>
    /// Reads the image the scanner returned and saves it out as a JPEG,
    /// which the PDF can embed as it is.
    /// </summary>
    public static ScannedPage ToJpeg(string sourcePath, string jpegPath)
    {
        BitmapFrame frame;
        using (var stream = File.OpenRead(sourcePath))
        {
            // OnLoad decodes the pixels now. The stream closes and the source file is deleted
            // straight after.
            frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat,
                                         BitmapCacheOption.OnLoad).Frames[0];
        }

        // Bgr24 drops alpha and palettes. The JPEG then always has three channels, which matches
        // /DeviceRGB below.
        var flat = new FormatConvertedBitmap(frame, PixelFormats.Bgr24, null, 0);
        var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
        encoder.Frames.Add(BitmapFrame.Create(flat));
        using (var stream = File.Create(jpegPath)) encoder.Save(stream);

        // A missing or tiny dpi would give a huge page, so 200 is assumed.
        var dpi = frame.DpiX > 30 ? frame.DpiX : 200;
        return new ScannedPage(jpegPath, frame.PixelWidth, frame.PixelHeight, dpi);
    }

    /// <summary>
    /// Writes the pages out as a PDF, one page per scanned image, with each image
    /// drawn at its real size (its dpi is known from the scanner).
    /// </summary>
    public static void WritePdf(IReadOnlyList<ScannedPage> pages, string pdfPath)
    {
        // Invariant culture keeps a decimal comma out of the PDF numbers.
        static string Num(double x) => x.ToString("0.##", CultureInfo.InvariantCulture);

        using var file = File.Create(pdfPath);
        void Text(string s) { var b = Encoding.ASCII.GetBytes(s); file.Write(b, 0, b.Length); }

        var offsets = new List<long>();
        // Object numbers follow call order. Each object's byte offset is kept for the xref table.
        void BeginObject() { offsets.Add(file.Position); Text($"{offsets.Count} 0 obj\n"); }

        Text("%PDF-1.4\n");
        BeginObject();
        Text("<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");

        BeginObject();
        // Object 1 is the catalog and 2 the page tree. Page i uses 3+3i, its contents 3+3i+1 and
        // its image 3+3i+2, so i=1 gives 6, 7 and 8.
        var kids = string.Join(" ", Enumerable.Range(0, pages.Count).Select(i => $"{3 + i * 3} 0 R"));
        Text($"<< /Type /Pages /Kids [{kids}] /Count {pages.Count} >>\nendobj\n");

        for (var i = 0; i < pages.Count; i++)
        {
            var page = pages[i];
            var page_obj = 3 + i * 3;

            // Points are pixels / dpi * 72. For example 1700 px at 200 dpi gives 612 pt.
            var width = Num(page.PixelWidth / page.Dpi * 72);
            var height = Num(page.PixelHeight / page.Dpi * 72);

            BeginObject();
            Text($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {width} {height}] " +
                 $"/Resources << /XObject << /Im0 {page_obj + 2} 0 R >> >> /Contents {page_obj + 1} 0 R >>\nendobj\n");

            BeginObject();
            // Scales the unit-square image to fill the page.
            var draw = $"q {width} 0 0 {height} 0 0 cm /Im0 Do Q";
            // Text is written as ASCII, so the character count equals the byte count.
            Text($"<< /Length {draw.Length} >>\nstream\n{draw}\nendstream\nendobj\n");

            BeginObject();
            var jpeg = File.ReadAllBytes(page.JpegPath);
            // The JPEG is embedded unchanged. Width and Height are in pixels, not points.
            Text($"<< /Type /XObject /Subtype /Image /Width {page.PixelWidth} /Height {page.PixelHeight} " +
                 $"/ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length {jpeg.Length} >>\nstream\n");
            file.Write(jpeg, 0, jpeg.Length);
            // The newline before endstream falls outside /Length.
            Text("\nendstream\nendobj\n");
        }

        var xrefAt = file.Position;
        // Entry 0 is the free-list head. Every entry is exactly 20 bytes.
        Text($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
        foreach (var off in offsets) Text($"{off:0000000000} 00000 n \n");
        // Size counts the objects plus entry 0.
        Text($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R >>\nstartxref\n{xrefAt}\n%%EOF\n");
    }

    public record ScannedPage(string JpegPath, int PixelWidth, int PixelHeight, double Dpi);
}
