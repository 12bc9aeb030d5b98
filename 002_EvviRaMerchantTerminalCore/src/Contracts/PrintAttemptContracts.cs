/*
 * Defines the data-contract shapes sent to and received from the print-intent protocol. Attempts
 * are claimed, started, reported, resolved and recovered, and there are list pages for unknown
 * attempts, recoverable attempts and manual reprint sources. The claim, start and report shapes
 * each carry a claim_epoch, and the start and report requests also carry a claim token.
 * ResolvePrintAttemptResult and MerchantUnknownPrintAttempt read their numeric ids and flags
 * through object-typed private members, so each value passes through StrictJsonPrimitives before
 * it reaches the typed field. The other classes bind numbers straight to long. Timestamps stay as
 * strings everywhere and are never parsed here.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using EvviRa.MerchantTerminal.Printing;

namespace EvviRa.MerchantTerminal.Contracts
{
    /// <summary>
    /// The lease expiry and state come back as raw strings, and this type does not interpret them.
    /// </summary>
    [DataContract]
    public sealed class ClaimPrintIntentResult
    {
        [DataMember(Name = "attempt_id")]
        public long AttemptId { get; set; }

        [DataMember(Name = "claim_epoch")]
        public long ClaimEpoch { get; set; }

        [DataMember(Name = "lease_expires_at")]
        public string LeaseExpiresAt { get; set; }

        [DataMember(Name = "state")]
        public string State { get; set; }
    }

    /// <summary>
    /// Sends back the claim token together with the epoch.
    /// </summary>
    [DataContract]
    public sealed class StartPrintAttemptRequest
    {
        [DataMember(Name = "claim_token")]
        public string ClaimToken { get; set; }

        [DataMember(Name = "claim_epoch")]
        public long ClaimEpoch { get; set; }
    }

    /// <summary>
    /// Carries the receipt document to print along with a document_hash string.
    /// </summary>
    [DataContract]
    public sealed class StartPrintAttemptResult
    {
        [DataMember(Name = "attempt_id")]
        public long AttemptId { get; set; }

        [DataMember(Name = "claim_epoch")]
        public long ClaimEpoch { get; set; }

        [DataMember(Name = "state")]
        public string State { get; set; }

        [DataMember(Name = "document_hash")]
        public string DocumentHash { get; set; }

        [DataMember(Name = "receipt")]
        public OrderReceiptDocument Receipt { get; set; }
    }

    /// <summary>
    /// Null members are written out as null, except error_code, whose EmitDefaultValue = false
    /// drops it from the payload when it is null.
    /// </summary>
    [DataContract]
    public sealed class ReportPrintAttemptRequest
    {
        [DataMember(Name = "claim_token")]
        public string ClaimToken { get; set; }

        [DataMember(Name = "claim_epoch")]
        public long ClaimEpoch { get; set; }

        [DataMember(Name = "result")]
        public string Result { get; set; }

        [DataMember(Name = "error_code", EmitDefaultValue = false)]
        public string ErrorCode { get; set; }
    }

    /// <summary>
    /// When idempotent_replay is true, the server is reporting a repeat of a report it had already
    /// accepted.
    /// </summary>
    [DataContract]
    public sealed class ReportPrintAttemptResult
    {
        [DataMember(Name = "attempt_id")]
        public long AttemptId { get; set; }

        [DataMember(Name = "state")]
        public string State { get; set; }

        [DataMember(Name = "idempotent_replay")]
        public bool IdempotentReplay { get; set; }
    }

    [DataContract]
    public sealed class ResolvePrintAttemptRequest
    {
        [DataMember(Name = "resolution")]
        public string Resolution { get; set; }

        [DataMember(Name = "executor_kind")]
        public string ExecutorKind { get; set; }

        [DataMember(Name = "device_id")]
        public string DeviceId { get; set; }
    }

    [DataContract]
    public sealed class ResolveMerchantUnknownPrintAttemptRequest
    {
        [DataMember(Name = "resolution")]
        public string Resolution { get; set; }
    }

    /// <summary>
    /// The ids and booleans are read and written through private object-typed DataMember
    /// properties. The public typed properties are marked IgnoreDataMember and write the fields
    /// directly with no check. The Specified flags record whether each boolean was actually set.
    /// </summary>
    [DataContract]
    public sealed class ResolvePrintAttemptResult
    {
        private long intentId;
        private long attemptId;
        private bool replacementCreated;
        private long? replacementIntentId;
        private bool idempotentReplay;

        /// <summary>
        /// The serializer hands this setter whatever raw primitive it parsed. The field takes the
        /// value returned by StrictJsonPrimitives.RequireInt64 for it.
        /// </summary>
        [DataMember(Name = "intent_id")]
        private object SerializedIntentId
        {
            get { return intentId; }
            set { intentId = StrictJsonPrimitives.RequireInt64(value, "intent_id"); }
        }

        /// <summary>
        /// Setting the id from code skips the strict conversion.
        /// </summary>
        [IgnoreDataMember]
        public long IntentId
        {
            get { return intentId; }
            set { intentId = value; }
        }

        [DataMember(Name = "attempt_id")]
        private object SerializedAttemptId
        {
            get { return attemptId; }
            set { attemptId = StrictJsonPrimitives.RequireInt64(value, "attempt_id"); }
        }

        [IgnoreDataMember]
        public long AttemptId
        {
            get { return attemptId; }
            set { attemptId = value; }
        }

        [DataMember(Name = "resolution")]
        public string Resolution { get; set; }

        [DataMember(Name = "original_intent_state")]
        public string OriginalIntentState { get; set; }

        [DataMember(Name = "resolution_outcome")]
        public string ResolutionOutcome { get; set; }

        /// <summary>
        /// Setting this member also marks the value as present, so a payload that carries false can
        /// be told apart from one that omits the member.
        /// </summary>
        [DataMember(Name = "replacement_created")]
        private object SerializedReplacementCreated
        {
            get { return replacementCreated; }
            set
            {
                replacementCreated = StrictJsonPrimitives.RequireBoolean(value, "replacement_created");
                ReplacementCreatedSpecified = true;
            }
        }

        [IgnoreDataMember]
        public bool ReplacementCreated
        {
            get { return replacementCreated; }
            set
            {
                replacementCreated = value;
                ReplacementCreatedSpecified = true;
            }
        }

        /// <summary>
        /// This flag has no DataMember, so it is never serialized. Only the two ReplacementCreated
        /// setters can turn it on.
        /// </summary>
        public bool ReplacementCreatedSpecified { get; private set; }

        /// <summary>
        /// JSON null, or an absent member, leaves the id null without calling RequireInt64. On
        /// output, a null id boxes to null and EmitDefaultValue = false omits it.
        /// </summary>
        [DataMember(Name = "replacement_intent_id", EmitDefaultValue = false)]
        private object SerializedReplacementIntentId
        {
            get { return replacementIntentId; }
            set { replacementIntentId = value == null ? (long?)null : StrictJsonPrimitives.RequireInt64(value, "replacement_intent_id"); }
        }

        [IgnoreDataMember]
        public long? ReplacementIntentId
        {
            get { return replacementIntentId; }
            set { replacementIntentId = value; }
        }

        [DataMember(Name = "idempotent_replay")]
        private object SerializedIdempotentReplay
        {
            get { return idempotentReplay; }
            set
            {
                idempotentReplay = StrictJsonPrimitives.RequireBoolean(value, "idempotent_replay");
                IdempotentReplaySpecified = true;
            }
        }

        [IgnoreDataMember]
        public bool IdempotentReplay
        {
            get { return idempotentReplay; }
            set
            {
                idempotentReplay = value;
                IdempotentReplaySpecified = true;
            }
        }

        /// <summary>
        /// The serializer sets this flag only when idempotent_replay appears in the payload. Code
        /// that assigns IdempotentReplay sets it as well.
        /// </summary>
        public bool IdempotentReplaySpecified { get; private set; }

        /// <summary>
        /// This runs before any member is read. It clears both flags, so after deserialization each
        /// flag reflects only the members that were present.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            ReplacementCreatedSpecified = false;
            IdempotentReplaySpecified = false;
        }
    }

    [DataContract]
    public sealed class MerchantUnknownPrintAttemptPage
    {
        [DataMember(Name = "items")]
        public List<MerchantUnknownPrintAttempt> Items { get; set; }
    }

    /// <summary>
    /// Uses the same strict object-typed binding as ResolvePrintAttemptResult for attempt_id,
    /// intent_id and order_id.
    /// </summary>
    [DataContract]
    public sealed class MerchantUnknownPrintAttempt
    {
        private long attemptId;
        private long intentId;
        private long orderId;

        [DataMember(Name = "attempt_id")]
        private object SerializedAttemptId
        {
            get { return attemptId; }
            set { attemptId = StrictJsonPrimitives.RequireInt64(value, "attempt_id"); }
        }

        [IgnoreDataMember]
        public long AttemptId
        {
            get { return attemptId; }
            set { attemptId = value; }
        }

        [DataMember(Name = "intent_id")]
        private object SerializedIntentId
        {
            get { return intentId; }
            set { intentId = StrictJsonPrimitives.RequireInt64(value, "intent_id"); }
        }

        [IgnoreDataMember]
        public long IntentId
        {
            get { return intentId; }
            set { intentId = value; }
        }

        [DataMember(Name = "order_id")]
        private object SerializedOrderId
        {
            get { return orderId; }
            set { orderId = StrictJsonPrimitives.RequireInt64(value, "order_id"); }
        }

        [IgnoreDataMember]
        public long OrderId
        {
            get { return orderId; }
            set { orderId = value; }
        }

        [DataMember(Name = "order_no")]
        public string OrderNo { get; set; }

        [DataMember(Name = "purpose")]
        public string Purpose { get; set; }

        [DataMember(Name = "route")]
        public string Route { get; set; }

        /// <summary>
        /// The optional diagnostic strings that follow are left out of the output when they are
        /// null.
        /// </summary>
        [DataMember(Name = "local_executor_kind", EmitDefaultValue = false)]
        public string LocalExecutorKind { get; set; }

        [DataMember(Name = "cloud_printer_name", EmitDefaultValue = false)]
        public string CloudPrinterName { get; set; }

        [DataMember(Name = "provider_status", EmitDefaultValue = false)]
        public string ProviderStatus { get; set; }

        [DataMember(Name = "error_code", EmitDefaultValue = false)]
        public string ErrorCode { get; set; }

        [DataMember(Name = "error_message", EmitDefaultValue = false)]
        public string ErrorMessage { get; set; }

        [DataMember(Name = "dispatch_state", EmitDefaultValue = false)]
        public string DispatchState { get; set; }

        [DataMember(Name = "timeout_phase", EmitDefaultValue = false)]
        public string TimeoutPhase { get; set; }

        /// <summary>
        /// These two timestamps have no EmitDefaultValue setting, so a null value is written as an
        /// explicit JSON null.
        /// </summary>
        [DataMember(Name = "output_started_at")]
        public string OutputStartedAt { get; set; }

        [DataMember(Name = "unknown_at")]
        public string UnknownAt { get; set; }
    }

    [DataContract]
    public sealed class RecoverablePrintAttemptPage
    {
        [DataMember(Name = "items")]
        public List<RecoverablePrintAttempt> Items { get; set; }
    }

    /// <summary>
    /// Ids bind directly as long here, without the strict conversion used by
    /// MerchantUnknownPrintAttempt.
    /// </summary>
    [DataContract]
    public sealed class RecoverablePrintAttempt
    {
        [DataMember(Name = "intent_id")]
        public long IntentId { get; set; }

        [DataMember(Name = "attempt_id")]
        public long AttemptId { get; set; }

        [DataMember(Name = "order_id")]
        public long OrderId { get; set; }

        [DataMember(Name = "purpose")]
        public string Purpose { get; set; }

        [DataMember(Name = "state")]
        public string State { get; set; }

        [DataMember(Name = "claim_epoch")]
        public long ClaimEpoch { get; set; }

        [DataMember(Name = "lease_expires_at", EmitDefaultValue = false)]
        public string LeaseExpiresAt { get; set; }

        [DataMember(Name = "output_started_at", EmitDefaultValue = false)]
        public string OutputStartedAt { get; set; }
    }

    /// <summary>
    /// Keeps attempt state and intent state as separate strings. Each lifecycle timestamp and
    /// resolution field is omitted from the output when it is null.
    /// </summary>
    [DataContract]
    public sealed class PrintAttemptStatus
    {
        [DataMember(Name = "attempt_id")]
        public long AttemptId { get; set; }

        [DataMember(Name = "intent_id")]
        public long IntentId { get; set; }

        [DataMember(Name = "order_id")]
        public long OrderId { get; set; }

        [DataMember(Name = "purpose")]
        public string Purpose { get; set; }

        [DataMember(Name = "attempt_state")]
        public string AttemptState { get; set; }

        [DataMember(Name = "intent_state")]
        public string IntentState { get; set; }

        [DataMember(Name = "claim_epoch")]
        public long ClaimEpoch { get; set; }

        [DataMember(Name = "lease_expires_at", EmitDefaultValue = false)]
        public string LeaseExpiresAt { get; set; }

        [DataMember(Name = "output_started_at", EmitDefaultValue = false)]
        public string OutputStartedAt { get; set; }

        [DataMember(Name = "submitted_at", EmitDefaultValue = false)]
        public string SubmittedAt { get; set; }

        [DataMember(Name = "confirmed_at", EmitDefaultValue = false)]
        public string ConfirmedAt { get; set; }

        [DataMember(Name = "resolved_at", EmitDefaultValue = false)]
        public string ResolvedAt { get; set; }

        [DataMember(Name = "resolution", EmitDefaultValue = false)]
        public string Resolution { get; set; }

        [DataMember(Name = "resolution_outcome", EmitDefaultValue = false)]
        public string ResolutionOutcome { get; set; }

        [DataMember(Name = "replacement_intent_id", EmitDefaultValue = false)]
        public long? ReplacementIntentId { get; set; }
    }

    /// <summary>
    /// The device identity is sent without any claim token or epoch.
    /// </summary>
    [DataContract]
    public sealed class RecoverPrintAttemptRequest
    {
        [DataMember(Name = "executor_kind")]
        public string ExecutorKind { get; set; }

        [DataMember(Name = "device_id")]
        public string DeviceId { get; set; }
    }

    [DataContract]
    public sealed class RecoverPrintAttemptResult
    {
        [DataMember(Name = "attempt_id")]
        public long AttemptId { get; set; }

        [DataMember(Name = "intent_id")]
        public long IntentId { get; set; }

        [DataMember(Name = "state")]
        public string State { get; set; }

        [DataMember(Name = "intent_state")]
        public string IntentState { get; set; }

        [DataMember(Name = "lease_expires_at", EmitDefaultValue = false)]
        public string LeaseExpiresAt { get; set; }

        [DataMember(Name = "idempotent_replay")]
        public bool IdempotentReplay { get; set; }
    }

    [DataContract]
    public sealed class ManualPrintSourcePage
    {
        [DataMember(Name = "items")]
        public List<ManualPrintSource> Items { get; set; }
    }

    /// <summary>
    /// AutomaticStopped is a computed property with no DataMember, so it is derived from the
    /// deserialized fields and never serialized itself.
    /// </summary>
    [DataContract]
    public sealed class ManualPrintSource
    {
        [DataMember(Name = "original_intent_id")]
        public long OriginalIntentId { get; set; }

        [DataMember(Name = "purpose")]
        public string Purpose { get; set; }

        [DataMember(Name = "target_route")]
        public string TargetRoute { get; set; }

        [DataMember(Name = "target_name")]
        public string TargetName { get; set; }

        [DataMember(Name = "state")]
        public string State { get; set; }

        [DataMember(Name = "termination_reason", EmitDefaultValue = false)]
        public string TerminationReason { get; set; }

        /// <summary>
        /// This is true only when all of the following hold: the state is "cancelled", the route is
        /// local or cloud, the purpose is one of the three automatic purposes (not
        /// "manual_reprint"), and the reason qualifies. A reason of "completed_before_output"
        /// qualifies for every such route and purpose. A reason of
        /// "operator_stopped_automatic_catchup" qualifies only for a local "front_receipt". For
        /// example, a cloud "kitchen_ticket" stopped by the operator gives false. Comparisons are
        /// ordinal, and a null field fails its check.
        /// </summary>
        public bool AutomaticStopped =>
            string.Equals(State, "cancelled", System.StringComparison.Ordinal) &&
            (string.Equals(TargetRoute, TerminalPrintRoutes.Local, System.StringComparison.Ordinal) ||
             string.Equals(TargetRoute, TerminalPrintRoutes.Cloud, System.StringComparison.Ordinal)) &&
            (string.Equals(Purpose, "front_receipt", System.StringComparison.Ordinal) ||
             string.Equals(Purpose, "kitchen_ticket", System.StringComparison.Ordinal) ||
             string.Equals(Purpose, "pickup_label", System.StringComparison.Ordinal)) &&
            (string.Equals(TerminationReason, "completed_before_output", System.StringComparison.Ordinal) ||
             (string.Equals(TerminationReason, "operator_stopped_automatic_catchup", System.StringComparison.Ordinal) &&
              string.Equals(TargetRoute, TerminalPrintRoutes.Local, System.StringComparison.Ordinal) &&
              string.Equals(Purpose, "front_receipt", System.StringComparison.Ordinal)));

        [DataMember(Name = "created_at")]
        public string CreatedAt { get; set; }
    }

    /// <summary>
    /// Names the executor and device, which the cloud variant below leaves out.
    /// </summary>
    [DataContract]
    public sealed class CreateManualPrintIntentRequest
    {
        [DataMember(Name = "executor_kind")]
        public string ExecutorKind { get; set; }

        [DataMember(Name = "device_id")]
        public string DeviceId { get; set; }

        [DataMember(Name = "original_intent_id")]
        public long OriginalIntentId { get; set; }

        [DataMember(Name = "reason_code")]
        public string ReasonCode { get; set; }
    }

    [DataContract]
    public sealed class CreateManualCloudPrintIntentRequest
    {
        [DataMember(Name = "original_intent_id")]
        public long OriginalIntentId { get; set; }

        [DataMember(Name = "reason_code")]
        public string ReasonCode { get; set; }
    }

    /// <summary>
    /// A single request can produce several intents, each linked back to its original intent.
    /// </summary>
    [DataContract]
    public sealed class CreateManualPrintIntentResult
    {
        [DataMember(Name = "request_id")]
        public long RequestId { get; set; }

        [DataMember(Name = "target_route")]
        public string TargetRoute { get; set; }

        [DataMember(Name = "intents")]
        public List<ManualPrintRequestIntent> Intents { get; set; }

        [DataMember(Name = "idempotent_replay")]
        public bool IdempotentReplay { get; set; }
    }

    [DataContract]
    public sealed class ManualPrintRequestIntent
    {
        [DataMember(Name = "intent_id")]
        public long IntentId { get; set; }

        [DataMember(Name = "original_intent_id")]
        public long OriginalIntentId { get; set; }

        [DataMember(Name = "purpose")]
        public string Purpose { get; set; }

        [DataMember(Name = "state")]
        public string State { get; set; }

        /// <summary>
        /// The cloud printer id is omitted from the output when it is null.
        /// </summary>
        [DataMember(Name = "cloud_printer_id", EmitDefaultValue = false)]
        public long? CloudPrinterId { get; set; }
    }
}
