/*
 * Keeps the terminal's local record of the merchant order event feed: which events were already
 * seen, which orders still need the merchant's attention and which delivery acknowledgements still
 * have to be sent. IngestPage checks a fetched page against the stored cursor, folds its events
 * into a copy of the state, and returns that copy with the events new to this session and those
 * that should alert now. IngestLegacyPaidOrder feeds paid orders found by polling into the same
 * attention list, sharing duplicate keys with new_order events. The other public methods change
 * the state they are given: acknowledging orders, recording displays, clearing sent ACKs and
 * pruning urges.
 */
using EvviRa.MerchantTerminal.Contracts;
using EvviRa.MerchantTerminal.Persistence;
using EvviRa.MerchantTerminal.Serialization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EvviRa.MerchantTerminal.Runtime
{
    public static class EventProcessor
    {
        /// <summary>
        /// Validates and applies one page, then moves the cursor to page.NextAfterId and stamps
        /// LastSuccessfulSyncUtc. The first page ever applied (EventFeedInitialized false) is a
        /// bootstrap page, and ValidatePage holds it to stricter rules. A rejected page throws
        /// InvalidEventException before any result is built, so the caller never receives an
        /// advanced cursor and can fetch again.
        /// </summary>
        public static EventIngestResult IngestPage(
            LocalClientState current,
            MerchantOrderEventPage page,
            DateTimeOffset nowUtc)
        {
            if (current == null) throw new ArgumentNullException(nameof(current));
            if (page == null) throw new ArgumentNullException(nameof(page));
            // All changes below go to this JSON round-tripped copy, which is returned in the
            // result, not to the object passed in as current.
            LocalClientState state = Clone(current);
            state.Normalize();
            bool isBootstrap = !state.EventFeedInitialized;
            IList<MerchantOrderEventEnvelope> events = ValidatePage(
                state.EventCursor,
                page,
                isBootstrap);
            // Expiry runs before the page is applied, so stale entries cannot block or outrank new
            // attention for the same order below.
            RemoveExpiredAttention(state, nowUtc);

            List<MerchantOrderEventEnvelope> sessionEvents =
                new List<MerchantOrderEventEnvelope>();
            List<MerchantOrderEventEnvelope> immediateAttentionEvents =
                new List<MerchantOrderEventEnvelope>();
            foreach (MerchantOrderEventEnvelope item in events)
            {
                string legacyIdentity;
                // A new_order also records the legacy-paid key built from its order id and
                // OccurredAt. A later IngestLegacyPaidOrder for the same order and paid instant
                // then finds the key and adds nothing. This step runs before the duplicate check,
                // so a repeated new_order still records the key.
                if (string.Equals(item.EventType, "new_order", StringComparison.Ordinal) &&
                    TryCreateLegacyPaidIdentity(item.OrderId, item.OccurredAt, out legacyIdentity) &&
                    !state.SeenEventIds.Contains(legacyIdentity, StringComparer.Ordinal))
                {
                    state.SeenEventIds.Add(legacyIdentity);
                }
                // Events are deduplicated by EventId. A redelivered event produces no session
                // entry, no ACK and no attention change.
                if (state.SeenEventIds.Contains(item.EventId, StringComparer.Ordinal))
                {
                    continue;
                }
                state.SeenEventIds.Add(item.EventId);
                sessionEvents.Add(item);
                // Every newly seen event queues a received ACK. MarkDisplayed may later replace it
                // with a displayed one.
                state.PendingDeliveryAcks.Add(new PendingDeliveryAck
                {
                    EventRowId = item.Id,
                    EventId = item.EventId,
                    Status = "received"
                });

                // An attention_ack clears all attention for its order, including entries added
                // earlier in this same page.
                if (string.Equals(item.EventType, "attention_ack", StringComparison.Ordinal))
                {
                    state.PendingAttention.RemoveAll(value =>
                        value.OrderId == item.OrderId);
                }
                // Attention-requiring events are skipped when they are urges the catalog already
                // treats as expired at nowUtc.
                if (item.RequiresAttention &&
                    !AlertVoicePromptCatalog.IsExpiredOrderUrge(
                        item.EventType,
                        item.OccurredAt,
                        nowUtc))
                {
                    // The order's pending entry with the highest priority decides whether this
                    // event is added, replaces entries, or is ignored.
                    PendingAttentionItem existing = state.PendingAttention
                        .Where(value => value != null && value.OrderId == item.OrderId)
                        .OrderByDescending(value => AttentionPriority(value.EventType))
                        .FirstOrDefault();
                    // The event is added next to the existing entries when the order has none. It
                    // is also added when a priority-100 event (new_order or legacy fallback) meets
                    // a pending urge and the order has no priority-100 entry yet, so the urge and
                    // the order alert are kept together.
                    if (existing == null ||
                        (AttentionPriority(item.EventType) == 100 &&
                         existing.EventType == "order_urge" &&
                         !state.PendingAttention.Any(value =>
                             value.OrderId == item.OrderId &&
                             AttentionPriority(value.EventType) == 100)))
                    {
                        state.PendingAttention.Add(new PendingAttentionItem
                        {
                            EventRowId = item.Id,
                            EventId = item.EventId,
                            EventType = item.EventType,
                            OrderId = item.OrderId,
                            OrderVersion = item.OrderVersion,
                            OccurredAt = item.OccurredAt,
                            FirstSeenUtc = nowUtc.UtcDateTime.ToString("O")
                        });
                        immediateAttentionEvents.Add(item);
                    }
                    else if (AttentionPriority(item.EventType) >
                                 AttentionPriority(existing.EventType) ||
                             (item.EventType == "order_urge" &&
                              existing.EventType == "order_urge" &&
                              item.Id > existing.EventRowId))
                    {
                        // Reached when the event outranks the top entry, or when both are urges
                        // and this one has a higher row id. A non-urge removes every entry of the
                        // order, while an urge removes only older urges. Example: with a new_order
                        // (100) pending for order 7, an incoming order_urge (200) leaves both
                        // entries, but an order_cancelled (400) leaves only the cancellation.
                        // Events of equal or lower priority are ignored.
                        state.PendingAttention.RemoveAll(value =>
                            value != null &&
                            value.OrderId == item.OrderId &&
                            (item.EventType != "order_urge" ||
                             value.EventType == "order_urge"));
                        state.PendingAttention.Add(new PendingAttentionItem
                        {
                            EventRowId = item.Id,
                            EventId = item.EventId,
                            EventType = item.EventType,
                            OrderId = item.OrderId,
                            OrderVersion = item.OrderVersion,
                            OccurredAt = item.OccurredAt,
                            FirstSeenUtc = nowUtc.UtcDateTime.ToString("O")
                        });
                        immediateAttentionEvents.Add(item);
                    }
                }
            }
            if (immediateAttentionEvents.Count > 0)
            {
                // A later event in the same page may have removed an entry added earlier, for
                // example a new_order followed by attention_ack or order_cancelled for the same
                // order. Only events whose entry survived are reported for an immediate alert.
                HashSet<string> stillPendingEvents = new HashSet<string>(
                    state.PendingAttention.Select(item => item.EventId),
                    StringComparer.Ordinal);
                immediateAttentionEvents = immediateAttentionEvents
                    .Where(item => stillPendingEvents.Contains(item.EventId))
                    .ToList();
            }

            // The cursor takes the server's checkpoint even when every event was a duplicate, and
            // in bootstrap it may jump past the last item's id.
            state.EventCursor = page.NextAfterId;
            state.EventFeedInitialized = true;
            state.LastSuccessfulSyncUtc = nowUtc.UtcDateTime.ToString("O");
            state.Normalize();
            return new EventIngestResult(state, sessionEvents, immediateAttentionEvents);
        }

        /// <summary>
        /// Enforces the paging contract without changing state: the continuation flag must be
        /// present, the checkpoint non-negative and row ids strictly increasing. Outside bootstrap,
        /// every id must also lie above the cursor and the checkpoint must equal the last id. A
        /// null Items list is treated as empty.
        /// </summary>
        private static IList<MerchantOrderEventEnvelope> ValidatePage(
            long currentCursor,
            MerchantOrderEventPage page,
            bool isBootstrap)
        {
            if (!page.HasMoreSpecified)
            {
                throw new InvalidEventException(
                    "event page continuation flag is missing");
            }
            if (page.NextAfterId < 0)
            {
                throw new InvalidEventException(
                    "event page checkpoint is invalid");
            }
            // A bootstrap page must be complete (HasMore false) and may not move the checkpoint
            // below the stored cursor. It is a snapshot fenced by NextAfterId, not a continuation.
            if (isBootstrap &&
                (page.HasMore || page.NextAfterId < currentCursor))
            {
                throw new InvalidEventException(
                    "event bootstrap fence is invalid");
            }

            List<MerchantOrderEventEnvelope> events = page.Items ??
                new List<MerchantOrderEventEnvelope>();
            // A continuation page that claims more data but holds no events would never advance
            // the cursor.
            if (!isBootstrap &&
                page.HasMore &&
                events.Count == 0)
            {
                throw new InvalidEventException(
                    "event continuation page is empty");
            }
            // In bootstrap no cursor applies yet, so ids only need to be positive and increasing.
            long previous = isBootstrap ? 0 : currentCursor;
            foreach (MerchantOrderEventEnvelope item in events)
            {
                if (item == null) throw new InvalidEventException("event is missing");
                item.Validate();
                // Bootstrap items may only be new_order events that require attention, and none
                // may lie beyond the fence given by NextAfterId.
                if (isBootstrap &&
                    (!string.Equals(
                         item.EventType,
                         "new_order",
                         StringComparison.Ordinal) ||
                     !item.RequiresAttention))
                {
                    throw new InvalidEventException(
                        "event bootstrap item is invalid");
                }
                if (isBootstrap)
                {
                    if (item.Id > page.NextAfterId)
                    {
                        throw new InvalidEventException(
                            "bootstrap event exceeds the checkpoint");
                    }
                }
                else if (item.Id <= currentCursor)
                {
                    throw new InvalidEventException(
                        "event does not follow the current cursor");
                }
                if (item.Id <= previous)
                {
                    throw new InvalidEventException(
                        "event rows are not strictly increasing");
                }
                previous = item.Id;
            }
            if (!isBootstrap)
            {
                // Outside bootstrap the checkpoint must equal the last row id, or the current
                // cursor when the page is empty. Example: cursor 40 with items 41 and 45 requires
                // NextAfterId 45, and an empty page at cursor 40 requires 40.
                long expectedCheckpoint =
                    events.Count == 0 ? currentCursor : previous;
                if (page.NextAfterId != expectedCheckpoint)
                {
                    throw new InvalidEventException(
                        "event page checkpoint is inconsistent");
                }
            }
            return events;
        }

        /// <summary>
        /// Maps an order state known only from legacy polling into the same
        /// attention queue used by events. Bootstrap is intentionally handled
        /// through the durable event feed.
        /// </summary>
        public static bool IngestLegacyPaidOrder(
            LocalClientState state,
            MerchantOrder order,
            DateTimeOffset nowUtc)
        {
            // Unlike IngestPage, this edits state in place. It returns true only when a new legacy
            // fallback entry is added. Orders in other statuses, orders without a parsable paid
            // time, and orders whose key is already known all return false.
            if (state == null || order == null || order.Id <= 0 ||
                !IsPaidOrderNeedingDiscovery(order))
            {
                return false;
            }
            state.Normalize();
            RemoveExpiredAttention(state, nowUtc);
            string identity;
            if (!TryCreateLegacyPaidIdentity(order.Id, order.PaidAt, out identity))
            {
                return false;
            }
            if (state.SeenEventIds.Contains(identity, StringComparer.Ordinal))
            {
                return false;
            }
            // The key is recorded even when the order already has attention, so this order and
            // paid instant are not offered again.
            state.SeenEventIds.Add(identity);
            if (state.PendingAttention.Any(item => item.OrderId == order.Id))
            {
                state.Normalize();
                return false;
            }

            // Row id 0 and version 0 mark an entry that did not come from the event feed. Its
            // priority equals new_order's, so a later new_order for the same order adds nothing,
            // while an update or cancellation replaces it.
            state.PendingAttention.Add(new PendingAttentionItem
            {
                EventRowId = 0,
                EventId = identity,
                EventType = "order.paid.legacy_fallback",
                OrderId = order.Id,
                OrderVersion = 0,
                OccurredAt = order.PaidAt,
                FirstSeenUtc = nowUtc.UtcDateTime.ToString("O")
            });
            state.Normalize();
            return true;
        }

        public static void MarkOrderAcknowledged(
            LocalClientState state,
            long orderId)
        {
            // A null state is reported as an invalid orderId argument. Every attention entry of
            // the order is removed, and seen ids and pending ACKs are left as they are.
            if (state == null || orderId <= 0)
            {
                throw new ArgumentException("A valid order is required.",
                    nameof(orderId));
            }
            state.Normalize();
            state.PendingAttention.RemoveAll(item => item.OrderId == orderId);
        }

        public static void MarkDisplayed(
            LocalClientState state,
            IEnumerable<MerchantOrderEventEnvelope> events)
        {
            if (state == null || events == null) throw new ArgumentNullException(nameof(state));
            state.Normalize();
            // Any queued ACK for the same row, such as the received ACK from IngestPage, is
            // replaced by a single displayed ACK. Null events and events with a non-positive Id
            // are skipped.
            foreach (MerchantOrderEventEnvelope item in events.Where(value =>
                value != null && value.Id > 0))
            {
                state.PendingDeliveryAcks.RemoveAll(value =>
                    value.EventRowId == item.Id);
                state.PendingDeliveryAcks.Add(new PendingDeliveryAck
                {
                    EventRowId = item.Id,
                    EventId = item.EventId,
                    Status = "displayed"
                });
            }
            state.Normalize();
        }

        public static void CompleteDeliveryAck(
            LocalClientState state,
            long eventRowId,
            string acknowledgedStatus)
        {
            if (state == null || eventRowId <= 0) throw
                new ArgumentException("ACK identity is invalid.");
            state.Normalize();
            // Only the entry whose status matches is removed. If a row moved from received to
            // displayed while the received ACK was being sent, completing received leaves the
            // displayed ACK queued.
            state.PendingDeliveryAcks.RemoveAll(item =>
                item.EventRowId == eventRowId &&
                item.Status == acknowledgedStatus);
        }

        /// <summary>
        /// Builds IngestPage's working copy by serializing current with JsonCodec and deserializing
        /// the text into a new object.
        /// </summary>
        private static LocalClientState Clone(LocalClientState current)
        {
            return JsonCodec.Deserialize<LocalClientState>(
                JsonCodec.Serialize(current));
        }

        public static int RemoveExpiredOrderUrges(
            LocalClientState state,
            DateTimeOffset nowUtc)
        {
            // Removes urges the catalog reports as expired at nowUtc and returns how many were
            // removed.
            return state.PendingAttention.RemoveAll(item =>
                AlertVoicePromptCatalog.IsExpiredOrderUrge(
                    item.EventType,
                    item.OccurredAt,
                    nowUtc));
        }

        private static int RemoveExpiredAttention(
            LocalClientState state,
            DateTimeOffset nowUtc)
        {
            // Drops expired urges and any entry first seen more than 30 days before nowUtc. An
            // entry whose FirstSeenUtc does not parse is kept unless it is an expired urge, and
            // null entries are kept. Example: an entry first seen 31 days ago is removed, while
            // one seen 29 days ago stays.
            DateTimeOffset cutoffUtc =
                nowUtc.ToUniversalTime().Subtract(PendingAttentionRetention);
            return state.PendingAttention.RemoveAll(item =>
                item != null &&
                (AlertVoicePromptCatalog.IsExpiredOrderUrge(
                     item.EventType,
                     item.OccurredAt,
                     nowUtc) ||
                 DateTimeOffset.TryParse(
                     item.FirstSeenUtc,
                     CultureInfo.InvariantCulture,
                     DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                     out DateTimeOffset firstSeen) &&
                 firstSeen.ToUniversalTime() < cutoffUtc));
        }

        /// <summary>
        /// Prunes old urges and removes only pre-existing urge entries whose
        /// order has already advanced beyond the attention zone. Reminders for
        /// orders that remain unhandled are preserved, and same-cycle urges are
        /// treated as new attention.
        /// </summary>
        public static int ReconcileOrderUrges(
            LocalClientState state,
            IDictionary<long, MerchantOrder> currentOrders,
            ISet<string> attentionBeforeRefresh,
            DateTimeOffset nowUtc)
        {
            // Returns the total count from both passes. The second pass removes only urges whose
            // EventId was pending before the refresh and whose order is missing from currentOrders
            // or no longer in a preparation status. Urges added during this refresh are kept
            // whatever their order's status.
            return RemoveExpiredOrderUrges(state, nowUtc) +
                state.PendingAttention.RemoveAll(item =>
                    item.EventType == "order_urge" &&
                    attentionBeforeRefresh.Contains(item.EventId) &&
                    (!currentOrders.TryGetValue(item.OrderId, out MerchantOrder order) ||
                     !AlertVoicePromptCatalog.IsPreparationStatus(order.Status)));
        }

        private static bool IsPaidOrderNeedingDiscovery(MerchantOrder order)
        {
            // A paid order needs discovery when PaidAt and Status are non-blank, Status is one of
            // LegacyDiscoveryStatuses (case-sensitive), and the paid time yields a legacy key.
            return !string.IsNullOrWhiteSpace(order.PaidAt) &&
                !string.IsNullOrWhiteSpace(order.Status) &&
                LegacyDiscoveryStatuses.Contains(
                    order.Status,
                    StringComparer.Ordinal) &&
                TryCreateLegacyPaidIdentity(
                    order.Id,
                    order.PaidAt,
                    out _);
        }

        private static bool TryCreateLegacyPaidIdentity(
            long orderId,
            string value,
            out string identity)
        {
            // The key is "legacy-paid:", then the order id, a colon and the parsed instant
            // converted to UTC in round-trip format. An event's OccurredAt and an order's PaidAt
            // that parse to the same instant therefore give the same key. Non-positive ids, blank
            // values and FormatException give false, while other exceptions from ParseInstant
            // propagate.
            identity = null;
            if (orderId <= 0 || string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
            try
            {
                string canonicalInstant = BusinessTime
                    .ParseInstant(value)
                    .UtcDateTime
                    .ToString("O");
                identity = "legacy-paid:" + orderId + ":" + canonicalInstant;
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private static int AttentionPriority(string eventType)
        {
            // Ranks attention types: updates and cancellations 400, cancel requests 300, urges
            // 200, new orders and legacy fallbacks 100, anything else 0. IngestPage lets a higher
            // rank replace a lower one for the same order.
            switch (eventType)
            {
                case "order_update":
                case "order_cancelled":
                    return 400;
                case "order_cancel_requested":
                    return 300;
                case "order_urge":
                    return 200;
                case "new_order":
                case "order.paid.legacy_fallback":
                    return 100;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Age limit, measured from FirstSeenUtc, after which RemoveExpiredAttention drops any
        /// attention entry.
        /// </summary>
        private static readonly TimeSpan PendingAttentionRetention =
            TimeSpan.FromDays(30);
        /// <summary>
        /// Statuses in which a polled order with a paid time is still fed into attention by
        /// IngestLegacyPaidOrder. They are compared ordinally.
        /// </summary>
        private static readonly string[] LegacyDiscoveryStatuses =
        {
            "paid",
            "accepted",
            "preparing",
            "ready",
            "courier_accepted"
        };
    }
}
