using System;

namespace EvviRa.MerchantTerminal.Runtime;

/// <summary>
/// Permission predicates that stay independent of view-models and platform hosts.
/// </summary>
public static class MerchantTerminalCapabilities
{
    /// <summary>
    /// Roles are compared ordinally and case-sensitively. Null or unknown roles get no capability.
    /// </summary>
    public const string OwnerRole = "owner";
    public const string ManagerRole = "manager";
    public const string CashierRole = "cashier";

    /// <summary>
    /// Cashier delivery controls remain inside the order terminal, while read-only analytics roles cannot change orders.
    /// </summary>
    public static bool CanUseOrderTerminal(string staffRole)
    {
        return string.Equals(staffRole, OwnerRole, StringComparison.Ordinal) ||
               string.Equals(staffRole, ManagerRole, StringComparison.Ordinal) ||
               string.Equals(staffRole, CashierRole, StringComparison.Ordinal);
    }

    /// <summary>
    /// Only owners and managers change printer, backup, sync, and staff settings.
    /// </summary>
    public static bool CanManageMerchantSettings(string staffRole)
    {
        return string.Equals(staffRole, OwnerRole, StringComparison.Ordinal) ||
               string.Equals(staffRole, ManagerRole, StringComparison.Ordinal);
    }

    /// <summary>
    /// Cashiers use verified print receipts without a manual local overwrite path.
    /// </summary>
    public static bool CanResolveUnknownPrint(string staffRole)
    {
        return string.Equals(staffRole, OwnerRole, StringComparison.Ordinal) ||
               string.Equals(staffRole, ManagerRole, StringComparison.Ordinal);
    }
}
