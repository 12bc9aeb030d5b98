/*
 * Checks how DeviceModeRecommendation chooses between dedicated and normal mode from a Windows
 * device profile, comparing both the decision and its reason code for each case.
 */
using EvviRa.MerchantTerminal.Runtime;
using Xunit;

namespace EvviRa.MerchantTerminal.Tests.Windows;

public class DeviceModeRecommendationTests
{
    [Fact]
    public void DedicatedModeIsRecommendedOnlyForCashRegisterMachines()
    {
        // Turns each recommendation into a tuple, so one Assert.Equal checks the decision and the
        // reason together.
        static (bool, string) Evaluate(WindowsDeviceProfile profile)
        {
            var recommendation = DeviceModeRecommendation.Evaluate(profile);
            return (recommendation.UseDedicatedMode, recommendation.ReasonCode);
        }

        // Without Captured, even a touch screen with a receipt printer gives no recommendation.
        Assert.Equal((false, "profile_unavailable"), Evaluate(new WindowsDeviceProfile { TouchScreen = true, ReceiptPrinterInstalled = true }));
        // A server installation is refused even when its product name is a POS edition.
        Assert.Equal((false, "server_installation"), Evaluate(new WindowsDeviceProfile { Captured = true, ServerInstallation = true, ProductName = "Windows Embedded POSReady 7" }));
        Assert.Equal((true, "cash_register_edition"), Evaluate(new WindowsDeviceProfile { Captured = true, ProductName = "Windows 10 IoT Enterprise" }));
        // On a general edition, a touch screen and a receipt printer together are enough; the next
        // case, with the printer alone, is not.
        Assert.Equal((true, "touch_with_receipt_printer"), Evaluate(new WindowsDeviceProfile { Captured = true, ProductName = "Windows 10 Pro", TouchScreen = true, ReceiptPrinterInstalled = true }));
        Assert.Equal((false, "general_purpose_pc"), Evaluate(new WindowsDeviceProfile { Captured = true, ProductName = "Windows 10 Pro", ReceiptPrinterInstalled = true }));
    }
}
