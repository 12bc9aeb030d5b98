/*
 * Checks a print request against the installed printers, the paper width and the receipt layout,
 * then prints the laid-out lines through System.Drawing on a custom paper size fitted to the
 * content. Preflight failures return PreflightRejected without printing, and exceptions from the
 * print call return Unknown. PrintDocument calls RenderPage once per page. It shares a line index
 * with the handler set up in Submit, so each page resumes where the previous one stopped.
 */
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using EvviRa.MerchantTerminal.Printing;
using EvviRa.MerchantTerminal.Windows.Compatibility;

namespace EvviRa.MerchantTerminal.Windows.Printing;

internal sealed class WindowsPrinterService
{
    /// <summary>
    /// The longest custom page, in the hundredths of an inch that PaperSize uses, which is 129
    /// inches.
    /// </summary>
    private const int MaximumCustomPaperLengthHundredthsInch = 12900;

    public PrinterInventoryResult DiscoverInstalledPrinters() => PrinterInventory.Discover(() =>
    {
        var printers = new List<string>();
        foreach (string printerName in PrinterSettings.InstalledPrinters)
        {
            printers.Add(printerName);
        }
        return printers;
    });

    public PrintSubmissionResult Submit(string printerName, int paperWidthMm, OrderReceiptDocument document, string documentName)
    {
        // The printer must be in the current installed list, matched case-insensitively. Its name
        // must not be blank and must be at most 100 characters after trimming.
        var inventory = DiscoverInstalledPrinters();
        if (!inventory.IsAvailable)
        {
            return new() { Disposition = PrintSubmissionDisposition.PreflightRejected, SafeCode = inventory.SafeCode };
        }
        if (string.IsNullOrWhiteSpace(printerName)
            || printerName.Trim().Length > 100
            || !inventory.Printers.Contains(printerName, StringComparer.OrdinalIgnoreCase))
        {
            return new() { Disposition = PrintSubmissionDisposition.PreflightRejected, SafeCode = "printer_not_available" };
        }

        // Only 58 mm and 80 mm rolls are accepted.
        if (paperWidthMm != 58 && paperWidthMm != 80)
        {
            return new() { Disposition = PrintSubmissionDisposition.PreflightRejected, SafeCode = "paper_width_invalid" };
        }
        IList<ReceiptLayoutLine> lines;
        try
        {
            lines = ReceiptLayoutEngine.Layout(document, paperWidthMm);
        }
        catch (InvalidReceiptException error)
        {
            return new() { Disposition = PrintSubmissionDisposition.PreflightRejected, SafeCode = "receipt_invalid", DiagnosticError = error };
        }
        var lineIndex = 0;
        using var printDocument = new PrintDocument();
        printDocument.DocumentName = string.IsNullOrWhiteSpace(documentName) ? "EvviRa Order" : documentName;
        // StandardPrintController prints without the progress dialog that the default controller
        // can show.
        printDocument.PrintController = new StandardPrintController();
        printDocument.PrinterSettings.PrinterName = printerName;
        if (!printDocument.PrinterSettings.IsValid)
        {
            return new() { Disposition = PrintSubmissionDisposition.PreflightRejected, SafeCode = "printer_driver_invalid" };
        }
        // PaperSize takes hundredths of an inch: 58 mm is about 2.28 in, giving 228, and 80 mm is
        // about 3.15 in, giving 315.
        var paperWidth = paperWidthMm == 58 ? 228 : 315;
        // Size the paper to the actual laid-out content. Thermal rolls are
        // continuous stock, and a fixed catalog length turns the page into a
        // blank spacer that the driver reports as a failed physical page.
        var paperLength = Math.Max(500, Math.Min(MaximumCustomPaperLengthHundredthsInch, lines.Count * 28 + 160));
        printDocument.DefaultPageSettings.PaperSize = new PaperSize("Receipt " + paperWidthMm + "mm", paperWidth, paperLength);
        printDocument.DefaultPageSettings.Margins = new Margins(7, 7, 8, 8);
        printDocument.OriginAtMargins = false;
        // lineIndex is captured and passed by ref, so each PrintPage call continues from the line
        // where the previous page stopped.
        printDocument.PrintPage += (_, args) => RenderPage(args, lines, ref lineIndex);
        // Print-time failures are reported as Unknown, with a different code for each exception
        // type. Win32Exception derives from ExternalException, so it is caught first. Exceptions
        // thrown while rendering, such as from ContentBounds, are not caught here.
        try
        {
            printDocument.Print();
        }
        catch (InvalidPrinterException error)
        {
            return new() { Disposition = PrintSubmissionDisposition.Unknown, SafeCode = "printer_submission_unknown", DiagnosticError = error };
        }
        catch (Win32Exception error)
        {
            return new() { Disposition = PrintSubmissionDisposition.Unknown, SafeCode = "spooler_submission_unknown", DiagnosticError = error };
        }
        catch (ExternalException error)
        {
            return new() { Disposition = PrintSubmissionDisposition.Unknown, SafeCode = "driver_submission_unknown", DiagnosticError = error };
        }
        return new() { Disposition = PrintSubmissionDisposition.Accepted, SafeCode = "spooler_accepted" };
    }

    private static void RenderPage(PrintPageEventArgs args, IList<ReceiptLayoutLine> lines, ref int lineIndex)
    {
        var printable = args.PageSettings.PrintableArea.Size;
        // Falls back to the full page size when the driver reports an empty printable area.
        var bounds = ContentBounds(printable.IsEmpty ? args.PageBounds.Size : printable, args.PageSettings.Margins);
        args.HasMorePages = RenderReceiptPage(args.Graphics, bounds, lines, ref lineIndex);
    }

    /// <summary>
    /// Example: a printable size of 228 by 500 with margins 7, 7, 8, 8 gives a 214 by 484 rectangle
    /// at (7, 8). Writing the checks as !(x &gt; 0) also rejects NaN.
    /// </summary>
    internal static RectangleF ContentBounds(SizeF printableSize, Margins margins)
    {
        var width = printableSize.Width - margins.Left - margins.Right;
        var height = printableSize.Height - margins.Top - margins.Bottom;
        if (!(width > 0) || !(height > 0) || float.IsInfinity(width) || float.IsInfinity(height))
        {
            throw new InvalidOperationException("Printer has no printable receipt content area.");
        }
        return new RectangleF(margins.Left, margins.Top, width, height);
    }

    internal static bool RenderReceiptPage(Graphics graphics, RectangleF bounds, IList<ReceiptLayoutLine> lines, ref int lineIndex)
    {
        // y is measured from the top of the content area and restarts at 0 on each page. The fonts
        // are created per page and disposed when the method returns.
        float y = 0;
        var contentWidth = bounds.Width;
        using var normalFont = CreateFont(9, FontStyle.Regular);
        using var boldFont = CreateFont(9, FontStyle.Bold);
        using var headingFont = CreateFont(14, FontStyle.Bold);
        using var smallFont = CreateFont(7.5f, FontStyle.Regular);
        using var brush = new SolidBrush(System.Drawing.Color.Black);
        while (lineIndex < lines.Count)
        {
            var line = lines[lineIndex];
            if (line.Kind == "cut")
            {
                // A cut line draws nothing; it only adds 72 units of blank space.
                y += 72;
                lineIndex++;
                continue;
            }

            // Font precedence is large heading, then small, then bold, then normal.
            var font = line.IsLargeHeading
                ? headingFont
                : line.Small
                    ? smallFont
                    : line.Bold
                        ? boldFont
                        : normalFont;
            using var format = new StringFormat(StringFormatFlags.LineLimit);
            format.Alignment = string.Equals(line.Align, "center", StringComparison.OrdinalIgnoreCase) ? StringAlignment.Center : StringAlignment.Near;
            var text = line.Text ?? string.Empty;
            // Empty text takes one font line height; other text takes its wrapped height at the
            // content width. Either is then multiplied by HeightScale and padded by 3. Example: a
            // measured height of 14 with HeightScale 2 gives 31.
            var height = (text.Length == 0 ? font.GetHeight(graphics) : graphics.MeasureString(text, font, new SizeF(contentWidth, 0), format).Height) * line.HeightScale + 3;
            // A line taller than the whole content area throws, since it cannot fit even on a
            // fresh page.
            if (height > bounds.Height)
            {
                throw new InvalidOperationException("Receipt line exceeds the printable page height.");
            }
            // A line that does not fit goes to the next page unless it is the first line on this
            // page. lineIndex still points at it, so the next call draws it first.
            if (y + height > bounds.Height && y > 0)
            {
                return true;
            }
            // The transform moves the line into place and stretches it vertically by HeightScale.
            // The layout rectangle is divided by the same scale so the drawn line ends at the
            // measured height. Save and Restore keep the transform from carrying over to later
            // lines.
            var state = graphics.Save();
            try
            {
                graphics.TranslateTransform(bounds.Left, bounds.Top + y);
                graphics.ScaleTransform(1, line.HeightScale);
                graphics.DrawString(text, font, brush, new RectangleF(0, 0, contentWidth, height / line.HeightScale), format);
            }
            finally { graphics.Restore(state); }
            y += height;
            lineIndex++;
        }
        // Returning false tells PrintDocument there are no more pages.
        return false;
    }

    private static Font CreateFont(float size, FontStyle style) => WindowsFontFactory.CreateSansSerif(size, style);
}
