/*
 * Declares the wire contracts exchanged with the merchant terminal service: device login and token
 * refresh, the order event feed and its acknowledgements, order lists and details, open status,
 * business hours, order automation and print intents. Each class is a DataContract whose
 * DataMember names map C# properties to snake_case JSON keys. Members marked EmitDefaultValue =
 * false are left out of serialized output when null, zero or false. Only three types carry logic:
 * MerchantOrderEventEnvelope.Validate, which bounds event fields, and MerchantOrderEventPage and
 * MerchantStatus, which record whether particular keys were actually present in the input.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace EvviRa.MerchantTerminal.Contracts
{
    /// <summary>
    /// All three members are always serialized, so print_protocol_version is sent even when it is 0
    /// and the two strings are written as null when unset.
    /// </summary>
    [DataContract]
    public sealed class PollDeviceLoginRequest
    {
        [DataMember(Name = "poll_token")] public string PollToken { get; set; }
        [DataMember(Name = "device_id")] public string DeviceId { get; set; }
        [DataMember(Name = "print_protocol_version")] public int PrintProtocolVersion { get; set; }
    }

    /// <summary>
    /// Only status is always written; every other member is omitted when null or 0, so on read an
    /// absent expires_in_seconds or poll_interval_seconds is indistinguishable from 0.
    /// </summary>
    [DataContract]
    public sealed class DeviceLoginSession
    {
        [DataMember(Name = "status")] public string Status { get; set; }
        [DataMember(Name = "code", EmitDefaultValue = false)] public string? Code { get; set; }
        [DataMember(Name = "poll_token", EmitDefaultValue = false)] public string? PollToken { get; set; }
        [DataMember(Name = "expires_at", EmitDefaultValue = false)] public string? ExpiresAt { get; set; }
        [DataMember(Name = "expires_in_seconds", EmitDefaultValue = false)] public long ExpiresInSeconds { get; set; }
        [DataMember(Name = "poll_interval_seconds", EmitDefaultValue = false)] public long PollIntervalSeconds { get; set; }
        [DataMember(Name = "device_name", EmitDefaultValue = false)] public string? DeviceName { get; set; }
        [DataMember(Name = "merchant_name", EmitDefaultValue = false)] public string? MerchantName { get; set; }
        [DataMember(Name = "qr_code_base64", EmitDefaultValue = false)] public string? QrCodeBase64 { get; set; }
    }

    /// <summary>
    /// Token, expiry and user members are all optional here; a reader gets 0 for a missing
    /// session_id and null for missing tokens or user, and must check them before treating the poll
    /// as a completed login.
    /// </summary>
    [DataContract]
    public sealed class DeviceLoginPollResult
    {
        [DataMember(Name = "status")] public string Status { get; set; }
        [DataMember(Name = "expires_at", EmitDefaultValue = false)] public string? ExpiresAt { get; set; }
        [DataMember(Name = "expires_in_seconds", EmitDefaultValue = false)] public long ExpiresInSeconds { get; set; }
        [DataMember(Name = "poll_interval_seconds", EmitDefaultValue = false)] public long PollIntervalSeconds { get; set; }
        [DataMember(Name = "session_id", EmitDefaultValue = false)] public long SessionId { get; set; }
        [DataMember(Name = "access_token", EmitDefaultValue = false)] public string? AccessToken { get; set; }
        [DataMember(Name = "access_token_expires_at", EmitDefaultValue = false)] public string? AccessTokenExpiresAt { get; set; }
        [DataMember(Name = "refresh_token", EmitDefaultValue = false)] public string? RefreshToken { get; set; }
        [DataMember(Name = "refresh_token_expires_at", EmitDefaultValue = false)] public string? RefreshTokenExpiresAt { get; set; }
        [DataMember(Name = "user", EmitDefaultValue = false)] public AuthenticatedUser? User { get; set; }
    }

    [DataContract]
    public sealed class AuthenticatedUser
    {
        [DataMember(Name = "id", EmitDefaultValue = false)] public long Id { get; set; }
        /// <summary>
        /// Null, not an empty list, when the workbenches key is absent.
        /// </summary>
        [DataMember(Name = "workbenches", EmitDefaultValue = false)] public List<UserWorkbench>? Workbenches { get; set; }
    }

    /// <summary>
    /// Id is a string while MerchantId is a long, so the two identifiers cannot be compared
    /// directly.
    /// </summary>
    [DataContract]
    public sealed class UserWorkbench
    {
        [DataMember(Name = "id", EmitDefaultValue = false)] public string? Id { get; set; }
        [DataMember(Name = "merchant_id", EmitDefaultValue = false)] public long MerchantId { get; set; }
        [DataMember(Name = "merchant_name", EmitDefaultValue = false)] public string? MerchantName { get; set; }
        [DataMember(Name = "staff_role", EmitDefaultValue = false)] public string? StaffRole { get; set; }
    }

    /// <summary>
    /// Neither member has EmitDefaultValue = false, so a null refresh token or nonce is written as
    /// an explicit JSON null rather than dropped.
    /// </summary>
    [DataContract]
    public sealed class RefreshTokenRequest
    {
        [DataMember(Name = "refresh_token")] public string RefreshToken { get; set; }
        [DataMember(Name = "recovery_nonce")] public string RecoveryNonce { get; set; }
    }

    /// <summary>
    /// Only refresh_token may be missing from a refresh response; when it is absent RefreshToken
    /// stays null while RefreshTokenExpiresAt is still expected.
    /// </summary>
    [DataContract]
    public sealed class RefreshTokenResult
    {
        [DataMember(Name = "session_id")] public long SessionId { get; set; }
        [DataMember(Name = "access_token")] public string AccessToken { get; set; }
        [DataMember(Name = "access_token_expires_at")] public string AccessTokenExpiresAt { get; set; }
        [DataMember(Name = "refresh_token", EmitDefaultValue = false)] public string? RefreshToken { get; set; }
        [DataMember(Name = "refresh_token_expires_at")] public string RefreshTokenExpiresAt { get; set; }
    }

    /// <summary>
    /// Holds one signed-in session: the token pair with expiries from the login or refresh results,
    /// plus the merchant id, name and staff role that UserWorkbench also carries.
    /// </summary>
    [DataContract]
    public sealed class SessionTokens
    {
        [DataMember(Name = "user_id")] public long UserId { get; set; }
        [DataMember(Name = "session_id", EmitDefaultValue = false)] public long SessionId { get; set; }
        [DataMember(Name = "access_token")] public string AccessToken { get; set; }
        [DataMember(Name = "access_token_expires_at")] public string AccessTokenExpiresAt { get; set; }
        [DataMember(Name = "refresh_token")] public string RefreshToken { get; set; }
        [DataMember(Name = "refresh_token_expires_at")] public string RefreshTokenExpiresAt { get; set; }
        /// <summary>
        /// Omitted when null, so a serialized copy carries the nonce only while one is set.
        /// </summary>
        [DataMember(Name = "refresh_recovery_nonce", EmitDefaultValue = false)] public string? RefreshRecoveryNonce { get; set; }
        /// <summary>
        /// Omitted when false; a copy without the key reads back as false.
        /// </summary>
        [DataMember(Name = "refresh_acknowledgement_pending", EmitDefaultValue = false)] public bool RefreshAcknowledgementPending { get; set; }
        [DataMember(Name = "merchant_id")] public long MerchantId { get; set; }
        [DataMember(Name = "merchant_name")] public string MerchantName { get; set; }
        [DataMember(Name = "staff_role")] public string StaffRole { get; set; }
    }

    /// <summary>
    /// One entry of the order event feed; Id is the position that next_after_id paging refers to,
    /// while EventId is a separate string key.
    /// </summary>
    [DataContract]
    public sealed class MerchantOrderEventEnvelope
    {
        [DataMember(Name = "id")] public long Id { get; set; }
        [DataMember(Name = "event_id")] public string EventId { get; set; }
        [DataMember(Name = "event_type")] public string EventType { get; set; }
        [DataMember(Name = "order_id")] public long OrderId { get; set; }
        [DataMember(Name = "order_version")] public long OrderVersion { get; set; }
        [DataMember(Name = "occurred_at")] public string OccurredAt { get; set; }
        [DataMember(Name = "requires_attention")] public bool RequiresAttention { get; set; }

        /// <summary>
        /// Throws InvalidEventException instead of returning a flag, so a caller that validates a
        /// page item by item stops at the first bad envelope.
        /// </summary>
        public void Validate()
        {
            // OrderVersion may be 0 but Id and OrderId must be at least 1; for example Id 5,
            // OrderId 9, OrderVersion 0 passes, while Id 0 fails whatever the other values are.
            if (Id <= 0 || OrderId <= 0 || OrderVersion < 0) throw new InvalidEventException("event identity is invalid");
            // Each string must contain a non-whitespace character and stay within its cap: 160
            // characters for EventId, 80 for EventType, 64 for OccurredAt. A 161-character EventId
            // or an all-space EventType both throw.
            if (string.IsNullOrWhiteSpace(EventId) || EventId.Length > 160 ||
                string.IsNullOrWhiteSpace(EventType) || EventType.Length > 80 ||
                string.IsNullOrWhiteSpace(OccurredAt) || OccurredAt.Length > 64)
                throw new InvalidEventException("event fields are invalid");
        }
    }

    /// <summary>
    /// Cursor page of feed events: next_after_id is the cursor for the following request and
    /// has_more tells whether to ask again.
    /// </summary>
    [DataContract]
    public sealed class MerchantOrderEventPage
    {
        /// <summary>
        /// Backing field so the HasMore setter can also record that a value arrived.
        /// </summary>
        private bool hasMore;
        /// <summary>
        /// Pages built in code count has_more as supplied, since the constructor marks it
        /// specified.
        /// </summary>
        public MerchantOrderEventPage()
        {
            HasMoreSpecified = true;
        }

        [DataMember(Name = "items")] public List<MerchantOrderEventEnvelope> Items { get; set; }
        [DataMember(Name = "next_after_id")] public long NextAfterId { get; set; }
        /// <summary>
        /// When this setter runs during reading it means has_more was in the input; if the key is
        /// missing, HasMore stays false with HasMoreSpecified false.
        /// </summary>
        [DataMember(Name = "has_more")] public bool HasMore
        {
            get { return hasMore; }
            set { hasMore = value; HasMoreSpecified = true; }
        }
        /// <summary>
        /// Lets callers tell a payload that said has_more false apart from one that left the key
        /// out. It has no DataMember, so it is never serialized.
        /// </summary>
        public bool HasMoreSpecified { get; private set; }

        /// <summary>
        /// DataContract serializers do not run the constructor when reading, so this callback
        /// clears the flag before any member is set; only the HasMore setter turns it back on.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context) { HasMoreSpecified = false; }
    }

    [DataContract]
    public sealed class DeviceDeliveryAckRequest
    {
        [DataMember(Name = "device_id")] public string DeviceId { get; set; }
        [DataMember(Name = "status")] public string Status { get; set; }
    }

    [DataContract]
    public sealed class DeviceDeliveryAckResult
    {
        [DataMember(Name = "event_id")] public string EventId { get; set; }
        [DataMember(Name = "status")] public string Status { get; set; }
        [DataMember(Name = "received_at")] public string ReceivedAt { get; set; }
        [DataMember(Name = "displayed_at", EmitDefaultValue = false)] public string? DisplayedAt { get; set; }
    }

    [DataContract]
    public sealed class AttentionAckRequest
    {
        [DataMember(Name = "device_id")] public string DeviceId { get; set; }
    }

    [DataContract]
    public sealed class AttentionAckResult
    {
        [DataMember(Name = "order_id")] public long OrderId { get; set; }
        [DataMember(Name = "acknowledged_event_count")] public long AcknowledgedEventCount { get; set; }
    }

    /// <summary>
    /// Offset-paged list with page_id and page_size plus an overall total, unlike the cursor-based
    /// terminal pages below.
    /// </summary>
    [DataContract]
    public sealed class MerchantOrderList
    {
        [DataMember(Name = "orders")] public List<MerchantOrder> Orders { get; set; }
        [DataMember(Name = "total")] public long Total { get; set; }
        [DataMember(Name = "page_id")] public int PageId { get; set; }
        [DataMember(Name = "page_size")] public int PageSize { get; set; }
    }

    /// <summary>
    /// NextAfterId is nullable and omitted when null, so the last page can carry no cursor at all;
    /// MerchantOrderEventPage, by contrast, always writes a number.
    /// </summary>
    [DataContract]
    public sealed class MerchantTerminalActiveOrderPage
    {
        [DataMember(Name = "orders")] public List<MerchantOrder> Orders { get; set; }
        [DataMember(Name = "next_after_id", EmitDefaultValue = false)] public long? NextAfterId { get; set; }
        [DataMember(Name = "has_more")] public bool HasMore { get; set; }
    }

    [DataContract]
    public sealed class MerchantTerminalRecentOrderList
    {
        [DataMember(Name = "orders")] public List<MerchantOrder> Orders { get; set; }
        [DataMember(Name = "limit")] public int Limit { get; set; }
    }

    /// <summary>
    /// Order as shown on the terminal, with amounts as long integers and timestamps kept as
    /// strings, unparsed.
    /// </summary>
    [DataContract]
    public sealed class MerchantOrder
    {
        [DataMember(Name = "id")] public long Id { get; set; }
        [DataMember(Name = "order_no")] public string OrderNo { get; set; }
        [DataMember(Name = "order_type")] public string OrderType { get; set; }
        [DataMember(Name = "status")] public string Status { get; set; }
        [DataMember(Name = "status_hint", EmitDefaultValue = false)] public string? StatusHint { get; set; }
        [DataMember(Name = "fulfillment_status", EmitDefaultValue = false)] public string? FulfillmentStatus { get; set; }
        /// <summary>
        /// Subtotal, discount_amount, delivery_fee and packaging_fee are dropped when 0, while
        /// voucher_amount, delivery_fee_discount and total_amount are always written; a missing
        /// amount reads back as 0.
        /// </summary>
        [DataMember(Name = "subtotal", EmitDefaultValue = false)] public long Subtotal { get; set; }
        [DataMember(Name = "discount_amount", EmitDefaultValue = false)] public long DiscountAmount { get; set; }
        [DataMember(Name = "voucher_amount")] public long VoucherAmount { get; set; }
        [DataMember(Name = "delivery_fee", EmitDefaultValue = false)] public long DeliveryFee { get; set; }
        [DataMember(Name = "delivery_fee_discount")] public long DeliveryFeeDiscount { get; set; }
        [DataMember(Name = "packaging_fee", EmitDefaultValue = false)] public long PackagingFee { get; set; }
        [DataMember(Name = "total_amount")] public long TotalAmount { get; set; }
        [DataMember(Name = "pickup_code", EmitDefaultValue = false)] public string? PickupCode { get; set; }
        [DataMember(Name = "notes", EmitDefaultValue = false)] public string? Notes { get; set; }
        [DataMember(Name = "created_at")] public string CreatedAt { get; set; }
        [DataMember(Name = "updated_at", EmitDefaultValue = false)] public string? UpdatedAt { get; set; }
        [DataMember(Name = "paid_at", EmitDefaultValue = false)] public string? PaidAt { get; set; }
        [DataMember(Name = "accepted_at", EmitDefaultValue = false)] public string? AcceptedAt { get; set; }
        [DataMember(Name = "prep_start_at", EmitDefaultValue = false)] public string? PrepStartAt { get; set; }
        /// <summary>
        /// The four can_* flags are always written, including when false.
        /// </summary>
        [DataMember(Name = "can_accept")] public bool CanAccept { get; set; }
        [DataMember(Name = "can_start_preparation")] public bool CanStartPreparation { get; set; }
        [DataMember(Name = "can_mark_ready")] public bool CanMarkReady { get; set; }
        [DataMember(Name = "can_complete")] public bool CanComplete { get; set; }
        /// <summary>
        /// The flat delivery_contact_* keys feed the Legacy properties, which CustomerContact uses
        /// only when contacts.customer is absent.
        /// </summary>
        [DataMember(Name = "delivery_contact_name", EmitDefaultValue = false)] public string? LegacyCustomerName { get; set; }
        [DataMember(Name = "delivery_contact_phone", EmitDefaultValue = false)] public string? LegacyCustomerPhone { get; set; }
        [DataMember(Name = "delivery_address", EmitDefaultValue = false)] public string? DeliveryAddress { get; set; }
        [DataMember(Name = "delivery_address_display", EmitDefaultValue = false)] public string? DeliveryAddressDisplay { get; set; }
        /// <summary>
        /// Omitted when false, so an order without the key reads as an unverified display address.
        /// </summary>
        [DataMember(Name = "delivery_address_display_verified", EmitDefaultValue = false)] public bool DeliveryAddressDisplayVerified { get; set; }
        [DataMember(Name = "contacts", EmitDefaultValue = false)] public MerchantOrderContacts? Contacts { get; set; }
        [DataMember(Name = "items", EmitDefaultValue = false)] public List<MerchantOrderItem>? Items { get; set; }
        /// <summary>
        /// Never null despite the nullable type: when Contacts or Contacts.Customer is null it
        /// builds a new Contact from the legacy name and phone, which may both be null. Each read
        /// builds a fresh object, so edits to the fallback are lost, and it has no DataMember, so
        /// it is not serialized.
        /// </summary>
        public Contact? CustomerContact => Contacts?.Customer ??
            new Contact { Name = LegacyCustomerName, Phone = LegacyCustomerPhone };
    }

    /// <summary>
    /// Nested contacts of an order; either side is omitted when null.
    /// </summary>
    [DataContract]
    public sealed class MerchantOrderContacts
    {
        [DataMember(Name = "customer", EmitDefaultValue = false)] public Contact? Customer { get; set; }
        [DataMember(Name = "rider", EmitDefaultValue = false)] public RiderContact? Rider { get; set; }
    }

    /// <summary>
    /// Unlike MerchantOrderContacts, customer is always written here, as null when there is none.
    /// </summary>
    [DataContract]
    public sealed class MerchantOrderContactsResult
    {
        [DataMember(Name = "order_id")] public long OrderId { get; set; }
        [DataMember(Name = "customer")] public Contact? Customer { get; set; }
        [DataMember(Name = "rider", EmitDefaultValue = false)] public RiderContact? Rider { get; set; }
    }

    /// <summary>
    /// Left unsealed so RiderContact can reuse name and phone.
    /// </summary>
    [DataContract]
    public class Contact
    {
        [DataMember(Name = "name", EmitDefaultValue = false)] public string? Name { get; set; }
        [DataMember(Name = "phone", EmitDefaultValue = false)] public string? Phone { get; set; }
    }

    /// <summary>
    /// Adds rider_id, dropped when 0, and delivery_status, dropped when null, to the inherited name
    /// and phone.
    /// </summary>
    [DataContract]
    public sealed class RiderContact : Contact
    {
        [DataMember(Name = "rider_id", EmitDefaultValue = false)] public long RiderId { get; set; }
        [DataMember(Name = "delivery_status", EmitDefaultValue = false)] public string? DeliveryStatus { get; set; }
    }

    /// <summary>
    /// One order line; quantity is an int while prices and subtotal are long.
    /// </summary>
    [DataContract]
    public sealed class MerchantOrderItem
    {
        [DataMember(Name = "id")] public long Id { get; set; }
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "quantity")] public int Quantity { get; set; }
        [DataMember(Name = "unit_price")] public long UnitPrice { get; set; }
        [DataMember(Name = "subtotal")] public long Subtotal { get; set; }
        [DataMember(Name = "specs_text", EmitDefaultValue = false)] public string? SpecsText { get; set; }
    }

    /// <summary>
    /// Open status of a merchant. The four manual and close-time members record whether their keys
    /// were supplied, even with a null value, so callers can tell a response that includes the
    /// management fields from one that leaves them out.
    /// </summary>
    [DataContract]
    public sealed class MerchantStatus
    {
        private bool? manualIsOpen;
        private string? manualUntil;
        private string? autoCloseAt;
        private string? effectiveCloseAt;
        /// <summary>
        /// These flags default to false on a fresh or deserialized object and are set only by the
        /// matching property setters; nothing resets them.
        /// </summary>
        private bool manualIsOpenProvided;
        private bool manualUntilProvided;
        private bool autoCloseProvided;
        private bool effectiveCloseProvided;

        /// <summary>
        /// IsRequired makes deserialization fail when any of these six keys is missing.
        /// </summary>
        [DataMember(Name = "merchant_id", IsRequired = true)] public long MerchantId { get; set; }
        [DataMember(Name = "business_date", IsRequired = true)] public string BusinessDate { get; set; }
        [DataMember(Name = "is_open", IsRequired = true)] public bool IsOpen { get; set; }
        [DataMember(Name = "auto_open_by_business_hours", IsRequired = true)] public bool AutoOpenByBusinessHours { get; set; }
        [DataMember(Name = "status_sync_pending", IsRequired = true)] public bool StatusSyncPending { get; set; }
        [DataMember(Name = "event_version", IsRequired = true)] public string EventVersion { get; set; }
        /// <summary>
        /// Nullable and omitted when null, so an absent key stays null rather than reading as
        /// false.
        /// </summary>
        [DataMember(Name = "can_manage_open_status", EmitDefaultValue = false)] public bool? CanManageOpenStatus { get; set; }
        /// <summary>
        /// Setting a value, null included, marks it provided, whether it comes from deserialization
        /// or from code such as an object initializer.
        /// </summary>
        [DataMember(Name = "manual_override_is_open")] public bool? ManualOverrideIsOpen
        { get { return manualIsOpen; } set { manualIsOpen = value; manualIsOpenProvided = true; } }
        [DataMember(Name = "manual_override_until")] public string? ManualOverrideUntil
        { get { return manualUntil; } set { manualUntil = value; manualUntilProvided = true; } }
        [DataMember(Name = "auto_close_at")] public string? AutoCloseAt
        { get { return autoCloseAt; } set { autoCloseAt = value; autoCloseProvided = true; } }
        [DataMember(Name = "effective_close_at")] public string? EffectiveCloseAt
        { get { return effectiveCloseAt; } set { effectiveCloseAt = value; effectiveCloseProvided = true; } }
        /// <summary>
        /// True only when all four keys were present; for example, a payload with
        /// manual_override_is_open, manual_override_until and auto_close_at but no
        /// effective_close_at gives false. It is marked ignored, so it never appears in JSON.
        /// </summary>
        [IgnoreDataMember] public bool HasManagementFields =>
            manualIsOpenProvided && manualUntilProvided && autoCloseProvided && effectiveCloseProvided;
        [DataMember(Name = "message", EmitDefaultValue = false)] public string? Message { get; set; }
        /// <summary>
        /// Omitted when null; MerchantOpeningReceipt, by contrast, requires its operation key.
        /// </summary>
        [DataMember(Name = "operation_key", EmitDefaultValue = false)] public string? OperationKey { get; set; }
        /// <summary>
        /// Nested saved status, omitted when null; reading it runs the same required-key checks as
        /// the outer object.
        /// </summary>
        [DataMember(Name = "saved", EmitDefaultValue = false)] public MerchantOpeningSaved? Saved { get; set; }
    }

    /// <summary>
    /// open_status is required, so a saved block without it fails to deserialize.
    /// </summary>
    [DataContract]
    public sealed class MerchantOpeningSaved
    {
        [DataMember(Name = "open_status", IsRequired = true)] public MerchantStatus OpenStatus { get; set; }
    }

    /// <summary>
    /// All three members are required, so a receipt missing any of them is rejected while reading.
    /// </summary>
    [DataContract]
    public sealed class MerchantOpeningReceipt
    {
        [DataMember(Name = "operation_key", IsRequired = true)] public string OperationKey { get; set; }
        [DataMember(Name = "action", IsRequired = true)] public string Action { get; set; }
        [DataMember(Name = "saved", IsRequired = true)] public MerchantOpeningSaved Saved { get; set; }
    }

    /// <summary>
    /// is_open is always sent; operation_key and business_date are dropped when null.
    /// </summary>
    [DataContract]
    public sealed class UpdateMerchantStatusRequest
    {
        [DataMember(Name = "is_open")] public bool IsOpen { get; set; }
        [DataMember(Name = "operation_key", EmitDefaultValue = false)] public string? OperationKey { get; set; }
        [DataMember(Name = "business_date", EmitDefaultValue = false)] public string? BusinessDate { get; set; }
    }

    /// <summary>
    /// Current weekly hours and the auto-open setting; status_sync_pending and message are present
    /// only when true or non-null.
    /// </summary>
    [DataContract]
    public sealed class BusinessHoursResult
    {
        [DataMember(Name = "hours")] public List<BusinessHour> Hours { get; set; }
        [DataMember(Name = "auto_open_by_business_hours")] public bool AutoOpenByBusinessHours { get; set; }
        [DataMember(Name = "status_sync_pending", EmitDefaultValue = false)] public bool StatusSyncPending { get; set; }
        [DataMember(Name = "message", EmitDefaultValue = false)] public string? Message { get; set; }
    }

    /// <summary>
    /// DayOfWeek is a plain int and times are strings, with no range or format checks in this type.
    /// </summary>
    [DataContract]
    public sealed class BusinessHour
    {
        /// <summary>
        /// Dropped when 0, so an hour entry without an id is sent with no id key.
        /// </summary>
        [DataMember(Name = "id", EmitDefaultValue = false)] public long Id { get; set; }
        [DataMember(Name = "day_of_week")] public int DayOfWeek { get; set; }
        [DataMember(Name = "day_name", EmitDefaultValue = false)] public string? DayName { get; set; }
        [DataMember(Name = "open_time")] public string OpenTime { get; set; }
        [DataMember(Name = "close_time")] public string CloseTime { get; set; }
        [DataMember(Name = "is_closed")] public bool IsClosed { get; set; }
        /// <summary>
        /// Omitted when null; set only on entries that carry a specific date.
        /// </summary>
        [DataMember(Name = "special_date", EmitDefaultValue = false)] public string? SpecialDate { get; set; }
    }

    [DataContract]
    public sealed class UpdateBusinessHoursRequest
    {
        /// <summary>
        /// Sends the full hours list together with the auto-open flag; both are always written, the
        /// list as null if unset.
        /// </summary>
        [DataMember(Name = "hours")] public List<BusinessHour> Hours { get; set; }
        [DataMember(Name = "auto_open_by_business_hours")] public bool AutoOpenByBusinessHours { get; set; }
    }

    /// <summary>
    /// Same three members as UpdateOrderAutomationRequest, all always serialized, including a delay
    /// of 0.
    /// </summary>
    [DataContract]
    public sealed class OrderAutomationConfig
    {
        [DataMember(Name = "auto_accept_paid_orders")] public bool AutoAcceptPaidOrders { get; set; }
        [DataMember(Name = "auto_start_preparation_enabled")] public bool AutoStartPreparationEnabled { get; set; }
        [DataMember(Name = "auto_start_preparation_delay_seconds")] public int AutoStartPreparationDelaySeconds { get; set; }
    }

    /// <summary>
    /// Sends all three settings together, so each update carries the complete automation state.
    /// </summary>
    [DataContract]
    public sealed class UpdateOrderAutomationRequest
    {
        [DataMember(Name = "auto_accept_paid_orders")] public bool AutoAcceptPaidOrders { get; set; }
        [DataMember(Name = "auto_start_preparation_enabled")] public bool AutoStartPreparationEnabled { get; set; }
        [DataMember(Name = "auto_start_preparation_delay_seconds")] public int AutoStartPreparationDelaySeconds { get; set; }
    }

    /// <summary>
    /// Protocol mode plus print intents; cutover_at is omitted when null.
    /// </summary>
    [DataContract]
    public sealed class TerminalPrintIntentPage
    {
        [DataMember(Name = "protocol_mode")] public string ProtocolMode { get; set; }
        [DataMember(Name = "cutover_at", EmitDefaultValue = false)] public string? CutoverAt { get; set; }
        [DataMember(Name = "items")] public List<TerminalPrintIntent> Items { get; set; }
    }

    [DataContract]
    public sealed class TerminalPrintIntent
    {
        [DataMember(Name = "id")] public long Id { get; set; }
        [DataMember(Name = "order_id")] public long OrderId { get; set; }
        [DataMember(Name = "intent_key")] public string IntentKey { get; set; }
        /// <summary>
        /// Nullable and omitted when null; a value links this intent to an earlier intent id.
        /// </summary>
        [DataMember(Name = "original_intent_id", EmitDefaultValue = false)] public long? OriginalIntentId { get; set; }
        [DataMember(Name = "purpose")] public string Purpose { get; set; }
        [DataMember(Name = "state")] public string State { get; set; }
        [DataMember(Name = "created_at")] public string CreatedAt { get; set; }
    }

    /// <summary>
    /// All three members are always written, as null where unset.
    /// </summary>
    [DataContract]
    public sealed class ClaimPrintIntentRequest
    {
        [DataMember(Name = "claim_token")] public string ClaimToken { get; set; }
        [DataMember(Name = "executor_kind")] public string ExecutorKind { get; set; }
        [DataMember(Name = "device_id")] public string DeviceId { get; set; }
    }
}
