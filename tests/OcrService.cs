namespace StaffFolio;

/// <summary>
/// Stand-in for the program's OcrService, which reads scans with Windows' OCR and cannot run
/// here. Only the member DocumentReader calls; a scan cannot be read in the tests.
/// </summary>
public static class OcrService
{
    public static Task<List<string>> ReadPdfAsync(string path) =>
        throw new PlatformNotSupportedException("Windows OCR is not available outside Windows.");
}
