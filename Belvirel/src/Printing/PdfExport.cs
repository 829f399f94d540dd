using System.Drawing.Printing;

namespace Belvirel.Printing;

/// Renders a document to a PDF file by printing it through Windows' built-in "Microsoft Print to PDF"
/// driver (GDI+, in-process — no third-party PDF library).
internal static class PdfExport
{
    public const string PrinterName = "Microsoft Print to PDF";

    /// True when the OS has the print-to-PDF driver installed.
    public static bool Available => PrinterSettings.InstalledPrinters.Cast<string>().Contains(PrinterName);

    /// Writes <paramref name="document"/> to <paramref name="path"/> as a PDF.
    public static void Save(LabDocument document, string path)
    {
        // Selects the PDF driver, then sends the output to path instead of a physical device.
        document.UsePrinter(PrinterName);
        document.PrinterSettings.PrintToFile = true;
        document.PrinterSettings.PrintFileName = path;
        // StandardPrintController prints without the progress dialog, so saving runs quietly.
        document.PrintController = new StandardPrintController();
        document.Print();
    }
}
