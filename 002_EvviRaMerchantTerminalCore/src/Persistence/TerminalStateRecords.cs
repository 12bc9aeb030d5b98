/*
 * Defines the data-contract records the terminal persists for manual print requests, print
 * attempts, unknown-print items and settings. Each record has a Validate or Normalize method that
 * throws StateIntegrityException when a loaded record breaks its rules. Those rules require
 * positive identifiers, string fields drawn from fixed vocabularies and timestamps that
 * StrictUtcTimestamp parses, and they allow optional fields only in combinations that fit the
 * record's state. Some of these methods also change the record they check: a null intent list is
 * filled, a legacy protocol version is rewritten to 1, and settings are trimmed and defaulted.
 * Members marked EmitDefaultValue = false are left out of the output at their default, so a
 * missing key reads back as null, zero or false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using EvviRa.MerchantTerminal.Contracts;
using EvviRa.MerchantTerminal.Networking;
using EvviRa.MerchantTerminal.Printing;
using EvviRa.MerchantTerminal.Runtime;

namespace EvviRa.MerchantTerminal.Persistence
{
    /// <summary>
    /// Checkpoint for a manual print request in two phases: the original-intent fields are set when
    /// the request is created, while RequestId, TargetRoute, Intents and StatusReadbackCompleted
    /// stay at their defaults until a response is recorded.
    /// </summary>
    [DataContract]
    public sealed class PendingManualPrintRequest
    {
        [DataMember(Name = "order_id")] public long OrderId { get; set; }
        [DataMember(Name = "owner_user_id")] public long OwnerUserId { get; set; }
        [DataMember(Name = "original_intent_id")] public long OriginalIntentId { get; set; }
        [DataMember(Name = "original_purpose")] public string OriginalPurpose { get; set; }
        [DataMember(Name = "original_target_route")] public string OriginalTargetRoute { get; set; }
        [DataMember(Name = "original_target_name")] public string OriginalTargetName { get; set; }
        [DataMember(Name = "idempotency_key")] public string IdempotencyKey { get; set; }
        [DataMember(Name = "created_at_utc")] public string CreatedAtUtc { get; set; }
        [DataMember(Name = "request_id", EmitDefaultValue = false)] public long RequestId { get; set; }
        [DataMember(Name = "target_route", EmitDefaultValue = false)] public string TargetRoute { get; set; }
        [DataMember(Name = "intents", EmitDefaultValue = false)] public List<PendingManualPrintIntent> Intents { get; set; }
        [DataMember(Name = "status_readback_completed", EmitDefaultValue = false)] public bool StatusReadbackCompleted { get; set; }

        /// <summary>
        /// True only once a response exists (RequestId above zero) with a non-empty list whose
        /// every entry is non-null and terminal; a null or empty list gives false, not the true
        /// that All returns for an empty sequence.
        /// </summary>
        public bool AllIntentsTerminal
        {
            get
            {
                return RequestId > 0L && Intents != null && Intents.Count > 0
                    && Intents.All(item => item != null && item.IsTerminal);
            }
        }

        /// <summary>
        /// Needs both the status readback flag and all-terminal intents, so terminal intents with
        /// no completed readback still count as not durably terminal.
        /// </summary>
        public bool IsDurablyTerminal { get { return StatusReadbackCompleted && AllIntentsTerminal; } }

        /// <summary>
        /// Checks the creation fields first, then one of two checkpoint shapes chosen by RequestId.
        /// The target name must be non-blank, at most 80 characters, free of leading or trailing
        /// whitespace and free of control characters, and the idempotency key must pass the UUID v4
        /// check.
        /// </summary>
        public void Validate()
        {
            DateTimeOffset parsedCreatedAt;
            if (OrderId <= 0L || OwnerUserId <= 0L || OriginalIntentId <= 0L
                || !ValidOriginalPurpose(OriginalPurpose)
                || (OriginalTargetRoute != "local" && OriginalTargetRoute != "cloud")
                || string.IsNullOrWhiteSpace(OriginalTargetName)
                || OriginalTargetName.Length > 80
                || !string.Equals(OriginalTargetName, OriginalTargetName.Trim(), StringComparison.Ordinal)
                || OriginalTargetName.Any(char.IsControl)
                || !MerchantApiClient.IsCanonicalUuidV4(IdempotencyKey)
                || !StrictUtcTimestamp.TryParse(CreatedAtUtc, out parsedCreatedAt)
                || RequestId < 0L)
            {
                throw new StateIntegrityException("Pending manual print request is invalid.");
            }
            // Replaces a null list with an empty one, so the count checks below and later readers
            // need no null guard; this changes the record being validated.
            Intents = Intents ?? new List<PendingManualPrintIntent>();
            // RequestId zero means no response has been recorded, so the route, intents and
            // readback flag must all still be at their defaults.
            if (RequestId == 0L)
            {
                if (TargetRoute != null || Intents.Count != 0 || StatusReadbackCompleted)
                {
                    throw new StateIntegrityException("Pending manual print response checkpoint is invalid.");
                }
                return;
            }
            // A recorded response must use the route that was originally requested and hold
            // exactly one intent; for example RequestId 7 with two intents, or a cloud response to
            // a local request, is rejected.
            if (TargetRoute != OriginalTargetRoute || Intents.Count != 1)
            {
                throw new StateIntegrityException("Pending manual print response checkpoint is invalid.");
            }
            // Each intent is checked only after the count check, so any entry reaching here is the
            // single required one.
            foreach (PendingManualPrintIntent item in Intents)
            {
                if (item == null) throw new StateIntegrityException("Pending manual print intent is invalid.");
                item.Validate();
            }
        }

        /// <summary>
        /// Accepts three purposes; unlike the attempt and unknown-print records, manual_reprint is
        /// not allowed as an original purpose.
        /// </summary>
        private static bool ValidOriginalPurpose(string purpose)
        {
            return purpose == "front_receipt" || purpose == "kitchen_ticket" || purpose == "pickup_label";
        }
    }

    /// <summary>
    /// One intent returned in a manual print response, identified by a positive id and a state
    /// string.
    /// </summary>
    [DataContract]
    public sealed class PendingManualPrintIntent
    {
        [DataMember(Name = "intent_id")] public long IntentId { get; set; }
        [DataMember(Name = "state")] public string State { get; set; }

        /// <summary>
        /// Five of the eight states that Validate accepts count as terminal; pending, claimed and
        /// output_started do not, so a request holding one of them is not AllIntentsTerminal.
        /// </summary>
        public bool IsTerminal
        {
            get
            {
                return State == "submitted"
                    || State == "confirmed"
                    || State == "cancelled"
                    || State == "unknown"
                    || State == "failed_preflight";
            }
        }

        /// <summary>
        /// A null State matches none of the eight allowed values and is rejected along with any
        /// non-positive id.
        /// </summary>
        public void Validate()
        {
            if (IntentId <= 0L || (State != "pending" && State != "claimed"
                && State != "output_started" && State != "submitted" && State != "confirmed"
                && State != "failed_preflight" && State != "unknown" && State != "cancelled"))
            {
                throw new StateIntegrityException("Pending manual print intent is invalid.");
            }
        }
    }

    /// <summary>
    /// Unknown-outcome print attempt that moves from unresolved, optionally with a pending
    /// resolution, to resolved, with a resolution, an outcome and a resolution time.
    /// </summary>
    [DataContract]
    public sealed class ServerUnknownPrintAttempt
    {
        [DataMember(Name = "intent_id")] public long IntentId { get; set; }
        [DataMember(Name = "attempt_id")] public long AttemptId { get; set; }
        [DataMember(Name = "order_id")] public long OrderId { get; set; }
        [DataMember(Name = "purpose")] public string Purpose { get; set; }
        [DataMember(Name = "claim_epoch")] public long ClaimEpoch { get; set; }
        [DataMember(Name = "output_started_at", EmitDefaultValue = false)] public string OutputStartedAt { get; set; }
        [DataMember(Name = "pending_resolution", EmitDefaultValue = false)] public string PendingResolution { get; set; }
        [DataMember(Name = "last_status_checked_at_utc", EmitDefaultValue = false)] public string LastStatusCheckedAtUtc { get; set; }
        [DataMember(Name = "resolution", EmitDefaultValue = false)] public string Resolution { get; set; }
        [DataMember(Name = "resolution_outcome", EmitDefaultValue = false)] public string ResolutionOutcome { get; set; }
        [DataMember(Name = "replacement_intent_id", EmitDefaultValue = false)] public long ReplacementIntentId { get; set; }
        [DataMember(Name = "resolved_at_utc", EmitDefaultValue = false)] public string ResolvedAtUtc { get; set; }

        /// <summary>
        /// A non-null Resolution alone marks the record as resolved; Validate ties every other
        /// resolved-only field to it.
        /// </summary>
        public bool IsResolved { get { return Resolution != null; } }

        /// <summary>
        /// OutputStartedAt is required and must parse, while LastStatusCheckedAtUtc is checked only
        /// when present. An unresolved record may hold a PendingResolution but no outcome,
        /// replacement or resolution time; a resolved record must have cleared PendingResolution,
        /// must have a parseable ResolvedAtUtc and must pass ValidResolutionEvidence.
        /// </summary>
        public void Validate()
        {
            DateTimeOffset parsedOutputStarted;
            DateTimeOffset parsedStatusChecked;
            DateTimeOffset parsedResolved;
            if (IntentId <= 0L || AttemptId <= 0L || OrderId <= 0L || ClaimEpoch <= 0L
                || (Purpose != "front_receipt" && Purpose != "kitchen_ticket"
                    && Purpose != "pickup_label" && Purpose != "manual_reprint")
                || !StrictUtcTimestamp.TryParse(OutputStartedAt, out parsedOutputStarted)
                || (LastStatusCheckedAtUtc != null && !StrictUtcTimestamp.TryParse(LastStatusCheckedAtUtc, out parsedStatusChecked))
                || (PendingResolution != null && PendingResolution != "confirmed_printed"
                    && PendingResolution != "confirmed_not_printed")
                || (!IsResolved && (ResolutionOutcome != null || ReplacementIntentId != 0L || ResolvedAtUtc != null))
                || (IsResolved && (PendingResolution != null
                    || !StrictUtcTimestamp.TryParse(ResolvedAtUtc, out parsedResolved)
                    || !ValidResolutionEvidence())))
            {
                throw new StateIntegrityException("Server unknown print is invalid.");
            }
        }

        /// <summary>
        /// Allowed pairs: confirmed_printed with outcome confirmed_printed and no replacement, or
        /// confirmed_not_printed with either replacement_created and a replacement id that differs
        /// from this intent, or closed_cancelled_order and no replacement. Any other resolution
        /// value gives false.
        /// </summary>
        private bool ValidResolutionEvidence()
        {
            if (Resolution == "confirmed_printed")
            {
                return ResolutionOutcome == "confirmed_printed" && ReplacementIntentId == 0L;
            }
            if (Resolution != "confirmed_not_printed") return false;
            if (ResolutionOutcome == "replacement_created")
            {
                return ReplacementIntentId > 0L && ReplacementIntentId != IntentId;
            }
            return ResolutionOutcome == "closed_cancelled_order" && ReplacementIntentId == 0L;
        }
    }

    /// <summary>
    /// Merchant-facing unknown-print item whose shape depends on Route: local items name an
    /// executor kind and carry no provider evidence, while cloud items name a printer and may carry
    /// provider status and error details.
    /// </summary>
    [DataContract]
    public sealed class MerchantUnknownPrintWorkItem
    {
        [DataMember(Name = "attempt_id")] public long AttemptId { get; set; }
        [DataMember(Name = "intent_id")] public long IntentId { get; set; }
        [DataMember(Name = "order_id")] public long OrderId { get; set; }
        [DataMember(Name = "order_no")] public string OrderNo { get; set; }
        [DataMember(Name = "purpose")] public string Purpose { get; set; }
        [DataMember(Name = "route")] public string Route { get; set; }
        [DataMember(Name = "local_executor_kind", EmitDefaultValue = false)] public string LocalExecutorKind { get; set; }
        [DataMember(Name = "cloud_printer_name", EmitDefaultValue = false)] public string CloudPrinterName { get; set; }
        [DataMember(Name = "provider_status", EmitDefaultValue = false)] public string ProviderStatus { get; set; }
        [DataMember(Name = "error_code", EmitDefaultValue = false)] public string ErrorCode { get; set; }
        [DataMember(Name = "error_message", EmitDefaultValue = false)] public string ErrorMessage { get; set; }
        [DataMember(Name = "dispatch_state", EmitDefaultValue = false)] public string DispatchState { get; set; }
        [DataMember(Name = "timeout_phase", EmitDefaultValue = false)] public string TimeoutPhase { get; set; }
        [DataMember(Name = "output_started_at_utc")] public string OutputStartedAtUtc { get; set; }
        [DataMember(Name = "unknown_at_utc")] public string UnknownAtUtc { get; set; }
        [DataMember(Name = "pending_resolution", EmitDefaultValue = false)] public string PendingResolution { get; set; }
        [DataMember(Name = "resolution", EmitDefaultValue = false)] public string Resolution { get; set; }
        [DataMember(Name = "resolution_outcome", EmitDefaultValue = false)] public string ResolutionOutcome { get; set; }
        [DataMember(Name = "replacement_intent_id", EmitDefaultValue = false)] public long ReplacementIntentId { get; set; }
        [DataMember(Name = "resolved_at_utc", EmitDefaultValue = false)] public string ResolvedAtUtc { get; set; }

        public bool IsResolved { get { return Resolution != null; } }

        public void Validate()
        {
            DateTimeOffset outputStarted;
            DateTimeOffset unknownAt;
            DateTimeOffset resolvedAt;
            // Route cannot equal both values, so the two shapes exclude each other and the item
            // must match exactly one; the evidence check is part of the shape, so a local item
            // with any provider field fails both.
            bool localShape = Route == "local" && (LocalExecutorKind == "android_ble"
                || LocalExecutorKind == "windows_spooler") && CloudPrinterName == null
                && ValidProviderEvidence(requireEmpty: true);
            bool cloudShape = Route == "cloud" && LocalExecutorKind == null
                && ValidText(CloudPrinterName, 160) && ValidProviderEvidence(requireEmpty: false);
            // Both timestamps must end in Z and parse, and output may not start after the unknown
            // time; output at 10:00Z with unknown at 09:59Z is rejected. The rules for resolved
            // and unresolved records match the server record.
            if (AttemptId <= 0L || IntentId <= 0L || OrderId <= 0L || !ValidText(OrderNo, 160)
                || !ValidPurpose(Purpose) || (!localShape && !cloudShape)
                || !StrictZulu(OutputStartedAtUtc, out outputStarted)
                || !StrictZulu(UnknownAtUtc, out unknownAt)
                || outputStarted > unknownAt
                || (PendingResolution != null && PendingResolution != "confirmed_printed"
                    && PendingResolution != "confirmed_not_printed")
                || (!IsResolved && (ResolutionOutcome != null || ReplacementIntentId != 0L || ResolvedAtUtc != null))
                || (IsResolved && (PendingResolution != null || !StrictZulu(ResolvedAtUtc, out resolvedAt)
                    || !ValidResolutionEvidence())))
            {
                throw new StateIntegrityException("Merchant unknown print is invalid.");
            }
        }

        /// <summary>
        /// Matches an attempt on ids, ordinal text fields and instants rather than timestamp
        /// strings, and ignores resolution and provider fields. Two null executor kinds or printer
        /// names compare equal, while a null item or any timestamp that fails StrictZulu on either
        /// side gives false.
        /// </summary>
        public bool HasSameAuthoritativeIdentity(MerchantUnknownPrintAttempt item)
        {
            return item != null
                && AttemptId == item.AttemptId
                && IntentId == item.IntentId
                && OrderId == item.OrderId
                && string.Equals(OrderNo, item.OrderNo, StringComparison.Ordinal)
                && string.Equals(Purpose, item.Purpose, StringComparison.Ordinal)
                && string.Equals(Route, item.Route, StringComparison.Ordinal)
                && string.Equals(LocalExecutorKind, item.LocalExecutorKind, StringComparison.Ordinal)
                && string.Equals(CloudPrinterName, item.CloudPrinterName, StringComparison.Ordinal)
                && SameInstant(OutputStartedAtUtc, item.OutputStartedAt)
                && SameInstant(UnknownAtUtc, item.UnknownAt);
        }

        /// <summary>
        /// Matches only one exact evidence pattern: every field must equal a fixed value, including
        /// the exact message text. ValidProviderEvidence requires this pattern whenever the error
        /// code is printer_not_online_not_dispatched.
        /// </summary>
        public bool IsNotDispatchedBeforePrinterOnline
        {
            get
            {
                return ErrorCode == "printer_not_online_not_dispatched"
                    && ErrorMessage == "打印机未上线，任务未下发"
                    && ProviderStatus == "timeout"
                    && DispatchState == "not_dispatched"
                    && TimeoutPhase == "queue_wait";
            }
        }

        /// <summary>
        /// With requireEmpty (local items) all five provider fields must be null; otherwise each
        /// field is optional but limited by the rules below.
        /// </summary>
        private bool ValidProviderEvidence(bool requireEmpty)
        {
            if (requireEmpty)
            {
                return ProviderStatus == null && ErrorCode == null && ErrorMessage == null
                    && DispatchState == null && TimeoutPhase == null;
            }
            // Each present value must be at most 32 characters and come from its list, a timeout
            // phase is allowed only when the provider status is timeout, and the error code and
            // message must be both present or both absent.
            if ((ProviderStatus != null && !ValidValue(ProviderStatus, 32, new[] { "pending", "queued", "sent", "acked", "success", "failed", "timeout", "cancelled" }))
                || (DispatchState != null && !ValidValue(DispatchState, 32, new[] { "queued", "not_dispatched", "sent", "acked" }))
                || (TimeoutPhase != null && !ValidValue(TimeoutPhase, 32, new[] { "queue_wait", "ack_wait", "result_wait", "unknown" }))
                || (TimeoutPhase != null && ProviderStatus != "timeout") || (ErrorCode == null) != (ErrorMessage == null))
            {
                return false;
            }
            // A cloud item with no error passes here; the text limits and code list below apply
            // only when an error is present.
            if (ErrorCode == null) return true;
            if (!ValidText(ErrorCode, 96) || !ValidText(ErrorMessage, 160)) return false;
            // The printer-offline code requires the whole not-dispatched pattern, not just a valid
            // message.
            if (ErrorCode == "printer_not_online_not_dispatched") return IsNotDispatchedBeforePrinterOnline;
            // Any other code must be one of six listed codes and come with one fixed message text
            // shared by all of them.
            return (ErrorCode == "provider_terminal_failed" || ErrorCode == "provider_output_unknown"
                || ErrorCode == "provider_print_failed" || ErrorCode == "provider_acceptance_missing_id"
                || ErrorCode == "provider_status_query_failed" || ErrorCode == "provider_reconciliation_stalled")
                && ErrorMessage == "打印结果无法确认，请检查纸张后再操作";
        }

        /// <summary>
        /// Ordinal membership test run after the shared length and trim check, so case variants
        /// such as Timeout are rejected.
        /// </summary>
        private static bool ValidValue(string value, int maximumLength, IEnumerable<string> allowed)
        {
            return ValidText(value, maximumLength) && allowed.Contains(value, StringComparer.Ordinal);
        }

        /// <summary>
        /// Same pairing rules as the server record, except that confirmed_not_printed here also
        /// accepts closed_target_unavailable with no replacement.
        /// </summary>
        private bool ValidResolutionEvidence()
        {
            if (Resolution == "confirmed_printed")
            {
                return ResolutionOutcome == "confirmed_printed" && ReplacementIntentId == 0L;
            }
            if (Resolution != "confirmed_not_printed") return false;
            if (ResolutionOutcome == "replacement_created")
            {
                return ReplacementIntentId > 0L && ReplacementIntentId != IntentId;
            }
            return (ResolutionOutcome == "closed_cancelled_order" || ResolutionOutcome == "closed_target_unavailable")
                && ReplacementIntentId == 0L;
        }

        private static bool ValidPurpose(string value)
        {
            return value == "front_receipt" || value == "kitchen_ticket"
                || value == "pickup_label" || value == "manual_reprint";
        }

        /// <summary>
        /// Rejects null, blank, over-length or untrimmed text; for example " A1" fails even though
        /// its length is within the limit.
        /// </summary>
        private static bool ValidText(string value, int maximumLength)
        {
            return !string.IsNullOrWhiteSpace(value) && value.Length <= maximumLength
                && string.Equals(value, value.Trim(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Requires a literal trailing Z before calling StrictUtcTimestamp, so an offset form such
        /// as +00:00 is rejected here even if the parser accepts it.
        /// </summary>
        private static bool StrictZulu(string value, out DateTimeOffset parsed)
        {
            parsed = default(DateTimeOffset);
            return value != null && value.EndsWith("Z", StringComparison.Ordinal)
                && StrictUtcTimestamp.TryParse(value, out parsed);
        }

        private static bool SameInstant(string left, string right)
        {
            DateTimeOffset parsedLeft;
            DateTimeOffset parsedRight;
            return StrictZulu(left, out parsedLeft) && StrictZulu(right, out parsedRight)
                && parsedLeft == parsedRight;
        }
    }

    /// <summary>
    /// Locally persisted print attempt in one of two layouts chosen by ProtocolVersion: 2 is the
    /// intent-based claim layout and 0 or 1 the legacy event layout. Order id, event key, printer
    /// fingerprint, paper width and timestamps are shared by both.
    /// </summary>
    [DataContract]
    public sealed class PrintAttempt
    {
        [DataMember(Name = "protocol_version", EmitDefaultValue = false)] public int ProtocolVersion { get; set; }
        [DataMember(Name = "intent_id", EmitDefaultValue = false)] public long IntentId { get; set; }
        [DataMember(Name = "intent_key", EmitDefaultValue = false)] public string IntentKey { get; set; }
        [DataMember(Name = "purpose", EmitDefaultValue = false)] public string Purpose { get; set; }
        [DataMember(Name = "order_id")] public long OrderId { get; set; }
        [DataMember(Name = "event_key")] public string EventKey { get; set; }
        [DataMember(Name = "trigger", EmitDefaultValue = false)] public string Trigger { get; set; }
        [DataMember(Name = "claim_token", EmitDefaultValue = false)] public string ClaimToken { get; set; }
        [DataMember(Name = "executor_device_fingerprint", EmitDefaultValue = false)] public string ExecutorDeviceFingerprint { get; set; }
        [DataMember(Name = "attempt_id", EmitDefaultValue = false)] public long AttemptId { get; set; }
        [DataMember(Name = "claim_epoch", EmitDefaultValue = false)] public long ClaimEpoch { get; set; }
        [DataMember(Name = "lease_expires_at_utc", EmitDefaultValue = false)] public string LeaseExpiresAtUtc { get; set; }
        [DataMember(Name = "printer_fingerprint")] public string PrinterFingerprint { get; set; }
        [DataMember(Name = "paper_width_mm")] public int PaperWidthMm { get; set; }
        [DataMember(Name = "document_hash", EmitDefaultValue = false)] public string DocumentHash { get; set; }
        [DataMember(Name = "state")] public string State { get; set; }
        [DataMember(Name = "safe_code", EmitDefaultValue = false)] public string SafeCode { get; set; }
        [DataMember(Name = "created_at_utc", EmitDefaultValue = false)] public string CreatedAtUtc { get; set; }
        [DataMember(Name = "updated_at_utc")] public string UpdatedAtUtc { get; set; }
        [DataMember(Name = "trigger_fact_at_utc", EmitDefaultValue = false)] public string TriggerFactAtUtc { get; set; }
        [DataMember(Name = "output_started_evidence", EmitDefaultValue = false)] public bool OutputStartedEvidence { get; set; }
        [DataMember(Name = "server_result_pending", EmitDefaultValue = false)] public bool ServerResultPending { get; set; }
        [DataMember(Name = "pending_server_result", EmitDefaultValue = false)] public string PendingServerResult { get; set; }
        [DataMember(Name = "pending_resolution", EmitDefaultValue = false)] public string PendingResolution { get; set; }
        [DataMember(Name = "replacement_intent_id", EmitDefaultValue = false)] public long ReplacementIntentId { get; set; }
        [DataMember(Name = "resolution_outcome", EmitDefaultValue = false)] public string ResolutionOutcome { get; set; }
        [DataMember(Name = "server_reconciliation_required", EmitDefaultValue = false)] public bool ServerReconciliationRequired { get; set; }

        /// <summary>
        /// Version 2 uses the claim token and other versions the event key, each with its own
        /// prefix so the two families never produce equal keys; a null source gives just the
        /// prefix, for example "legacy:".
        /// </summary>
        public string LocalIdentity
        {
            get
            {
                return ProtocolVersion == 2 ? "intent_v1:" + (ClaimToken ?? string.Empty) : "legacy:" + (EventKey ?? string.Empty);
            }
        }

        /// <summary>
        /// An unknown outcome after output began, with no resolution yet chosen, waits for an
        /// operator; setting PendingResolution removes it from that state.
        /// </summary>
        public bool NeedsOperatorDecision { get { return State == "unknown" && OutputStartedEvidence && PendingResolution == null; } }

        /// <summary>
        /// Legacy attempts count as unresolved only while a resolution is pending. Version 2
        /// attempts also count while in an in-flight claim or output state, or while a server
        /// result or reconciliation is outstanding.
        /// </summary>
        public bool IsUnresolved
        {
            get
            {
                if (ProtocolVersion != 2) return PendingResolution != null;
                return State == "claiming" || State == "claimed" || State == "authorizing" || State == "authorized"
                    || State == "output_started" || ServerResultPending || ServerReconciliationRequired || PendingResolution != null;
            }
        }

        /// <summary>
        /// Shared checks run first; then version 2 goes to ValidateIntentAttempt, versions 0 and 1
        /// get the legacy checks, and any other version is rejected. Paper width must be 58 or 80,
        /// the printer fingerprint exactly 16 characters, and UpdatedAtUtc is only length-checked,
        /// not parsed.
        /// </summary>
        public void Validate()
        {
            if (OrderId <= 0L || string.IsNullOrWhiteSpace(EventKey) || EventKey.Length > 160
                || (PaperWidthMm != 58 && PaperWidthMm != 80)
                || string.IsNullOrWhiteSpace(PrinterFingerprint) || PrinterFingerprint.Length != 16
                || !HasValidUtcTimestamp(CreatedAtUtc) || string.IsNullOrWhiteSpace(UpdatedAtUtc)
                || UpdatedAtUtc.Length > 64)
            {
                throw new StateIntegrityException("Print attempt is invalid.");
            }

            if (ProtocolVersion == 2)
            {
                // A version 2 record must not carry the legacy trigger fact; this is checked
                // before the intent rules.
                if (TriggerFactAtUtc != null) throw new StateIntegrityException("Print intent must not contain a legacy trigger fact.");
                ValidateIntentAttempt();
                return;
            }
            if (ProtocolVersion != 0 && ProtocolVersion != 1)
            {
                throw new StateIntegrityException("Local print protocol version is invalid.");
            }
            // A version 0 record is stored as version 1 from here on, even if a later legacy check
            // throws.
            ProtocolVersion = 1;

            // Legacy attempts need a valid document hash and one of four final states, a submitted
            // state needs output evidence, and legacy records may carry no resolution or
            // replacement fields.
            if (!ReceiptDocumentHash.IsValid(DocumentHash)
                || (State != "unknown" && State != "submitted" && State != "confirmed" && State != "failed")
                || (State == "submitted" && !OutputStartedEvidence)
                || PendingResolution != null || ReplacementIntentId != 0L)
            {
                throw new StateIntegrityException("Print attempt state is invalid.");
            }
            // The trigger and trigger fact are checked only for legacy records, since version 2
            // has already returned.
            if (Trigger != "manual" && Trigger != "accepted" && Trigger != "preparing")
                throw new StateIntegrityException("Local print trigger is invalid.");
            if (TriggerFactAtUtc != null && !HasStrictUtcTimestamp(TriggerFactAtUtc))
                throw new StateIntegrityException("Local print trigger fact is invalid.");
            if (SafeCode != null && SafeCode.Length > 64)
                throw new StateIntegrityException("Print attempt code is invalid.");
        }

        /// <summary>
        /// Version 2 rules. Claim fields follow State: claiming has no attempt id, epoch or lease
        /// yet; expired may have both attempt id and epoch or neither; every other state needs both
        /// positive. Output evidence is required for output_started and submitted, and allowed only
        /// there and in unknown, confirmed, failed and failed_preflight.
        /// </summary>
        private void ValidateIntentAttempt()
        {
            // EventKey must equal IntentKey. A document hash is required in authorized,
            // output_started, submitted and confirmed, and in failed_preflight only when one is
            // present. ServerResultPending must match PendingServerResult being set, and a pending
            // resolution is allowed only in state unknown. A replacement id is allowed only in
            // state failed with no pending resolution; replacement_created needs one and
            // closed_cancelled_order forbids one. Reconciliation cannot be required in confirmed,
            // failed, failed_preflight or expired.
            if (IntentId <= 0L || string.IsNullOrWhiteSpace(IntentKey) || IntentKey.Length > 160
                || EventKey != IntentKey || !ValidPurpose(Purpose)
                || !MerchantApiClient.IsCanonicalUuidV4(ClaimToken)
                || string.IsNullOrWhiteSpace(ExecutorDeviceFingerprint) || ExecutorDeviceFingerprint.Length != 16
                || (State == "claiming" ? AttemptId != 0L || ClaimEpoch != 0L || LeaseExpiresAtUtc != null
                    : State == "expired" ? (AttemptId == 0L) != (ClaimEpoch == 0L)
                    : AttemptId <= 0L || ClaimEpoch <= 0L) || (LeaseExpiresAtUtc != null && !HasValidUtcTimestamp(LeaseExpiresAtUtc))
                || !ValidIntentState(State)
                || (OutputStartedEvidence && State != "output_started" && State != "submitted" && State != "unknown" && State != "confirmed" && State != "failed" && State != "failed_preflight")
                || (!OutputStartedEvidence && (State == "output_started" || State == "submitted"))
                || ((State == "authorized" || State == "output_started" || State == "submitted" || State == "confirmed" || (State == "failed_preflight" && DocumentHash != null))
                    && !ReceiptDocumentHash.IsValid(DocumentHash))
                || ServerResultPending != (PendingServerResult != null)
                || (PendingServerResult != null && PendingServerResult != "submitted" && PendingServerResult != "failed_preflight" && PendingServerResult != "unknown")
                || (PendingResolution != null && (State != "unknown" || (PendingResolution != "confirmed_printed" && PendingResolution != "confirmed_not_printed")))
                || ReplacementIntentId < 0L || (ReplacementIntentId > 0L && (State != "failed" || PendingResolution != null))
                || (ResolutionOutcome != null && ResolutionOutcome != "confirmed_printed" && ResolutionOutcome != "replacement_created" && ResolutionOutcome != "closed_cancelled_order")
                || (ResolutionOutcome == "replacement_created" && ReplacementIntentId <= 0L)
                || (ResolutionOutcome == "closed_cancelled_order" && ReplacementIntentId != 0L)
                || (ServerReconciliationRequired && (State == "confirmed" || State == "failed" || State == "failed_preflight" || State == "expired"))
                || (SafeCode != null && (string.IsNullOrWhiteSpace(SafeCode) || SafeCode.Length > 64)))
            {
                throw new StateIntegrityException("Print intent attempt is invalid.");
            }
        }

        /// <summary>
        /// Same four purposes as the unknown-print records, including manual_reprint.
        /// </summary>
        private static bool ValidPurpose(string purpose)
        {
            return purpose == "front_receipt" || purpose == "kitchen_ticket"
                || purpose == "pickup_label" || purpose == "manual_reprint";
        }

        /// <summary>
        /// Eleven version 2 states; claiming, claimed, authorizing, authorized and output_started
        /// also count as unresolved in IsUnresolved.
        /// </summary>
        private static bool ValidIntentState(string state)
        {
            return state == "claiming" || state == "claimed" || state == "authorizing"
                || state == "authorized" || state == "output_started" || state == "submitted"
                || state == "failed_preflight" || state == "unknown" || state == "confirmed"
                || state == "failed" || state == "expired";
        }

        /// <summary>
        /// Used for creation and lease times; unlike StrictZulu it does not require a trailing Z
        /// before calling the parser.
        /// </summary>
        private static bool HasValidUtcTimestamp(string value)
        {
            DateTimeOffset parsed;
            return StrictUtcTimestamp.TryParse(value, out parsed);
        }

        private static bool HasStrictUtcTimestamp(string value)
        {
            DateTimeOffset parsed;
            return StrictUtcTimestamp.TryParse(value, out parsed);
        }
    }

    /// <summary>
    /// Terminal preferences: CreateDefault supplies first-run values and Normalize repairs or
    /// rejects values that were loaded.
    /// </summary>
    [DataContract]
    public sealed class TerminalSettings
    {
        [DataMember(Name = "printer_name", EmitDefaultValue = false)] public string PrinterName { get; set; }
        [DataMember(Name = "paper_width_mm")] public int PaperWidthMm { get; set; }
        [DataMember(Name = "automatic_printing_enabled")] public bool AutomaticPrintingEnabled { get; set; }
        [DataMember(Name = "sound_enabled")] public bool SoundEnabled { get; set; }
        [DataMember(Name = "minimize_to_tray")] public bool MinimizeToTray { get; set; }
        [DataMember(Name = "start_with_windows")] public bool StartWithWindows { get; set; }
        [DataMember(Name = "dedicated_mode")] public bool DedicatedMode { get; set; }
        [DataMember(Name = "dedicated_mode_initialized")] public bool DedicatedModeInitialized { get; set; }
        [DataMember(Name = "dedicated_mode_user_configured")] public bool DedicatedModeUserConfigured { get; set; }

        /// <summary>
        /// Starts with 80 mm paper and with automatic printing, sound, tray minimizing and Windows
        /// startup on; the printer name and all dedicated-mode flags stay unset.
        /// </summary>
        public static TerminalSettings CreateDefault()
        {
            return new TerminalSettings
            {
                PaperWidthMm = 80,
                AutomaticPrintingEnabled = true,
                SoundEnabled = true,
                MinimizeToTray = true,
                StartWithWindows = true
            };
        }

        /// <summary>
        /// A blank printer name becomes null and any other name is trimmed before the 100-character
        /// limit is applied, so " P " is stored as "P". An unsupported width such as 76 falls back
        /// to 80 rather than failing, unlike PrintAttempt, which rejects it.
        /// </summary>
        public void Normalize()
        {
            PrinterName = string.IsNullOrWhiteSpace(PrinterName) ? null : PrinterName.Trim();
            if (PrinterName != null && PrinterName.Length > 100) throw new StateIntegrityException("Printer name is invalid.");
            if (PaperWidthMm != 58 && PaperWidthMm != 80) PaperWidthMm = 80;
            // A dedicated mode the user has configured counts as initialized, so the two flags
            // cannot disagree in that direction after Normalize.
            if (DedicatedModeUserConfigured)
            {
                DedicatedModeInitialized = true;
            }
        }
    }

    /// <summary>
    /// Thrown by the Validate and Normalize methods here when persisted state breaks a rule; the
    /// message names the record type but not the field that failed.
    /// </summary>
    public sealed class StateIntegrityException : Exception
    {
        public StateIntegrityException(string message)
            : base(message)
        {
        }

        public StateIntegrityException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
