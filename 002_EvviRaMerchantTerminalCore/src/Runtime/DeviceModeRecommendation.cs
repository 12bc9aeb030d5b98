using System;

namespace EvviRa.MerchantTerminal.Runtime;

/// <summary>
/// What the local machine is, as far as the first-run device mode choice needs to know.
/// </summary>
public sealed class WindowsDeviceProfile
{
    public bool Captured { get; set; }
    public string ProductName { get; set; }
    public bool ServerInstallation { get; set; }
    public bool TouchScreen { get; set; }
    public bool ReceiptPrinterInstalled { get; set; }
}

/// <summary>
/// First-run recommendation of dedicated cash-register mode. It is applied once and never
/// overrides a choice the merchant made by hand.
/// </summary>
public sealed class DeviceModeRecommendation
{
    private static readonly string[] CashRegisterEditions = { "POSReady", "Embedded", "IoT" };

    private DeviceModeRecommendation(bool useDedicatedMode, string reasonCode)
    {
        UseDedicatedMode = useDedicatedMode;
        ReasonCode = reasonCode;
    }

    public bool UseDedicatedMode { get; }
    public string ReasonCode { get; }

    public static DeviceModeRecommendation Evaluate(WindowsDeviceProfile profile)
    {
        if (profile == null || !profile.Captured)
            return new DeviceModeRecommendation(false, "profile_unavailable");
        if (profile.ServerInstallation)
            return new DeviceModeRecommendation(false, "server_installation");
        foreach (var edition in CashRegisterEditions)
        {
            if (profile.ProductName != null && profile.ProductName.IndexOf(edition, StringComparison.OrdinalIgnoreCase) >= 0)
                return new DeviceModeRecommendation(true, "cash_register_edition");
        }
        return profile.TouchScreen && profile.ReceiptPrinterInstalled
            ? new DeviceModeRecommendation(true, "touch_with_receipt_printer")
            : new DeviceModeRecommendation(false, "general_purpose_pc");
    }
}
