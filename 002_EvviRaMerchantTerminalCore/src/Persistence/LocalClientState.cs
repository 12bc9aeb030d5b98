/*
 * Holds the terminal's persisted local state as a data contract: the event feed cursor, queues of
 * merchant work, print attempt records, print protocol mode and terminal settings. After loading,
 * Normalize upgrades older schema versions, rejects state that breaks its integrity rules by
 * throwing StateIntegrityException, fills in missing lists, and deduplicates, orders and trims
 * each collection to its caps. The computed Has* properties read the same lists to report
 * outstanding print or merchant work, and they tolerate null lists so they can be read before
 * Normalize runs. PendingAttentionItem and PendingDeliveryAck are the entry types of two of those
 * queues.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using EvviRa.MerchantTerminal.Printing;
using EvviRa.MerchantTerminal.Runtime;

namespace EvviRa.MerchantTerminal.Persistence
{
    /// <summary>
    /// Root of the serialized state; everything in it is mutable and Normalize rewrites its lists
    /// in place, so callers should normalize right after deserializing and before reading the
    /// collections.
    /// </summary>
    [DataContract]
    public sealed class LocalClientState
    {
        /// <summary>
        /// A freshly constructed state is already valid at the current schema;
        /// DataContractSerializer does not run constructors, so a deserialized state can still have
        /// null lists until Normalize fills them.
        /// </summary>
        public LocalClientState()
        {
            SchemaVersion = CurrentSchemaVersion;
            SeenEventIds = new List<string>();
            PendingAttention = new List<PendingAttentionItem>();
            PendingDeliveryAcks = new List<PendingDeliveryAck>();
            PrintAttempts = new List<PrintAttempt>();
            PendingManualPrintRequests = new List<PendingManualPrintRequest>();
            ServerUnknownPrintAttempts = new List<ServerUnknownPrintAttempt>();
            MerchantUnknownPrintAttempts = new List<MerchantUnknownPrintWorkItem>();
            PrintProtocolMode = "legacy";
            Settings = TerminalSettings.CreateDefault();
        }

        /// <summary>
        /// Normalize upgrades stored versions 1 through 5 to this value and rejects every other
        /// version.
        /// </summary>
        public const int CurrentSchemaVersion = 6;
        /// <summary>
        /// Normalize treats the caps in two ways: exceeding the unresolved or manual-request limits
        /// throws, while resolved history and delivery acks are silently trimmed to fit.
        /// </summary>
        public const int MaximumPendingDeliveryAcks = 4096;
        public const int MaximumUnresolvedPrintAttempts = 500;
        public const int MaximumRetainedPrintAttempts = 2048;
        public const int MaximumPendingManualPrintRequests = 100;

        [DataMember(Name = "schema_version")]
        public int SchemaVersion { get; set; }

        [DataMember(Name = "event_cursor")]
        public long EventCursor { get; set; }

        [DataMember(Name = "event_feed_initialized")]
        public bool EventFeedInitialized { get; set; }

        /// <summary>
        /// With EmitDefaultValue false, a zero merchant id is left out of the output and reads back
        /// as zero.
        /// </summary>
        [DataMember(Name = "merchant_id", EmitDefaultValue = false)]
        public long MerchantId { get; set; }

        [DataMember(Name = "seen_event_ids")]
        public List<string> SeenEventIds { get; set; }

        [DataMember(Name = "pending_attention")]
        public List<PendingAttentionItem> PendingAttention { get; set; }

        [DataMember(Name = "pending_delivery_acks")]
        public List<PendingDeliveryAck> PendingDeliveryAcks { get; set; }

        [DataMember(Name = "print_attempts")]
        public List<PrintAttempt> PrintAttempts { get; set; }

        [DataMember(Name = "pending_manual_print_requests")]
        public List<PendingManualPrintRequest> PendingManualPrintRequests { get; set; }

        [DataMember(Name = "server_unknown_print_attempts")]
        public List<ServerUnknownPrintAttempt> ServerUnknownPrintAttempts { get; set; }

        [DataMember(Name = "merchant_unknown_print_attempts")]
        public List<MerchantUnknownPrintWorkItem> MerchantUnknownPrintAttempts { get; set; }

        [DataMember(Name = "print_protocol_mode")]
        public string PrintProtocolMode { get; set; }

        /// <summary>
        /// Must be null in legacy mode and a strict UTC timestamp in intent_v1 mode; Normalize
        /// rewrites it in round-trip "O" form.
        /// </summary>
        [DataMember(Name = "print_protocol_cutover_at_utc", EmitDefaultValue = false)]
        public string PrintProtocolCutoverAtUtc { get; set; }

        /// <summary>
        /// Normalize checks that this flag equals whether any protocol-2 attempt has
        /// ServerReconciliationRequired set, and throws if the two disagree.
        /// </summary>
        [DataMember(Name = "print_server_reconciliation_required", EmitDefaultValue = false)]
        public bool PrintServerReconciliationRequired { get; set; }

        [DataMember(Name = "settings")]
        public TerminalSettings Settings { get; set; }

        [DataMember(Name = "last_successful_sync_utc", EmitDefaultValue = false)]
        public string LastSuccessfulSyncUtc { get; set; }

        public bool HasUnresolvedPrintEvidence
        {
            get
            {
                return (PrintAttempts ?? new List<PrintAttempt>()).Any(item => item != null && item.IsUnresolved);
            }
        }

        public bool HasPrintDeviceFence
        {
            get
            {
                // True while any protocol-2 attempt is still in the output_started state.
                return (PrintAttempts ?? new List<PrintAttempt>()).Any(item =>
                    item != null && item.ProtocolVersion == 2
                    && item.State == "output_started");
            }
        }

        public bool HasMerchantUnknownResolutionFence
        {
            get
            {
                // An item counts only when it is unresolved and still carries a PendingResolution;
                // unresolved items without one do not count.
                return (MerchantUnknownPrintAttempts ?? new List<MerchantUnknownPrintWorkItem>()).Any(item =>
                    item != null && !item.IsResolved && item.PendingResolution != null);
            }
        }

        public bool HasUnresolvedMerchantWork
        {
            get
            {
                // Any non-empty attention or delivery-ack queue counts as work, whatever its
                // contents; manual requests count only until they are durably terminal.
                return (PendingAttention != null && PendingAttention.Count > 0)
                    || (PendingDeliveryAcks != null && PendingDeliveryAcks.Count > 0)
                    || (PendingManualPrintRequests != null
                        && PendingManualPrintRequests.Any(item => item != null && !item.IsDurablyTerminal))
                    || (ServerUnknownPrintAttempts != null && ServerUnknownPrintAttempts.Any(item =>
                        item != null && !item.IsResolved && item.PendingResolution != null))
                    || (MerchantUnknownPrintAttempts != null && MerchantUnknownPrintAttempts.Any(item =>
                        item != null && !item.IsResolved && item.PendingResolution != null))
                    || HasUnresolvedPrintEvidence;
            }
        }

        /// <summary>
        /// Validates in a fixed order: schema upgrade, then scalar checks, then settings, then each
        /// collection; an exception can leave earlier collections already rewritten.
        /// </summary>
        public void Normalize()
        {
            // Versions of zero or below skip the upgrade and fail the version check that follows;
            // version 3, for example, is upgraded and leaves at 6.
            if (SchemaVersion >= 1 && SchemaVersion < CurrentSchemaVersion)
            {
                UpgradeLegacyState();
            }

            if (SchemaVersion != CurrentSchemaVersion)
            {
                throw new StateIntegrityException("Unsupported local state version.");
            }

            // This check covers a negative merchant id as well, even though the message names only
            // the cursor.
            if (EventCursor < 0 || MerchantId < 0)
            {
                throw new StateIntegrityException("Event cursor is invalid.");
            }

            SeenEventIds = SeenEventIds ?? new List<string>();

            PendingAttention = PendingAttention ?? new List<PendingAttentionItem>();
            PendingDeliveryAcks = PendingDeliveryAcks ?? new List<PendingDeliveryAck>();
            PrintAttempts = PrintAttempts ?? new List<PrintAttempt>();
            PendingManualPrintRequests = PendingManualPrintRequests ?? new List<PendingManualPrintRequest>();
            ServerUnknownPrintAttempts = ServerUnknownPrintAttempts ?? new List<ServerUnknownPrintAttempt>();
            MerchantUnknownPrintAttempts = MerchantUnknownPrintAttempts ?? new List<MerchantUnknownPrintWorkItem>();
            // A blank mode is treated as legacy; every other value must be one of the two known
            // modes.
            PrintProtocolMode = string.IsNullOrWhiteSpace(PrintProtocolMode) ? "legacy" : PrintProtocolMode;
            if (PrintProtocolMode != "legacy" && PrintProtocolMode != "intent_v1")
            {
                throw new StateIntegrityException("Print protocol mode is invalid.");
            }
            if (PrintProtocolMode == "legacy" && PrintProtocolCutoverAtUtc != null)
            {
                throw new StateIntegrityException("Print protocol mode and cutover are invalid.");
            }
            if (PrintProtocolMode == "intent_v1")
            {
                DateTimeOffset cutover;
                if (PrintProtocolCutoverAtUtc == null
                    || !TryParseStrictUtcTimestamp(PrintProtocolCutoverAtUtc, out cutover))
                {
                    throw new StateIntegrityException("Print protocol mode and cutover are invalid.");
                }
                // Stores the parsed instant as UTC in round-trip form, so equal instants always
                // serialize to the same text.
                PrintProtocolCutoverAtUtc = cutover.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);
            }
            Settings = Settings ?? TerminalSettings.CreateDefault();
            Settings.Normalize();

            // The manual-request cap is enforced by rejecting the state, not by trimming it.
            if (PendingManualPrintRequests.Count > MaximumPendingManualPrintRequests)
            {
                throw new StateIntegrityException("Pending manual print capacity exceeded.");
            }

            foreach (var item in ServerUnknownPrintAttempts)
            {
                if (item == null)
                {
                    throw new StateIntegrityException("Server unknown print is invalid.");
                }
                item.Validate();
            }
            // Duplicates are found by comparing the distinct AttemptId count with the list count.
            if (ServerUnknownPrintAttempts.Select(item => item.AttemptId).Distinct().Count()
                != ServerUnknownPrintAttempts.Count)
            {
                throw new StateIntegrityException("Server unknown print identity is duplicated.");
            }

            // Unresolved entries that still carry a pending resolution are all kept, ordered by
            // AttemptId, up to 500 of them.
            var unresolvedServerUnknowns = ServerUnknownPrintAttempts
                .Where(item => !item.IsResolved && item.PendingResolution != null)
                .OrderBy(item => item.AttemptId)
                .ToList();
            if (unresolvedServerUnknowns.Count > MaximumUnresolvedPrintAttempts)
            {
                throw new StateIntegrityException("Server unknown print capacity exceeded.");
            }
            // The remaining entries fill whatever room is left under 2048, newest ResolvedAtUtc
            // first by ordinal string order; with 10 unresolved entries, at most 2038 others
            // survive.
            ServerUnknownPrintAttempts = unresolvedServerUnknowns.Concat(
                    ServerUnknownPrintAttempts
                        .Where(item => item.IsResolved || item.PendingResolution == null)
                        .OrderByDescending(item => item.ResolvedAtUtc, StringComparer.Ordinal)
                        .Take(Math.Max(0, MaximumRetainedPrintAttempts - unresolvedServerUnknowns.Count)))
                .ToList();

            foreach (var item in MerchantUnknownPrintAttempts)
            {
                if (item == null)
                {
                    throw new StateIntegrityException("Merchant unknown print is invalid.");
                }
                item.Validate();
            }
            // Both AttemptId and IntentId must be unique across the whole list, whether the entry
            // is resolved or not.
            if (MerchantUnknownPrintAttempts.Select(item => item.AttemptId).Distinct().Count()
                != MerchantUnknownPrintAttempts.Count
                || MerchantUnknownPrintAttempts.Select(item => item.IntentId).Distinct().Count()
                != MerchantUnknownPrintAttempts.Count)
            {
                throw new StateIntegrityException("Merchant unknown print identity is duplicated.");
            }
            // Unresolved merchant unknowns are ordered by UnknownAtUtc, with AttemptId breaking
            // ties.
            var unresolvedMerchantUnknowns = MerchantUnknownPrintAttempts
                .Where(item => !item.IsResolved && item.PendingResolution != null)
                .OrderBy(item => item.UnknownAtUtc, StringComparer.Ordinal)
                .ThenBy(item => item.AttemptId)
                .ToList();
            if (unresolvedMerchantUnknowns.Count > MaximumUnresolvedPrintAttempts)
            {
                throw new StateIntegrityException("Merchant unknown print capacity exceeded.");
            }
            MerchantUnknownPrintAttempts = unresolvedMerchantUnknowns.Concat(
                    MerchantUnknownPrintAttempts
                        .Where(item => item.IsResolved || item.PendingResolution == null)
                        .OrderByDescending(item => item.ResolvedAtUtc, StringComparer.Ordinal)
                        .Take(Math.Max(0, MaximumRetainedPrintAttempts - unresolvedMerchantUnknowns.Count)))
                .ToList();

            foreach (var request in PendingManualPrintRequests)
            {
                if (request == null)
                {
                    throw new StateIntegrityException("Pending manual print request is invalid.");
                }
                request.Validate();
            }
            // Idempotency keys are compared ordinally, so keys that differ only in case count as
            // distinct.
            if (PendingManualPrintRequests.Select(item => item.IdempotencyKey).Distinct(StringComparer.Ordinal).Count()
                != PendingManualPrintRequests.Count)
            {
                throw new StateIntegrityException("Pending manual print identity is duplicated.");
            }
            // OrderId must be unique across all requests, but RequestId is checked only among
            // positive values; RequestIds 0, 0 and 7 pass, because the single positive id is
            // distinct.
            if (PendingManualPrintRequests.Select(item => item.OrderId).Distinct().Count()
                != PendingManualPrintRequests.Count
                || PendingManualPrintRequests.Where(item => item.RequestId > 0)
                    .Select(item => item.RequestId).Distinct().Count()
                != PendingManualPrintRequests.Count(item => item.RequestId > 0))
            {
                throw new StateIntegrityException("Pending manual print request is duplicated.");
            }

            // Drops blank ids and ids over 160 characters, keeps the first occurrence of each id,
            // and then bounds the list with TakeLastCompatible.
            SeenEventIds = (SeenEventIds ?? new List<string>())
                .Where(value => !string.IsNullOrWhiteSpace(value) && value.Length <= 160)
                .Distinct(StringComparer.Ordinal)
                .TakeLastCompatible(MaximumRetainedPrintAttempts)
                .ToList();

            // Keeps one item per EventId, the one with the highest OrderVersion; two items for the
            // same event at versions 3 and 5 leave only version 5. The result is ordered by
            // EventRowId.
            PendingAttention = (PendingAttention ?? new List<PendingAttentionItem>())
                .Where(item => item != null && item.OrderId > 0 && !string.IsNullOrWhiteSpace(item.EventId))
                .GroupBy(item => item.EventId, StringComparer.Ordinal)
                .Select(group => group.OrderByDescending(item => item.OrderVersion).First())
                .OrderBy(item => item.EventRowId)
                .ToList();

            // Only the received and displayed statuses survive; for each EventRowId a displayed
            // ack is preferred over a received one. The list is then ordered by row id and bounded
            // to 4096 with TakeLastCompatible.
            PendingDeliveryAcks = (PendingDeliveryAcks ?? new List<PendingDeliveryAck>())
                .Where(item => item != null && item.EventRowId > 0
                    && !string.IsNullOrWhiteSpace(item.EventId) && item.EventId.Length <= 160
                    && (item.Status == "received" || item.Status == "displayed"))
                .GroupBy(item => item.EventRowId)
                .Select(group => group.Any(item => item.Status == "displayed")
                    ? group.First(item => item.Status == "displayed")
                    : group.First())
                .OrderBy(item => item.EventRowId)
                .TakeLastCompatible(MaximumPendingDeliveryAcks)
                .ToList();

            // Newest UpdatedAtUtc first, so the later Take and the first-of-group deduplication
            // both favour the most recently updated records.
            var normalized = (PrintAttempts ?? new List<PrintAttempt>())
                .Where(item => item != null && item.OrderId > 0 && !string.IsNullOrWhiteSpace(item.EventKey))
                .OrderByDescending(item => item.UpdatedAtUtc, StringComparer.Ordinal)
                .ToList();
            foreach (var item in normalized)
            {
                // A missing creation time is backfilled from the update time before Validate runs.
                if (string.IsNullOrWhiteSpace(item.CreatedAtUtc))
                {
                    item.CreatedAtUtc = item.UpdatedAtUtc;
                }
                item.Validate();
            }

            if (PrintServerReconciliationRequired !=
                normalized.Any(item => item.ProtocolVersion == 2
                    && item.ServerReconciliationRequired))
            {
                throw new StateIntegrityException("Print server reconciliation checkpoint is invalid.");
            }

            // Every unresolved attempt is kept; protocol-2 ones are capped at 500, and all other
            // unresolved ones at 2048, and going over either cap throws.
            var trackedUnknowns = normalized
                .Where(item => item.IsUnresolved)
                .ToList();
            if (trackedUnknowns.Count(item => item.ProtocolVersion == 2)
                    > MaximumUnresolvedPrintAttempts)
            {
                throw new StateIntegrityException("Unresolved print intent capacity exceeded.");
            }
            if (trackedUnknowns.Count(item =>
                    item.ProtocolVersion != 2) > MaximumRetainedPrintAttempts)
            {
                throw new StateIntegrityException("Legacy print recovery capacity exceeded.");
            }
            // Unresolved attempts go first, then resolved ones fill the room left under 2048; 30
            // unresolved leave room for 2018 resolved. Grouping by LocalIdentity then keeps the
            // first entry, so an unresolved record wins over a resolved one with the same
            // identity.
            PrintAttempts = trackedUnknowns
                .Concat(normalized.Where(item => !item.IsUnresolved)
                    .Take(Math.Max(0, MaximumRetainedPrintAttempts - trackedUnknowns.Count)))
                .GroupBy(item => item.LocalIdentity, StringComparer.Ordinal)
                .Select(group => group.First())
                .ToList();
        }

        /// <summary>
        /// Turns every stored attempt into a protocol-1 record by clearing all intent and claim
        /// fields, then resolves interrupted attempts from their recorded evidence and migrates
        /// settings according to the prior schema.
        /// </summary>
        private void UpgradeLegacyState()
        {
            // Captured before SchemaVersion is overwritten at the end, because the settings
            // migrations below depend on it.
            int priorSchema = SchemaVersion;
            PrintAttempts = PrintAttempts ?? new List<PrintAttempt>();
            foreach (var attempt in PrintAttempts.Where(item => item != null))
            {
                attempt.ProtocolVersion = 1;
                attempt.IntentId = 0;
                attempt.IntentKey = null;
                attempt.Purpose = null;
                attempt.ClaimToken = null;
                attempt.ExecutorDeviceFingerprint = null;
                attempt.AttemptId = 0;
                attempt.ClaimEpoch = 0;
                attempt.LeaseExpiresAtUtc = null;
                attempt.TriggerFactAtUtc = null;
                attempt.ServerResultPending = false;
                attempt.PendingServerResult = null;
                attempt.PendingResolution = null;
                attempt.ReplacementIntentId = 0;
                attempt.ResolutionOutcome = null;
                attempt.ServerReconciliationRequired = false;
                // Any of these signals means output may have reached the printer.
                bool outputStarted = attempt.OutputStartedEvidence
                    || attempt.State == "output_started"
                    || attempt.State == "reporting"
                    || PrintStateMachine.IsLegacyUnknownSubmissionCode(attempt.SafeCode);
                // Any trigger other than the three known ones is rewritten to accepted.
                if (attempt.Trigger != "manual"
                    && attempt.Trigger != "accepted"
                    && attempt.Trigger != "preparing")
                {
                    attempt.Trigger = "accepted";
                }
                // Only attempts not already confirmed or failed are rewritten: with output
                // evidence they become unknown with an uncertain-outcome code, and without it they
                // become failed as interrupted before driver submission.
                if (attempt.State != "confirmed"
                    && attempt.State != "failed")
                {
                    attempt.OutputStartedEvidence = outputStarted;
                    attempt.State = outputStarted
                        ? "unknown"
                        : "failed";
                    attempt.SafeCode = outputStarted
                        ? "legacy_print_outcome_uncertain"
                        : "interrupted_before_driver_submission";
                }
            }
            // Upgraded state always returns to legacy mode with no cutover, which is what the mode
            // checks in Normalize then require.
            PrintProtocolMode = "legacy";
            PrintProtocolCutoverAtUtc = null;
            PrintServerReconciliationRequired = false;
            Settings = Settings ?? TerminalSettings.CreateDefault();
            // Schemas up to 3 turn on automatic printing when a printer name is already
            // configured.
            if (priorSchema <= 3 && !string.IsNullOrWhiteSpace(Settings.PrinterName))
            {
                Settings.AutomaticPrintingEnabled = true;
            }
            // Schemas up to 4 switch on start with Windows and reset every dedicated-mode setting
            // to its uninitialized state.
            if (priorSchema <= 4)
            {
                Settings.StartWithWindows = true;
                Settings.DedicatedMode = false;
                Settings.DedicatedModeInitialized = false;
                Settings.DedicatedModeUserConfigured = false;
            }
            SchemaVersion = CurrentSchemaVersion;
        }

        private static bool TryParseStrictUtcTimestamp(string value, out DateTimeOffset parsed)
        {
            return StrictUtcTimestamp.TryParse(value, out parsed);
        }
    }

    /// <summary>
    /// Normalize keeps an item only when it has a positive OrderId and a non-blank EventId.
    /// </summary>
    [DataContract]
    public sealed class PendingAttentionItem
    {
        [DataMember(Name = "event_row_id")]
        public long EventRowId { get; set; }

        [DataMember(Name = "event_id")]
        public string EventId { get; set; }

        [DataMember(Name = "event_type")]
        public string EventType { get; set; }

        [DataMember(Name = "order_id")]
        public long OrderId { get; set; }

        [DataMember(Name = "order_version")]
        public long OrderVersion { get; set; }

        [DataMember(Name = "occurred_at")]
        public string OccurredAt { get; set; }

        [DataMember(Name = "first_seen_utc")]
        public string FirstSeenUtc { get; set; }
    }

    /// <summary>
    /// Normalize keeps an ack only when it has a positive row id, an event id of 1 to 160
    /// characters, and a status of received or displayed.
    /// </summary>
    [DataContract]
    public sealed class PendingDeliveryAck
    {
        [DataMember(Name = "event_row_id")]
        public long EventRowId { get; set; }

        [DataMember(Name = "event_id")]
        public string EventId { get; set; }

        [DataMember(Name = "status")]
        public string Status { get; set; }
    }
}
