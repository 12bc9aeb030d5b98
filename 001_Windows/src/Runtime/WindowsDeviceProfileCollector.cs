/*
 * Takes a one-time snapshot of the Windows machine: the product name and whether it is a server
 * installation from the registry, touch support from a system metric, and whether any installed
 * printer's name looks like a receipt printer.
 */
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using EvviRa.MerchantTerminal.Runtime;
using Microsoft.Win32;

namespace EvviRa.MerchantTerminal.Windows.Runtime;

internal static class WindowsDeviceProfileCollector
{
    private const int MaximumTouchesMetric = 95;
    private static readonly string[] ReceiptPrinterMarkers = { "receipt", "thermal", "pos-", "pos58", "pos80", "tm-t", "xp-58", "xp-80", "小票" };

    public static WindowsDeviceProfile Capture()
    {
        using var version = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        var receiptPrinter = false;
        foreach (string printerName in PrinterSettings.InstalledPrinters)
        {
            // Each marker is a case-insensitive substring test, so one match in any printer name
            // sets the flag.
            receiptPrinter |= ReceiptPrinterMarkers.Any(marker => printerName.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0);
        }
        return new WindowsDeviceProfile
        {
            Captured = true,
            ProductName = version?.GetValue("ProductName") as string,
            ServerInstallation = string.Equals(version?.GetValue("InstallationType") as string, "Server", StringComparison.OrdinalIgnoreCase),
            TouchScreen = MaximumTouches() > 0,
            ReceiptPrinterInstalled = receiptPrinter,
        };
    }

    private static int MaximumTouches()
    {
        // Where user32 or the entry point is unavailable the touch count counts as zero, so
        // TouchScreen becomes false.
        try { return GetSystemMetrics(MaximumTouchesMetric); }
        catch (DllNotFoundException) { return 0; }
        catch (EntryPointNotFoundException) { return 0; }
    }

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
}
