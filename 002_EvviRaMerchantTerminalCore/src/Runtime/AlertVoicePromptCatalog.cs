/*
 * Maps a pending item's event type, and the order's status when known, to one of five fixed voice
 * prompts. It also decides when an urge is too old to announce. Null means no prompt: the event
 * type is unknown, or the order has moved past the state the event refers to.
 */
using System;
using EvviRa.MerchantTerminal.Persistence;

namespace EvviRa.MerchantTerminal.Runtime;

public sealed class AlertVoicePrompt
{
    /// <summary>
    /// The private constructor makes these five the only instances, so prompts can be compared by
    /// reference; each Id equals an event type that ForPending maps to it.
    /// </summary>
    public static readonly AlertVoicePrompt NewOrder = new AlertVoicePrompt("new_order");
    public static readonly AlertVoicePrompt OrderUrge = new AlertVoicePrompt("order_urge");
    public static readonly AlertVoicePrompt CancelRequested = new AlertVoicePrompt("order_cancel_requested");
    public static readonly AlertVoicePrompt OrderCancelled = new AlertVoicePrompt("order_cancelled");
    public static readonly AlertVoicePrompt OrderUpdated = new AlertVoicePrompt("order_update");

    private AlertVoicePrompt(string id)
    {
        Id = id;
    }

    public string Id { get; }
}

public static class AlertVoicePromptCatalog
{
    public static readonly TimeSpan OrderUrgeLifetime = TimeSpan.FromMinutes(30);

    public static bool IsExpiredOrderUrge(string eventType, string occurredAt, DateTimeOffset nowUtc)
    {
        if (eventType != "order_urge") return false;
        try
        {
            // The comparison is inclusive: an urge at 10:00Z counts as expired from exactly
            // 10:30Z.
            return BusinessTime.ParseInstant(occurredAt) + OrderUrgeLifetime <= nowUtc;
        }
        catch (FormatException)
        {
            // A missing or zoneless timestamp keeps the urge alive instead of discarding it.
            return false;
        }
    }

    public static bool IsPreparationStatus(string status)
    {
        return status is "paid" or "accepted" or "preparing";
    }

    public static AlertVoicePrompt ForPending(PendingAttentionItem item, string orderStatus)
    {
        if (item == null) return null;
        switch (item.EventType)
        {
            case "new_order":
            case "order.paid.legacy_fallback":
                // A null status means unknown, so the prompt still plays; any status other than
                // paid suppresses it.
                return orderStatus == null || orderStatus == "paid" ? AlertVoicePrompt.NewOrder : null;
            case "order_urge":
                return orderStatus == null || IsPreparationStatus(orderStatus) ? AlertVoicePrompt.OrderUrge : null;
            case "order_cancel_requested":
                return AlertVoicePrompt.CancelRequested;
            case "order_cancelled":
                return AlertVoicePrompt.OrderCancelled;
            case "order_update":
                return AlertVoicePrompt.OrderUpdated;
            default:
                return null;
        }
    }
}
