// Stands in for the EvviRa merchant API: the state it keeps and the bodies of its /stub/ calls.
using System.Collections.Generic;
using System.Runtime.Serialization;
using EvviRa.MerchantTerminal.Contracts;
using EvviRa.MerchantTerminal.Diagnostics;

namespace EvviRa.MerchantApiStub;

[DataContract]
public sealed class StubLogin
{
    [DataMember(Name = "code")] public string Code { get; set; }
    [DataMember(Name = "poll_token")] public string PollToken { get; set; }
    [DataMember(Name = "device_id")] public string DeviceId { get; set; }
    [DataMember(Name = "device_name")] public string DeviceName { get; set; }
    [DataMember(Name = "status")] public string Status { get; set; }
    [DataMember(Name = "role")] public string Role { get; set; }
    [DataMember(Name = "expires_at")] public string ExpiresAt { get; set; }
}

[DataContract]
public sealed class StubSession
{
    [DataMember(Name = "id")] public long Id { get; set; }
    [DataMember(Name = "user_id")] public long UserId { get; set; }
    [DataMember(Name = "role")] public string Role { get; set; }
    [DataMember(Name = "device_id")] public string DeviceId { get; set; }
    [DataMember(Name = "device_name")] public string DeviceName { get; set; }
    [DataMember(Name = "access_token_expires_at")] public string AccessExpiresAt { get; set; }
    [DataMember(Name = "refresh_count")] public int RefreshCount { get; set; }
    [DataMember(Name = "revoked")] public bool Revoked { get; set; }
    public string Access, Refresh, PreviousRefresh, PreviousNonce, RefreshExpiresAt;
    public RefreshTokenResult PreviousResult;
}

[DataContract]
public sealed class StubEvent
{
    [DataMember(Name = "event")] public MerchantOrderEventEnvelope Event { get; set; }
    [DataMember(Name = "attention_acked")] public bool AttentionAcked { get; set; }
    [DataMember(Name = "received_at")] public Dictionary<string, string> ReceivedAt { get; set; } = new Dictionary<string, string>();
    [DataMember(Name = "displayed_at")] public Dictionary<string, string> DisplayedAt { get; set; } = new Dictionary<string, string>();
}

[DataContract]
public sealed class StubIntent
{
    [DataMember(Name = "id")] public long Id { get; set; }
    [DataMember(Name = "order_id")] public long OrderId { get; set; }
    [DataMember(Name = "intent_key")] public string IntentKey { get; set; }
    [DataMember(Name = "original_intent_id")] public long? OriginalIntentId { get; set; }
    [DataMember(Name = "purpose")] public string Purpose { get; set; }
    [DataMember(Name = "state")] public string State { get; set; }
    [DataMember(Name = "termination_reason")] public string TerminationReason { get; set; }
    [DataMember(Name = "device_id")] public string DeviceId { get; set; }
    [DataMember(Name = "created_at")] public string CreatedAt { get; set; }
}

[DataContract]
public sealed class StubAttempt
{
    [DataMember(Name = "id")] public long Id { get; set; }
    [DataMember(Name = "intent_id")] public long IntentId { get; set; }
    [DataMember(Name = "device_id")] public string DeviceId { get; set; }
    [DataMember(Name = "claim_token")] public string ClaimToken { get; set; }
    [DataMember(Name = "claim_epoch")] public long ClaimEpoch { get; set; }
    [DataMember(Name = "state")] public string State { get; set; }
    [DataMember(Name = "error_code")] public string ErrorCode { get; set; }
    [DataMember(Name = "lease_expires_at")] public string LeaseExpiresAt { get; set; }
    [DataMember(Name = "output_started_at")] public string OutputStartedAt { get; set; }
    [DataMember(Name = "submitted_at")] public string SubmittedAt { get; set; }
    [DataMember(Name = "confirmed_at")] public string ConfirmedAt { get; set; }
    [DataMember(Name = "unknown_at")] public string UnknownAt { get; set; }
    [DataMember(Name = "resolved_at")] public string ResolvedAt { get; set; }
    [DataMember(Name = "resolution")] public string Resolution { get; set; }
    [DataMember(Name = "resolution_outcome")] public string ResolutionOutcome { get; set; }
    [DataMember(Name = "replacement_intent_id")] public long? ReplacementIntentId { get; set; }
    [DataMember(Name = "document_hash")] public string DocumentHash { get; set; }
    [DataMember(Name = "result_reports")] public int ResultReports { get; set; }
    public bool Recovered;
}

[DataContract]
public sealed class StubManualRequest
{
    [DataMember(Name = "request_id")] public long Id { get; set; }
    [DataMember(Name = "idempotency_key")] public string IdempotencyKey { get; set; }
    [DataMember(Name = "order_id")] public long OrderId { get; set; }
    [DataMember(Name = "device_id")] public string DeviceId { get; set; }
    [DataMember(Name = "intent_id")] public long IntentId { get; set; }
}

[DataContract]
public sealed class StubDiagnostic
{
    [DataMember(Name = "receipt_id")] public long ReceiptId { get; set; }
    [DataMember(Name = "event_id")] public string EventId { get; set; }
    [DataMember(Name = "source_user_id")] public long? SourceUserId { get; set; }
    [DataMember(Name = "payload")] public string Payload { get; set; }
    public RuntimeDiagnosticReceipt Receipt;
}

[DataContract]
public sealed class StubState
{
    [DataMember(Name = "protocol_mode")] public string ProtocolMode { get; set; }
    [DataMember(Name = "cutover_at")] public string CutoverAt { get; set; }
    [DataMember(Name = "is_open")] public bool IsOpen { get; set; }
    [DataMember(Name = "logins")] public List<StubLogin> Logins { get; set; }
    [DataMember(Name = "sessions")] public List<StubSession> Sessions { get; set; }
    [DataMember(Name = "orders")] public List<MerchantOrder> Orders { get; set; }
    [DataMember(Name = "events")] public List<StubEvent> Events { get; set; }
    [DataMember(Name = "print_intents")] public List<StubIntent> Intents { get; set; }
    [DataMember(Name = "print_attempts")] public List<StubAttempt> Attempts { get; set; }
    [DataMember(Name = "manual_print_requests")] public List<StubManualRequest> ManualRequests { get; set; }
    [DataMember(Name = "diagnostics")] public List<StubDiagnostic> Diagnostics { get; set; }
    [DataMember(Name = "business_hours")] public BusinessHoursResult BusinessHours { get; set; }
    [DataMember(Name = "order_automation")] public OrderAutomationConfig Automation { get; set; }
}

[DataContract]
public sealed class StubConfirmRequest
{
    [DataMember(Name = "code")] public string Code { get; set; }
    [DataMember(Name = "role")] public string Role { get; set; }
}

[DataContract]
public sealed class StubOrderItem
{
    [DataMember(Name = "name")] public string Name { get; set; }
    [DataMember(Name = "quantity")] public int Quantity { get; set; }
    [DataMember(Name = "unit_price")] public long UnitPrice { get; set; }
    [DataMember(Name = "specs_text")] public string SpecsText { get; set; }
}

[DataContract]
public sealed class StubOrderRequest
{
    [DataMember(Name = "order_type")] public string OrderType { get; set; }
    [DataMember(Name = "items")] public List<StubOrderItem> Items { get; set; }
    [DataMember(Name = "packaging_fee")] public long PackagingFee { get; set; }
    [DataMember(Name = "delivery_fee")] public long DeliveryFee { get; set; }
    [DataMember(Name = "discount_amount")] public long DiscountAmount { get; set; }
    [DataMember(Name = "voucher_amount")] public long VoucherAmount { get; set; }
    [DataMember(Name = "delivery_fee_discount")] public long DeliveryFeeDiscount { get; set; }
    [DataMember(Name = "address")] public string Address { get; set; }
    [DataMember(Name = "customer_name")] public string CustomerName { get; set; }
    [DataMember(Name = "customer_phone")] public string CustomerPhone { get; set; }
    [DataMember(Name = "notes")] public string Notes { get; set; }
}

[DataContract]
public sealed class StubProtocolRequest
{
    [DataMember(Name = "mode")] public string Mode { get; set; }
}

[DataContract]
public sealed class StubPrintUnknownRequest
{
    [DataMember(Name = "device_id")] public string DeviceId { get; set; }
}

[DataContract]
public sealed class StubResult
{
    [DataMember(Name = "ok")] public bool Ok { get; set; } = true;
    [DataMember(Name = "order_id", EmitDefaultValue = false)] public long OrderId { get; set; }
    [DataMember(Name = "user_id", EmitDefaultValue = false)] public long UserId { get; set; }
    [DataMember(Name = "status", EmitDefaultValue = false)] public string Status { get; set; }
    [DataMember(Name = "intent_id", EmitDefaultValue = false)] public long IntentId { get; set; }
    [DataMember(Name = "attempt_id", EmitDefaultValue = false)] public long AttemptId { get; set; }
}

[DataContract]
internal sealed class DiagnosticPayload
{
    [DataMember(Name = "event_id")] public string EventId { get; set; }
    [DataMember(Name = "source_state")] public string SourceState { get; set; }
    [DataMember(Name = "source_user_id")] public long? SourceUserId { get; set; }
    [DataMember(Name = "observed_merchant_id")] public long? MerchantId { get; set; }
}
