/*
 * Holds the order workbench rules: whether a manual print can be prepared, which order statuses
 * are listed, and how many distinct orders have a pending attention item for which
 * AlertVoicePromptCatalog yields a voice prompt.
 */
using System;
using System.Linq;
using EvviRa.MerchantTerminal.Contracts;
using EvviRa.MerchantTerminal.Persistence;

namespace EvviRa.MerchantTerminal.Runtime;

public static class MerchantOrderWorkbenchPolicy
{
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a printer name is required only in legacy mode. Any
    /// other mode, or having no order, returns false.
    /// </summary>
    public static bool CanPrepareManualPrint(
        bool hasOrder,
        string protocolMode,
        string printerName)
    {
        return hasOrder &&
               (protocolMode == "intent_v1" ||
                protocolMode == "legacy" &&
                !string.IsNullOrWhiteSpace(printerName));
    }

    public static bool ShouldDisplay(MerchantOrder order)
    {
        return order != null &&
               order.Status is "paid" or "accepted" or "preparing" or "ready" or "courier_accepted";
    }

    public static int CountVoiceReminderOrders(
        System.Collections.Generic.IEnumerable<PendingAttentionItem> pendingAttention,
        System.Collections.Generic.IEnumerable<MerchantOrder> orders)
    {
        // Duplicate ids keep their first order; null orders and ids of zero or below are dropped.
        var orderById = (orders ?? Enumerable.Empty<MerchantOrder>())
            .Where(static order => order is not null && order.Id > 0)
            .GroupBy(static order => order.Id)
            .ToDictionary(static group => group.Key, static group => group.First());
        return (pendingAttention ?? Enumerable.Empty<PendingAttentionItem>())
            .Where(static item => item is not null && item.OrderId > 0)
            .Where(item =>
            {
                // A missing order leaves the status null, and the item is still passed to the
                // catalog.
                orderById.TryGetValue(item.OrderId, out var order);
                return AlertVoicePromptCatalog.ForPending(
                    item,
                    order?.Status) is not null;
            })
            .Select(static item => item.OrderId)
            .Distinct()
            .Count();
    }
}
