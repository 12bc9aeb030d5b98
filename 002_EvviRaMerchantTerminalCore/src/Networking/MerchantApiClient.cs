/*
 * Wraps the merchant terminal HTTP API. Public calls check their arguments, send through one of
 * the send helpers, and then check the response before returning it. SendPublicAsync sends without
 * a token. SendAuthorizedAsync and SendRequiredAuthorizedAsync attach the stored bearer token and
 * refresh it once on an authentication failure. SendOpeningAsync also pins the request to the
 * session that started it. Every path ends in SendOnceAsync, which limits the response size and
 * turns HTTP and envelope errors into ApiException values. Token reads and writes go through
 * authGate and authEpoch, refreshes are serialized by refreshLock, and each public operation holds
 * a lease so Dispose can wait for work in flight.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvviRa.MerchantTerminal.Contracts;
using EvviRa.MerchantTerminal.Diagnostics;
using EvviRa.MerchantTerminal.Printing;
using EvviRa.MerchantTerminal.Runtime;
using EvviRa.MerchantTerminal.Serialization;

namespace EvviRa.MerchantTerminal.Networking {
    /// <summary>
    /// One instance is shared by concurrent callers. Token state is guarded by authGate, refreshes
    /// by refreshLock, and the operation count and disposed flag by lifecycleGate.
    /// </summary>
    public sealed class MerchantApiClient : IDisposable {
        /// <summary>
        /// Cap of 4 MiB on a response body. It is checked against Content-Length before reading and
        /// again while streaming in ReadResponseBodyAsync, so a missing or wrong length header
        /// cannot get past it.
        /// </summary>
        private const int MaximumResponseBytes = 4 * 1024 * 1024;
        /// <summary>
        /// Page size requested for order-event pages and terminal active-order pages.
        /// ValidateTerminalActiveOrderPage requires a full page of exactly this size whenever the
        /// server says more pages follow.
        /// </summary>
        private const int TerminalActiveOrderPageLimit = 100;
        /// <summary>
        /// Limit on active orders gathered across all pages. Reaching exactly 1000 while the server
        /// still reports more pages also fails, because the list could not be complete.
        /// </summary>
        private const int TerminalActiveOrderMaximum = 1000;
        /// <summary>
        /// Expected size of the recent-orders list. It is also reused as the upper bound for
        /// business-hours entries, manual print sources and unknown print attempt pages.
        /// </summary>
        private const int TerminalRecentOrderLimit = 50;
        /// <summary>
        /// Response header read by AuthenticationRejection. Its value is used only when the header
        /// appears exactly once.
        /// </summary>
        private const string AuthenticationRejectedHeader = "X-EvviRa-Auth-Rejected";
        /// <summary>
        /// The constructor sets this header as a default carrying only EventErrorsCapability. The
        /// refresh request sets it to the longer RefreshCapability value.
        /// </summary>
        private const string RefreshCapabilityHeader = "X-Client-Capabilities";
        private const string EventErrorsCapability = "merchant-event-errors-v1";
        /// <summary>
        /// Value sent with the session refresh request: the recovery-nonce capability followed by
        /// the event-errors capability, separated by a comma.
        /// </summary>
        private const string RefreshCapability =
            "session-refresh-recovery-nonce-v1, " + EventErrorsCapability;
        /// <summary>
        /// Header set to "1" on the refresh acknowledgement PUT in
        /// AcknowledgeRefreshIfPendingAsync.
        /// </summary>
        private const string RefreshAcknowledgedHeader = "X-EvviRa-Refresh-Acknowledged";
        /// <summary>
        /// Header that carries PrintProtocolVersion on the refresh acknowledgement. The same number
        /// also goes in the body of device login polls.
        /// </summary>
        private const string PrintProtocolVersionHeader =
            "X-EvviRa-Print-Protocol-Version";
        private const int PrintProtocolVersion = 1;
        /// <summary>
        /// Header that carries the caller's UUID v4 key on both manual print intent creation paths.
        /// </summary>
        private const string IdempotencyKeyHeader = "Idempotency-Key";
        /// <summary>
        /// One shared PATCH method object, used by the merchant status and opening command updates.
        /// </summary>
        private static readonly HttpMethod PatchMethod = new HttpMethod("PATCH");

        /// <summary>
        /// Created in the constructor and owns the injected handler, so disposing it also disposes
        /// that handler.
        /// </summary>
        private readonly HttpClient httpClient;
        /// <summary>
        /// Holds only scheme, host and port, with a trailing slash. BuildUri resolves every
        /// endpoint path against it and rejects results outside this origin.
        /// </summary>
        private readonly Uri baseUri;
        private readonly ISessionTokenStore tokenStore;
        private readonly EndpointCatalog endpoints;
        /// <summary>
        /// Counter raised on login, logout and session clear, always under authGate. Snapshots
        /// record it, so work begun under one session fails with login_required if the session
        /// changes before it finishes.
        /// </summary>
        private long authEpoch;
        /// <summary>
        /// Count of leases handed out by EnterOperation and not yet returned. It is changed only
        /// under lifecycleGate and drives operationsIdle.
        /// </summary>
        private int activeOperations;
        private bool disposed;
        /// <summary>
        /// Allows one refresh pass at a time across async callers. A second caller waits, then
        /// reloads the store and usually finds the tokens already replaced.
        /// </summary>
        private readonly SemaphoreSlim refreshLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards every read-modify-write of tokenStore together with authEpoch, so a
        /// compare-then-save cannot interleave with a login or logout.
        /// </summary>
        private readonly object authGate = new object();
        private readonly object lifecycleGate = new object();
        /// <summary>
        /// Cancelled by Dispose and linked into every send, so requests in flight stop when the
        /// client shuts down.
        /// </summary>
        private readonly CancellationTokenSource shutdown = new CancellationTokenSource();
        /// <summary>
        /// Starts set because no operations are running. EnterOperation resets it on the first
        /// lease and ExitOperation sets it when the count returns to zero.
        /// </summary>
        private readonly ManualResetEventSlim operationsIdle =
            new ManualResetEventSlim(true);

        /// <summary>
        /// Rejects a relative or non-HTTPS base URI, keeps only its origin, requires a token store,
        /// and configures one HttpClient with a 45-second timeout and default headers shared by
        /// every request.
        /// </summary>
        public MerchantApiClient(
            Uri baseUri,
            HttpMessageHandler handler,
            ISessionTokenStore tokenStore,
            EndpointCatalog endpoints
        ) {
            // The absolute check comes first because IsAllowedBaseUri reads Scheme, which a
            // relative Uri does not support.
            if (baseUri == null || !baseUri.IsAbsoluteUri) {
                throw new ArgumentException(
                    "An absolute API base URI is required.",
                    "baseUri"
                );
            }
            // IsAllowedBaseUri also accepts plain HTTP to a loopback address or localhost, even
            // though this message mentions only HTTPS.
            if (!IsAllowedBaseUri(baseUri)) {
                throw new ArgumentException(
                    "The API base URI must use HTTPS.",
                    "baseUri"
                );
            }
            // Any path, query or fragment on the given URI is dropped. The trailing slash makes
            // relative endpoint paths in BuildUri resolve from the root.
            this.baseUri = new Uri(
                baseUri.GetLeftPart(UriPartial.Authority).TrimEnd('/') + "/",
                UriKind.Absolute
            );
            this.tokenStore = tokenStore
                ?? throw new ArgumentNullException("tokenStore");
            // A null catalog is replaced by a default EndpointCatalog instead of failing.
            this.endpoints = endpoints ?? new EndpointCatalog();
            // Passing true hands ownership of a supplied handler to the HttpClient.
            httpClient = handler == null ? new HttpClient() : new HttpClient(handler, true);
            // When this timeout expires the send is cancelled. SendOnceAsync rethrows that
            // cancellation unchanged, so callers see an OperationCanceledException, not an
            // ApiException.
            httpClient.Timeout = TimeSpan.FromSeconds(45);
            httpClient.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json")
            );
            Version assemblyVersion = typeof(MerchantApiClient)
                .Assembly
                .GetName()
                .Version;
            // Falls back to a zero version string when the assembly has no version, so the
            // User-Agent is always set.
            string version = assemblyVersion == null
                ? "0.0.0.0"
                : assemblyVersion.ToString();
            // TryAddWithoutValidation skips parsing, so the composed product string is sent as
            // written.
            httpClient.DefaultRequestHeaders.TryAddWithoutValidation(
                "User-Agent",
                "EvviRaMerchantTerminal/" + version + " (Windows)"
            );
            httpClient.DefaultRequestHeaders.TryAddWithoutValidation(
                "X-Client-Channel",
                "merchant_terminal_windows"
            );
            // Default value of the capability header on ordinary requests. The refresh request
            // adds its own RefreshCapability value for this header.
            httpClient.DefaultRequestHeaders.TryAddWithoutValidation(
                RefreshCapabilityHeader,
                EventErrorsCapability
            );
        }

        /// <summary>
        /// Unauthenticated GET that uses the strict envelope mode, so the response must carry code
        /// 0. A missing result or blank Revision is reported as invalid_response.
        /// </summary>
        public async Task<RuntimeDiagnosticCapabilities>
        GetRuntimeDiagnosticCapabilitiesAsync(CancellationToken cancellationToken) {
            // The lease keeps Dispose waiting until this call ends, even though it skips the
            // session helpers.
            using (EnterOperation()) {
                var capabilities = await SendOnceAsync<object, RuntimeDiagnosticCapabilities>(
                    HttpMethod.Get,
                    "/v1/logs/runtime/capabilities",
                    null,
                    null,
                    cancellationToken,
                    null,
                    true
                ).ConfigureAwait(false);
                if (capabilities == null ||
                    String.IsNullOrWhiteSpace(capabilities.Revision)) {
                    throw InvalidResponse();
                }
                return capabilities;
            }
        }

        /// <summary>
        /// Posts a stored diagnostic entry. Owner id zero goes to the anonymous endpoint with no
        /// token. A positive owner goes to the error endpoint and needs the current session to
        /// belong to that same user.
        /// </summary>
        public async Task<RuntimeDiagnosticReceipt>
        SendRuntimeDiagnosticAsync(
            RuntimeDiagnosticEntry entry,
            CancellationToken cancellationToken
        ) {
            // A null entry or an unknown owner is rejected before any lease or network work.
            if (entry == null || entry.SourceUserId == null) {
                throw new ArgumentException("Diagnostic occurrence owner is unknown.");
            }

            using (EnterOperation()) {
                string authorization = null;
                // Only a positive owner needs a session. EnsureSessionAsync may refresh first if a
                // refresh is pending or was interrupted.
                if (entry.SourceUserId.Value > 0) {
                    AuthSnapshot session = await EnsureSessionAsync(
                        false,
                        null,
                        cancellationToken
                    ).ConfigureAwait(false);
                    // If the signed-in user has changed, the call throws a 403 with
                    // diagnostic_owner_changed, so the entry is never sent under another account.
                    if (session.Tokens.UserId != entry.SourceUserId.Value) {
                        throw new ApiException(
                            HttpStatusCode.Forbidden,
                            403811,
                            "diagnostic_owner_changed",
                            "诊断记录等待原账号恢复"
                        );
                    }
                    // Confirms no login, logout or clear happened while the session was being
                    // loaded, before its access token is used.
                    EnsureAuthEpoch(session.Epoch);
                    authorization = session.Tokens.AccessToken;
                }

                // SendOnceAsync is called directly, so a rejected token is not refreshed and
                // retried as SendAuthorizedAsync would do. The call ends with the authentication
                // ApiException.
                return await SendOnceAsync<object, RuntimeDiagnosticReceipt>(
                    HttpMethod.Post,
                    entry.SourceUserId.Value == 0
                        ? "/v1/logs/runtime/anonymous"
                        : "/v1/logs/error",
                    null,
                    authorization,
                    cancellationToken,
                    request => {
                        // The payload is already serialized JSON, so it is sent as raw UTF-8
                        // bytes. Because the body argument is null, SendOnceAsync does not replace
                        // this content.
                        request.Content = new ByteArrayContent(
                            Encoding.UTF8.GetBytes(entry.Payload)
                        );
                        request.Content.Headers.ContentType =
                            new MediaTypeHeaderValue("application/json");
                    },
                    true
                ).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Public call that starts a device login. The response must be pending, with an 8-digit
        /// code, a 64-character hex poll token, a lifetime LoginPollingPolicy accepts, and a QR
        /// image that decodes as PNG.
        /// </summary>
        public async Task<DeviceLoginSession> CreateDeviceLoginAsync(
            String deviceId,
            String deviceName,
            CancellationToken cancellationToken
        ) {
            RequireDeviceId(deviceId);
            var result = await SendPublicAsync<CreateDeviceLoginRequest, DeviceLoginSession>(
                HttpMethod.Post,
                endpoints.CreateDeviceLogin,
                new CreateDeviceLoginRequest {
                    DeviceId = deviceId,
                    DeviceName = Limit(deviceName, 128),
                    DeviceType = "windows",
                    AppChannel = "merchant_terminal_windows"
                },
                cancellationToken
            ).ConfigureAwait(false);
            if (result == null
                || result.Status != "pending"
                || !IsEightDigitCode(result.Code)
                || !IsHexCredential(result.PollToken, 64)
                || !LoginPollingPolicy.IsValidLifetime(result.ExpiresInSeconds)) {
                throw InvalidResponse();
            }
            // The decoded image is discarded. The call only proves the base64 PNG is readable
            // before the session is handed to the caller.
            try {
                LoginQrImage.DecodePng(result.QrCodeBase64);
            } catch (InvalidDataException) {
                throw InvalidResponse();
            }
            return result;
        }

        /// <summary>
        /// Public poll for login status. The token must be exactly 64 characters, but here its
        /// characters are not checked as hex, unlike the create response check.
        /// </summary>
        public async Task<DeviceLoginPollResult> PollDeviceLoginAsync(
            String pollToken,
            String deviceId,
            CancellationToken cancellationToken
        ) {
            RequireDeviceId(deviceId);
            if (String.IsNullOrWhiteSpace(pollToken) || pollToken.Length != 64) {
                throw new ArgumentException("Poll token is invalid.", "pollToken");
            }
            var result = await SendPublicAsync<PollDeviceLoginRequest, DeviceLoginPollResult>(
                HttpMethod.Post,
                endpoints.PollDeviceLogin,
                new PollDeviceLoginRequest {
                    PollToken = pollToken,
                    DeviceId = deviceId,
                    PrintProtocolVersion = PrintProtocolVersion
                },
                cancellationToken
            ).ConfigureAwait(false);
            // Only pending results need a valid remaining lifetime. Other statuses pass through
            // unchecked, and a consumed result is checked later by CreateSessionTokens.
            if (result == null || (result.Status == "pending"
                && !LoginPollingPolicy.IsValidLifetime(result.ExpiresInSeconds))) {
                throw InvalidResponse();
            }
            return result;
        }

        /// <summary>
        /// Fetches one page of order events after the optional cursor, at most 100 per page. A
        /// missing page is an error, but missing Items becomes an empty list so callers can iterate
        /// without null checks.
        /// </summary>
        public async Task<MerchantOrderEventPage> GetOrderEventsAsync(
            Int64? afterId,
            CancellationToken cancellationToken
        ) {
            MerchantOrderEventPage page = await SendAuthorizedAsync<object, MerchantOrderEventPage>(
                HttpMethod.Get,
                endpoints.EventPage(afterId, TerminalActiveOrderPageLimit),
                null,
                cancellationToken
            ).ConfigureAwait(false);
            if (page == null) {
                throw InvalidResponse();
            }
            page.Items = page.Items ?? new List<MerchantOrderEventEnvelope>();
            return page;
        }

        /// <summary>
        /// Reports that an event was received or displayed. The response must echo the event id
        /// exactly and carry a parseable ReceivedAt, plus DisplayedAt whenever it reports
        /// displayed.
        /// </summary>
        public async Task<DeviceDeliveryAckResult> AcknowledgeEventAsync(
            String eventId,
            String deviceId,
            String status,
            CancellationToken cancellationToken
        ) {
            RequireDeviceId(deviceId);
            // Event ids must be non-blank and at most 160 characters.
            if (String.IsNullOrWhiteSpace(eventId) || eventId.Length > 160) {
                throw new ArgumentException("Event identity is invalid.", "eventId");
            }
            if (status != "received" && status != "displayed") {
                throw new ArgumentException("ACK status is invalid.", "status");
            }
            DeviceDeliveryAckResult result =
                await SendAuthorizedAsync<DeviceDeliveryAckRequest, DeviceDeliveryAckResult>(
                    HttpMethod.Post,
                    endpoints.EventAck(eventId),
                    new DeviceDeliveryAckRequest { DeviceId = deviceId, Status = status },
                    cancellationToken
                ).ConfigureAwait(false);
            // A "received" request may come back as "displayed" when the server is already further
            // along, but a "displayed" request must never come back as only "received".
            if (result == null
                || !String.Equals(result.EventId, eventId, StringComparison.Ordinal)
                || (result.Status != "received" && result.Status != "displayed")
                || (status == "displayed" && result.Status != "displayed")
                || !TryParseBoundedInstant(result.ReceivedAt, out _)
                || (result.Status == "displayed"
                    && !TryParseBoundedInstant(result.DisplayedAt, out _))) {
                throw InvalidResponse();
            }
            return result;
        }

        /// <summary>
        /// Acknowledges the attention state of one order. The response must echo the order id and
        /// report at least one acknowledged event, so a zero count counts as a failure.
        /// </summary>
        public async Task<AttentionAckResult> AcknowledgeAttentionAsync(
            Int64 orderId,
            String deviceId,
            CancellationToken cancellationToken
        ) {
            RequireDeviceId(deviceId);
            AttentionAckResult result = await SendAuthorizedAsync<AttentionAckRequest, AttentionAckResult>(
                HttpMethod.Post,
                endpoints.AttentionAck(orderId),
                new AttentionAckRequest { DeviceId = deviceId },
                cancellationToken
            ).ConfigureAwait(false);
            if (result == null
                || result.OrderId != orderId
                || result.AcknowledgedEventCount <= 0) {
                throw InvalidResponse();
            }
            return result;
        }

        /// <summary>
        /// Fetches only the first page of 50 merchant orders, optionally filtered by a trimmed,
        /// URL-escaped status.
        /// </summary>
        public async Task<MerchantOrderList> GetOrdersAsync(
            String status,
            CancellationToken cancellationToken
        ) {
            string path = endpoints.MerchantOrders + "?page_id=1&page_size=50";
            if (!String.IsNullOrWhiteSpace(status)) {
                path += "&status=" + Uri.EscapeDataString(status.Trim());
            }
            var result = await SendAuthorizedAsync<object, MerchantOrderList>(
                HttpMethod.Get,
                path,
                null,
                cancellationToken
            ).ConfigureAwait(false);
            if (result == null) {
                throw InvalidResponse();
            }
            // Unlike the terminal lists, rows that are null or have a non-positive id are dropped
            // silently here instead of failing the whole response.
            result.Orders = (result.Orders ?? new List<MerchantOrder>())
                .Where(item => item != null && item.Id > 0)
                .ToList();
            // Contact fields are cleared from every order, so personal contact data is only
            // obtained through GetOrderContactsAsync.
            foreach (MerchantOrder order in result.Orders) {
                ClearOrderContacts(order);
            }
            return result;
        }

        /// <summary>
        /// Pages through all active orders with a cursor. Each page is checked against the previous
        /// cursor and the running count before its rows are kept. Any bad page throws and the
        /// partial list is discarded, so the caller gets either the full list or an exception.
        /// </summary>
        public async Task<IList<MerchantOrder>> GetTerminalActiveOrdersAsync(
            CancellationToken cancellationToken
        ) {
            var accumulated = new List<MerchantOrder>();
            Int64? afterId = null;
            while (true) {
                MerchantTerminalActiveOrderPage page =
                    await SendAuthorizedAsync<object, MerchantTerminalActiveOrderPage>(
                        HttpMethod.Get,
                        endpoints.TerminalActiveOrderPage(
                            afterId,
                            TerminalActiveOrderPageLimit
                        ),
                        null,
                        cancellationToken
                    ).ConfigureAwait(false);
                // Validation runs before rows are added, so the capacity and cursor rules see the
                // count from earlier pages only.
                ValidateTerminalActiveOrderPage(page, afterId, accumulated.Count);
                foreach (MerchantOrder order in page.Orders) {
                    ClearOrderContacts(order);
                    accumulated.Add(order);
                }
                // The loop ends only here. Since a page with more to come must hold 100 new
                // ascending ids and the total is capped at 1000, there can be at most ten pages.
                if (!page.HasMore) {
                    return accumulated;
                }
                // Validation already made NextAfterId equal the last id on this page, so the next
                // request continues just after it.
                afterId = page.NextAfterId;
            }
        }

        /// <summary>
        /// Fetches the fixed list of recent finished orders. Its Limit must be 50 and it may hold
        /// at most 50 rows. Every row must be completed or cancelled, ids must be unique, and rows
        /// must be newest first.
        /// </summary>
        public async Task<IList<MerchantOrder>> GetTerminalRecentOrdersAsync(
            CancellationToken cancellationToken
        ) {
            MerchantTerminalRecentOrderList result =
                await SendAuthorizedAsync<object, MerchantTerminalRecentOrderList>(
                    HttpMethod.Get,
                    endpoints.TerminalRecentOrders,
                    null,
                    cancellationToken
                ).ConfigureAwait(false);
            // Failures here use a local status-0 ApiException, so callers can tell a recent-list
            // contract problem apart from the active-order list.
            if (result == null || result.Orders == null
                || result.Limit != TerminalRecentOrderLimit
                || result.Orders.Count > TerminalRecentOrderLimit) {
                throw TerminalOrderListFailure(
                    "terminal_recent_order_contract_invalid",
                    "最近订单响应异常，全部进行中订单仍会正常加载"
                );
            }

            var identities = new HashSet<long>();
            DateTimeOffset? previous = null;
            long previousOrderId = 0;
            foreach (MerchantOrder order in result.Orders) {
                DateTimeOffset createdAt;
                // Order check: each row's CreatedAt must be no later than the previous row's, with
                // equal times needing a smaller id. For example (t=10, id=5) then (t=10, id=4)
                // passes, while (t=9) then (t=10) fails.
                if (!ValidTerminalOrderListRow(
                        order,
                        false,
                        out createdAt
                    )
                    || !identities.Add(order.Id)
                    || (previous.HasValue
                        && (createdAt > previous.Value
                            || (createdAt == previous.Value
                                && order.Id >= previousOrderId)))) {
                    throw TerminalOrderListFailure(
                        "terminal_recent_order_contract_invalid",
                        "最近订单响应异常，全部进行中订单仍会正常加载"
                    );
                }
                // The previous values are updated only after a row passes, so each comparison is
                // with the row just before it.
                previous = createdAt;
                previousOrderId = order.Id;
                ClearOrderContacts(order);
            }
            return result.Orders;
        }

        /// <summary>
        /// Fetches one order. The send helper rejects a missing body, and contact fields are
        /// stripped before the order is returned.
        /// </summary>
        public async Task<MerchantOrder> GetOrderAsync(
            Int64 orderId,
            CancellationToken cancellationToken
        ) {
            MerchantOrder result = await SendRequiredAuthorizedAsync<object, MerchantOrder>(
                HttpMethod.Get,
                endpoints.OrderDetail(orderId),
                null,
                cancellationToken
            ).ConfigureAwait(false);
            ClearOrderContacts(result);
            return result;
        }

        /// <summary>
        /// Fetches contact details separately from the order. The response must echo the requested
        /// order id and carry a customer with bounded name and phone.
        /// </summary>
        public async Task<MerchantOrderContactsResult> GetOrderContactsAsync(
            Int64 orderId,
            CancellationToken cancellationToken
        ) {
            MerchantOrderContactsResult result = await SendRequiredAuthorizedAsync<object, MerchantOrderContactsResult>(
                HttpMethod.Get,
                endpoints.OrderContacts(orderId),
                null,
                cancellationToken
            ).ConfigureAwait(false);
            ValidateContacts(result, orderId);
            return result;
        }

        /// <summary>
        /// Moves an order to accepted. The empty JSON body object is serialized, because
        /// SendOnceAsync only attaches content for a non-null body.
        /// </summary>
        public async Task<MerchantOrder> AcceptOrderAsync(
            Int64 orderId,
            CancellationToken cancellationToken
        ) {
            // This is a POST, so if the token is rejected the session is refreshed and the call
            // fails with auth_refreshed_retry_required instead of resending the write.
            MerchantOrder result = await SendRequiredAuthorizedAsync<EmptyResult, MerchantOrder>(
                HttpMethod.Post,
                endpoints.AcceptOrder(orderId),
                new EmptyResult(),
                cancellationToken
            ).ConfigureAwait(false);
            ClearOrderContacts(result);
            return result;
        }

        /// <summary>
        /// Same request pattern as AcceptOrderAsync, for the ready transition.
        /// </summary>
        public async Task<MerchantOrder> MarkOrderReadyAsync(
            Int64 orderId,
            CancellationToken cancellationToken
        ) {
            MerchantOrder result = await SendRequiredAuthorizedAsync<EmptyResult, MerchantOrder>(
                HttpMethod.Post,
                endpoints.MarkOrderReady(orderId),
                new EmptyResult(),
                cancellationToken
            ).ConfigureAwait(false);
            ClearOrderContacts(result);
            return result;
        }

        /// <summary>
        /// Same request pattern as AcceptOrderAsync, for starting preparation.
        /// </summary>
        public async Task<MerchantOrder> StartOrderPreparationAsync(
            Int64 orderId,
            CancellationToken cancellationToken
        ) {
            MerchantOrder result = await SendRequiredAuthorizedAsync<EmptyResult, MerchantOrder>(
                HttpMethod.Post,
                endpoints.StartOrderPreparation(orderId),
                new EmptyResult(),
                cancellationToken
            ).ConfigureAwait(false);
            ClearOrderContacts(result);
            return result;
        }

        /// <summary>
        /// Same request pattern as AcceptOrderAsync, for completing the order.
        /// </summary>
        public async Task<MerchantOrder> CompleteOrderAsync(
            Int64 orderId,
            CancellationToken cancellationToken
        ) {
            MerchantOrder result = await SendRequiredAuthorizedAsync<EmptyResult, MerchantOrder>(
                HttpMethod.Post,
                endpoints.CompleteOrder(orderId),
                new EmptyResult(),
                cancellationToken
            ).ConfigureAwait(false);
            ClearOrderContacts(result);
            return result;
        }

        /// <summary>
        /// Reads merchant status as the given session. SendOpeningAsync refuses to dispatch if the
        /// stored session no longer matches it.
        /// </summary>
        public Task<MerchantStatus> GetMerchantStatusAsync(
            SessionTokens origin,
            CancellationToken cancellationToken
        ) {
            return SendOpeningAsync<object, MerchantStatus>(
                HttpMethod.Get,
                endpoints.MerchantStatus,
                null,
                origin,
                cancellationToken
            );
        }

        /// <summary>
        /// Sends an opening command by PATCH. It is dispatched only while the stored session still
        /// matches the origin identity.
        /// </summary>
        public Task<MerchantStatus> SetMerchantOpeningCommandAsync(
            UpdateMerchantStatusRequest command,
            SessionTokens origin,
            CancellationToken cancellationToken
        ) {
            return SendOpeningAsync<UpdateMerchantStatusRequest, MerchantStatus>(
                PatchMethod,
                endpoints.MerchantStatus,
                command,
                origin,
                cancellationToken
            );
        }

        /// <summary>
        /// Looks up the receipt of an earlier opening operation by its key, bound to the origin
        /// session like the other opening calls.
        /// </summary>
        public Task<MerchantOpeningReceipt> GetMerchantOpeningReceiptAsync(
            String operationKey,
            SessionTokens origin,
            CancellationToken cancellationToken
        ) {
            // Only a canonical lowercase UUID v4 passes, so the key can be appended to the path
            // without escaping.
            if (!IsCanonicalUuidV4(operationKey)) {
                throw new ArgumentException(
                    "Invalid original opening key.",
                    "operationKey"
                );
            }
            return SendOpeningAsync<object, MerchantOpeningReceipt>(
                HttpMethod.Get,
                "/v1/merchants/me/content-operations/" + operationKey,
                null,
                origin,
                cancellationToken
            );
        }

        /// <summary>
        /// Authorized send bound to an origin session. The identity check runs in the request
        /// callback, just before the request is sent and again on a GET retry, so a session switch
        /// during a refresh or await stops the request from going out.
        /// </summary>
        private async Task<TResponse> SendOpeningAsync<TRequest, TResponse>(
            HttpMethod method,
            string path,
            TRequest body,
            SessionTokens origin,
            CancellationToken cancellationToken
        ) where TResponse : class {
            // The origin needs positive user and merchant ids. The session id may be zero, and
            // then the token pair must match instead.
            if (origin == null || origin.UserId <= 0 || origin.MerchantId <= 0) {
                throw new ArgumentException(
                    "Original opening identity is unavailable.",
                    "origin"
                );
            }
            TResponse response = await SendAuthorizedAsync<TRequest, TResponse>(
                method,
                path,
                body,
                cancellationToken,
                request => {
                    // The check runs under authGate, so no login, logout or refresh save can
                    // change the store between this comparison and the header being added.
                    lock (authGate) {
                        SessionTokens current = tokenStore.Load();
                        // Besides matching ids, the Authorization header on this request must
                        // carry the stored access token, which proves the request was built from
                        // the current tokens.
                        if (current == null
                            || current.UserId != origin.UserId
                            || current.MerchantId != origin.MerchantId
                            || current.SessionId != origin.SessionId
                            || (origin.SessionId == 0
                                && !SameTokenPair(origin, current))
                            || request.Headers.Authorization == null
                            || request.Headers.Authorization.Parameter
                                != current.AccessToken) {
                            // OperationCanceledException is thrown from the callback, before the
                            // send's try block. It is not an ApiException, so SendAuthorizedAsync
                            // does not treat it as an authentication failure and does not refresh
                            // or retry.
                            throw new OperationCanceledException(
                                "Original merchant opening session changed before dispatch."
                            );
                        }
                        // The merchant header is added only after the identity check passes, and
                        // it uses the origin's merchant id.
                        request.Headers.TryAddWithoutValidation(
                            "X-Merchant-ID",
                            origin.MerchantId.ToString(CultureInfo.InvariantCulture)
                        );
                    }
                }
            ).ConfigureAwait(false);
            if (response == null) {
                throw InvalidResponse();
            }
            return response;
        }

        /// <summary>
        /// Plain open or close toggle. Unlike the opening calls it is not bound to an origin
        /// session.
        /// </summary>
        public Task<MerchantStatus> SetMerchantStatusAsync(
            Boolean isOpen,
            CancellationToken cancellationToken
        ) {
            return SendRequiredAuthorizedAsync<UpdateMerchantStatusRequest, MerchantStatus>(
                PatchMethod,
                endpoints.MerchantStatus,
                new UpdateMerchantStatusRequest { IsOpen = isOpen },
                cancellationToken
            );
        }

        public Task<BusinessHoursResult> GetBusinessHoursAsync(
            CancellationToken cancellationToken
        ) {
            return SendRequiredAuthorizedAsync<object, BusinessHoursResult>(
                HttpMethod.Get,
                endpoints.BusinessHours,
                null,
                cancellationToken
            );
        }

        /// <summary>
        /// Replaces the business hours with PUT. Null requests, null hour lists, or more than 50
        /// entries are rejected locally.
        /// </summary>
        public Task<BusinessHoursResult> SetBusinessHoursAsync(
            UpdateBusinessHoursRequest request,
            CancellationToken cancellationToken
        ) {
            if (request == null || request.Hours == null
                || request.Hours.Count > TerminalRecentOrderLimit) {
                throw new ArgumentException("Business hours are invalid.", "request");
            }
            return SendRequiredAuthorizedAsync<UpdateBusinessHoursRequest, BusinessHoursResult>(
                HttpMethod.Put,
                endpoints.BusinessHours,
                request,
                cancellationToken
            );
        }

        public Task<OrderAutomationConfig> GetOrderAutomationAsync(
            CancellationToken cancellationToken
        ) {
            return SendRequiredAuthorizedAsync<object, OrderAutomationConfig>(
                HttpMethod.Get,
                endpoints.DisplayConfig,
                null,
                cancellationToken
            );
        }

        /// <summary>
        /// Saves the automation settings. The auto-start delay must be between 0 and 3600 seconds,
        /// both ends included.
        /// </summary>
        public Task<OrderAutomationConfig> SetOrderAutomationAsync(
            UpdateOrderAutomationRequest request,
            CancellationToken cancellationToken
        ) {
            if (request == null
                || request.AutoStartPreparationDelaySeconds < 0
                || request.AutoStartPreparationDelaySeconds > 3600) {
                throw new ArgumentException(
                    "Order automation configuration is invalid.",
                    "request"
                );
            }
            return SendRequiredAuthorizedAsync<UpdateOrderAutomationRequest, OrderAutomationConfig>(
                HttpMethod.Put,
                endpoints.DisplayConfig,
                request,
                cancellationToken
            );
        }

        /// <summary>
        /// Lists up to 20 print intents for this device. ValidatePrintIntentPage checks the
        /// protocol mode, each item, and that ids and intent keys are unique.
        /// </summary>
        public async Task<TerminalPrintIntentPage> GetPrintIntentsAsync(
            String deviceId,
            CancellationToken cancellationToken
        ) {
            RequireDeviceId(deviceId);
            TerminalPrintIntentPage result = await SendAuthorizedAsync<object, TerminalPrintIntentPage>(
                HttpMethod.Get,
                endpoints.PrintIntentPage(deviceId, 20),
                null,
                cancellationToken
            ).ConfigureAwait(false);
            ValidatePrintIntentPage(result);
            return result;
        }

        /// <summary>
        /// Claims a print intent. The response must be in the claimed state with a positive attempt
        /// id and claim epoch and a parseable lease expiry.
        /// </summary>
        public async Task<ClaimPrintIntentResult> ClaimPrintIntentAsync(
            Int64 intentId,
            ClaimPrintIntentRequest request,
            CancellationToken cancellationToken
        ) {
            ValidateClaimRequest(request);
            ClaimPrintIntentResult result = await SendRequiredAuthorizedAsync<ClaimPrintIntentRequest, ClaimPrintIntentResult>(
                HttpMethod.Post,
                endpoints.PrintIntentClaim(intentId),
                request,
                cancellationToken
            ).ConfigureAwait(false);
            if (result.AttemptId <= 0
                || result.ClaimEpoch <= 0
                || result.State != "claimed"
                || !TryParseBoundedInstant(result.LeaseExpiresAt, out _)) {
                throw InvalidResponse();
            }
            return result;
        }

        /// <summary>
        /// Marks output as started on a claimed attempt. The response must echo the attempt and
        /// claim epoch, and its receipt must pass its own checks and match the returned document
        /// hash.
        /// </summary>
        public async Task<StartPrintAttemptResult> StartPrintAttemptAsync(
            Int64 intentId,
            Int64 attemptId,
            StartPrintAttemptRequest request,
            CancellationToken cancellationToken
        ) {
            // A null request yields a null token, which fails the UUID check, so request is known
            // to be non-null after this line.
            ValidateAdvanceRequest(
                request == null ? null : request.ClaimToken,
                request == null ? 0L : request.ClaimEpoch
            );

            StartPrintAttemptResult result = await SendRequiredAuthorizedAsync<StartPrintAttemptRequest, StartPrintAttemptResult>(
                HttpMethod.Post,
                endpoints.PrintAttemptOutputStarted(intentId, attemptId),
                request,
                cancellationToken
            ).ConfigureAwait(false);
            if (result.AttemptId != attemptId
                || result.ClaimEpoch != request.ClaimEpoch
                || result.State != "output_started"
                || !ReceiptDocumentHash.IsValid(result.DocumentHash)
                || result.Receipt == null) {
                throw InvalidResponse();
            }
            try {
                result.Receipt.Validate();
                // This InvalidResponse is an ApiException, not an InvalidReceiptException, so it
                // passes through the catch below unchanged.
                if (!ReceiptDocumentHash.Matches(result.Receipt, result.DocumentHash)) {
                    throw InvalidResponse();
                }
            } catch (InvalidReceiptException) {
                throw InvalidResponse();
            }
            return result;
        }

        /// <summary>
        /// Reports the outcome of an attempt. The state in the response must equal the requested
        /// result exactly.
        /// </summary>
        public async Task<ReportPrintAttemptResult> ReportPrintAttemptAsync(
            Int64 intentId,
            Int64 attemptId,
            ReportPrintAttemptRequest request,
            CancellationToken cancellationToken
        ) {
            ValidateAdvanceRequest(
                request == null ? null : request.ClaimToken,
                request == null ? 0L : request.ClaimEpoch
            );
            // request cannot be null here because ValidateAdvanceRequest has already thrown for a
            // null request.
            if (!ValidPrintResult(request.Result)
                || (request.ErrorCode != null
                    && (String.IsNullOrWhiteSpace(request.ErrorCode)
                        || request.ErrorCode.Length > 64))) {
                throw new ArgumentException("Print result is invalid.", "request");
            }
            ReportPrintAttemptResult result = await SendRequiredAuthorizedAsync<ReportPrintAttemptRequest, ReportPrintAttemptResult>(
                HttpMethod.Post,
                endpoints.PrintAttemptResult(intentId, attemptId),
                request,
                cancellationToken
            ).ConfigureAwait(false);
            if (result.AttemptId != attemptId || result.State != request.Result) {
                throw InvalidResponse();
            }
            return result;
        }

        /// <summary>
        /// Resolves an attempt this device owns whose output is uncertain. Whether the response is
        /// authoritative for the chosen resolution is decided by PrintStateMachine.
        /// </summary>
        public async Task<ResolvePrintAttemptResult> ResolvePrintAttemptAsync(
            Int64 intentId,
            Int64 attemptId,
            ResolvePrintAttemptRequest request,
            CancellationToken cancellationToken
        ) {
            if (request == null
                || !ValidPrintResolution(request.Resolution)
                || request.ExecutorKind != "windows_spooler") {
                throw new ArgumentException("Print resolution is invalid.", "request");
            }
            RequireDeviceId(request.DeviceId);
            ResolvePrintAttemptResult result = await SendRequiredAuthorizedAsync<ResolvePrintAttemptRequest, ResolvePrintAttemptResult>(
                HttpMethod.Post,
                endpoints.PrintAttemptResolution(intentId, attemptId),
                request,
                cancellationToken
            ).ConfigureAwait(false);
            // Besides the state-machine check, the response must echo both the intent id and the
            // attempt id.
            if (result.IntentId != intentId
                || result.AttemptId != attemptId
                || !PrintStateMachine.IsAuthoritativeLocalUnknownResolutionResult(
                       result,
                       request.Resolution
                   )) {
                throw InvalidResponse();
            }
            return result;
        }

        /// <summary>
        /// Lists unknown print attempts for the merchant. The page may not exceed the requested
        /// limit or 50 items, whichever is smaller.
        /// </summary>
        public async Task<MerchantUnknownPrintAttemptPage> GetMerchantUnknownPrintAttemptsAsync(
            int limit,
            CancellationToken cancellationToken
        ) {
            MerchantUnknownPrintAttemptPage result =
                await SendAuthorizedAsync<object, MerchantUnknownPrintAttemptPage>(
                    HttpMethod.Get,
                    endpoints.MerchantUnknownPrintAttemptPage(limit),
                    null,
                    cancellationToken
                ).ConfigureAwait(false);
            ValidateMerchantUnknownPrintAttemptPage(result, limit);
            return result;
        }

        /// <summary>
        /// Merchant-side resolution of an unknown attempt. Unlike ResolvePrintAttemptAsync,
        /// closed_target_unavailable is accepted as an outcome.
        /// </summary>
        public async Task<ResolvePrintAttemptResult>
        ResolveMerchantUnknownPrintAttemptAsync(
            Int64 attemptId,
            String resolution,
            CancellationToken cancellationToken
        ) {
            if (attemptId <= 0) {
                throw new ArgumentOutOfRangeException(nameof(attemptId));
            }
            if (!ValidPrintResolution(resolution)) {
                throw new ArgumentException(
                    "Print resolution is invalid.",
                    nameof(resolution)
                );
            }
            ResolvePrintAttemptResult result =
                await SendRequiredAuthorizedAsync<ResolveMerchantUnknownPrintAttemptRequest,
                    ResolvePrintAttemptResult>(
                    HttpMethod.Post,
                    endpoints.MerchantUnknownPrintAttemptResolution(attemptId),
                    new ResolveMerchantUnknownPrintAttemptRequest {
                        Resolution = resolution
                    },
                    cancellationToken
                ).ConfigureAwait(false);
            // A resolution different from the one requested is accepted only when the server marks
            // the result as an idempotent replay.
            if (result.AttemptId != attemptId
                || result.IntentId <= 0
                || !ValidResolutionResult(result, true)
                || (result.Resolution != resolution && !result.IdempotentReplay)) {
                throw InvalidResponse();
            }
            return result;
        }

        /// <summary>
        /// Lists up to 20 attempts this device can recover. Attempt ids and intent ids must each be
        /// unique, and each item's timestamps must fit its state.
        /// </summary>
        public async Task<RecoverablePrintAttemptPage> GetRecoverablePrintAttemptsAsync(
            String deviceId,
            CancellationToken cancellationToken
        ) {
            RequireDeviceId(deviceId);
            RecoverablePrintAttemptPage result =
                await SendAuthorizedAsync<object, RecoverablePrintAttemptPage>(
                    HttpMethod.Get,
                    endpoints.PrintAttemptRecoveryPage(deviceId, 20),
                    null,
                    cancellationToken
                ).ConfigureAwait(false);
            if (result == null || result.Items == null || result.Items.Count > 20) {
                throw InvalidResponse();
            }
            var attemptIds = new HashSet<Int64>();
            var intentIds = new HashSet<Int64>();
            foreach (RecoverablePrintAttempt item in result.Items) {
                DateTimeOffset leaseExpiresAt;
                DateTimeOffset outputStartedAt;
                // Claimed items must have no OutputStartedAt. Output_started and unknown items
                // must have one, and it may not be later than the lease expiry.
                if (item == null || item.IntentId <= 0 || item.AttemptId <= 0
                    || item.OrderId <= 0 || item.ClaimEpoch <= 0
                    || !ValidPrintPurpose(item.Purpose)
                    || (item.State != "claimed" && item.State != "output_started"
                        && item.State != "unknown")
                    || !attemptIds.Add(item.AttemptId) || !intentIds.Add(item.IntentId)
                    || !StrictUtcTimestamp.TryParse(
                           item.LeaseExpiresAt,
                           out leaseExpiresAt
                       )
                    || (item.State == "claimed" && item.OutputStartedAt != null)
                    || (item.State != "claimed" && (item.OutputStartedAt == null
                        || !StrictUtcTimestamp.TryParse(
                               item.OutputStartedAt,
                               out outputStartedAt
                           )
                        || outputStartedAt > leaseExpiresAt))) {
                    throw InvalidResponse();
                }
            }
            return result;
        }

        /// <summary>
        /// Reads the state of one attempt for this device. ValidatePrintAttemptStatus cross-checks
        /// states, timestamps and any resolution.
        /// </summary>
        public async Task<PrintAttemptStatus> GetPrintAttemptStatusAsync(
            Int64 attemptId,
            String deviceId,
            CancellationToken cancellationToken
        ) {
            RequireDeviceId(deviceId);
            PrintAttemptStatus result = await SendAuthorizedAsync<object, PrintAttemptStatus>(
                HttpMethod.Get,
                endpoints.PrintAttemptStatus(attemptId, deviceId),
                null,
                cancellationToken
            ).ConfigureAwait(false);
            ValidatePrintAttemptStatus(result, attemptId);
            return result;
        }

        /// <summary>
        /// Asks the server to recover an attempt. The response is accepted in two shapes: expired
        /// with a reset intent state and a lease time, or unknown on both the attempt and the
        /// intent with no lease.
        /// </summary>
        public async Task<RecoverPrintAttemptResult> RecoverPrintAttemptAsync(
            Int64 attemptId,
            String deviceId,
            CancellationToken cancellationToken
        ) {
            RequireDeviceId(deviceId);
            RecoverPrintAttemptResult result = await SendRequiredAuthorizedAsync<RecoverPrintAttemptRequest, RecoverPrintAttemptResult>(
                HttpMethod.Post,
                endpoints.PrintAttemptRecovery(attemptId),
                new RecoverPrintAttemptRequest {
                    ExecutorKind = "windows_spooler",
                    DeviceId = deviceId
                },
                cancellationToken
            ).ConfigureAwait(false);
            DateTimeOffset leaseExpiresAt;
            // Shape one: an expired attempt whose intent is pending, failed_preflight or
            // cancelled, with a lease expiry that parses.
            bool expirationValid = result.State == "expired"
                && (result.IntentState == "pending"
                    || result.IntentState == "failed_preflight"
                    || result.IntentState == "cancelled")
                && StrictUtcTimestamp.TryParse(
                    result.LeaseExpiresAt,
                    out leaseExpiresAt
                );
            // Shape two: the attempt and the intent are both unknown and no lease expiry is given.
            bool unknownTerminalValid = result.State == "unknown"
                && result.IntentState == "unknown"
                && result.LeaseExpiresAt == null;
            if (result.AttemptId != attemptId || result.IntentId <= 0
                || (!expirationValid && !unknownTerminalValid)) {
                throw InvalidResponse();
            }
            return result;
        }

        /// <summary>
        /// Lists the print sources an order can be reprinted from. The query string tells the
        /// server which source format the terminal understands.
        /// </summary>
        public async Task<ManualPrintSourcePage> GetManualPrintSourcesAsync(
            Int64 orderId,
            CancellationToken cancellationToken
        ) {
            if (orderId <= 0) {
                throw new ArgumentOutOfRangeException("orderId");
            }
            ManualPrintSourcePage result =
                await SendAuthorizedAsync<object, ManualPrintSourcePage>(
                    HttpMethod.Get,
                    endpoints.ManualPrintIntent(orderId)
                        + "?source_capability=ended-print-attempt-source-v3",
                    null,
                    cancellationToken
                ).ConfigureAwait(false);
            ValidateManualPrintSources(result);
            return result;
        }

        /// <summary>
        /// Creates a manual reprint from one earlier source. The route of the source picks the
        /// cloud or local endpoint. Both send the same idempotency key, so repeating the call with
        /// the same key targets the same request.
        /// </summary>
        public async Task<CreateManualPrintIntentResult> CreateManualPrintIntentAsync(
            Int64 orderId,
            ManualPrintSource source,
            String deviceId,
            String idempotencyKey,
            CancellationToken cancellationToken
        ) {
            if (orderId <= 0) {
                throw new ArgumentOutOfRangeException("orderId");
            }
            // A malformed caller-supplied source is reported as invalid_response, not as an
            // argument error.
            ValidateManualPrintSourceIdentity(source);
            RequireDeviceId(deviceId);
            if (!IsCanonicalUuidV4(idempotencyKey)) {
                throw new ArgumentException(
                    "Manual print idempotency key is invalid.",
                    "idempotencyKey"
                );
            }
            CreateManualPrintIntentResult result;
            // The cloud body carries no device or executor fields. The local body names the
            // Windows spooler and this device.
            if (source.TargetRoute == "cloud") {
                result = await SendAuthorizedAsync<CreateManualCloudPrintIntentRequest,
                    CreateManualPrintIntentResult>(
                    HttpMethod.Post,
                    endpoints.ManualCloudPrintIntent(orderId),
                    new CreateManualCloudPrintIntentRequest {
                        OriginalIntentId = source.OriginalIntentId,
                        ReasonCode = "operator_requested_copy"
                    },
                    cancellationToken,
                    request => request.Headers.TryAddWithoutValidation(
                        IdempotencyKeyHeader,
                        idempotencyKey
                    )
                ).ConfigureAwait(false);
            } else {
                result = await SendAuthorizedAsync<CreateManualPrintIntentRequest,
                    CreateManualPrintIntentResult>(
                    HttpMethod.Post,
                    endpoints.ManualPrintIntent(orderId),
                    new CreateManualPrintIntentRequest {
                        ExecutorKind = "windows_spooler",
                        DeviceId = deviceId,
                        OriginalIntentId = source.OriginalIntentId,
                        ReasonCode = "operator_requested_copy"
                    },
                    cancellationToken,
                    request => request.Headers.TryAddWithoutValidation(
                        IdempotencyKeyHeader,
                        idempotencyKey
                    )
                ).ConfigureAwait(false);
            }
            // Expected id 0 accepts any positive request id. The single returned intent must match
            // the source's original intent, purpose and route.
            ValidateManualPrintRequest(result, 0, source);
            return result;
        }

        /// <summary>
        /// Re-reads an existing manual print request and checks it against the same source. Here
        /// the request id must equal the one asked for.
        /// </summary>
        public async Task<CreateManualPrintIntentResult> GetManualPrintRequestAsync(
            Int64 requestId,
            ManualPrintSource source,
            String deviceId,
            CancellationToken cancellationToken
        ) {
            ValidateManualPrintSourceIdentity(source);
            RequireDeviceId(deviceId);
            if (requestId <= 0) {
                throw new ArgumentOutOfRangeException("requestId");
            }
            CreateManualPrintIntentResult result =
                await SendAuthorizedAsync<object, CreateManualPrintIntentResult>(
                    HttpMethod.Get,
                    endpoints.ManualPrintRequest(requestId, deviceId),
                    null,
                    cancellationToken
                ).ConfigureAwait(false);
            ValidateManualPrintRequest(result, requestId, source);
            return result;
        }

        /// <summary>
        /// Tokens are built first, so an incomplete result throws before any state changes. The
        /// epoch bump then makes operations holding older snapshots fail when they check it.
        /// </summary>
        public void SaveLoginResult(DeviceLoginPollResult result) {
            SessionTokens tokens = CreateSessionTokens(result);
            lock (authGate) {
                authEpoch++;
                tokenStore.Save(tokens);
            }
        }

        /// <summary>
        /// Turns a consumed login into stored tokens. The first workbench with a positive merchant
        /// id and a role allowed to use the order terminal wins, so list order decides when several
        /// qualify.
        /// </summary>
        public static SessionTokens CreateSessionTokens(DeviceLoginPollResult result) {
            if (result == null || result.Status != "consumed" || result.SessionId <= 0
                || result.User == null || result.User.Id <= 0
                || String.IsNullOrWhiteSpace(result.AccessToken)
                || String.IsNullOrWhiteSpace(result.RefreshToken)) {
                throw new ArgumentException(
                    "Login result is incomplete.",
                    "result"
                );
            }
            UserWorkbench workbench = result.User == null || result.User.Workbenches == null
                ? null
                : result.User.Workbenches.FirstOrDefault(
                    item => item != null && item.MerchantId > 0
                        && MerchantTerminalCapabilities.CanUseOrderTerminal(
                            item.StaffRole
                        )
                );
            if (workbench == null) {
                throw new ArgumentException(
                    "Merchant workbench is missing.",
                    "result"
                );
            }
            // The refresh nonce and the pending-acknowledgement flag are left at their defaults,
            // so a fresh login starts with no refresh work outstanding.
            return new SessionTokens {
                UserId = result.User.Id,
                SessionId = result.SessionId,
                AccessToken = result.AccessToken,
                AccessTokenExpiresAt = result.AccessTokenExpiresAt,
                RefreshToken = result.RefreshToken,
                RefreshTokenExpiresAt = result.RefreshTokenExpiresAt,
                MerchantId = workbench.MerchantId,
                MerchantName = workbench.MerchantName,
                StaffRole = workbench.StaffRole
            };
        }

        /// <summary>
        /// Clears the store and bumps the epoch under one lock. Calls in flight then fail with
        /// login_required at their next epoch or token-pair check.
        /// </summary>
        public void Logout() {
            lock (authGate) {
                authEpoch++;
                tokenStore.Clear();
            }
        }

        /// <summary>
        /// The first call marks the client disposed and cancels shutdown, so new leases and sends
        /// throw. It waits up to 30 seconds for leases to return and then disposes the HttpClient
        /// either way.
        /// </summary>
        public void Dispose() {
            lock (lifecycleGate) {
                if (disposed) {
                    return;
                }
                disposed = true;
                shutdown.Cancel();
            }
            operationsIdle.Wait(TimeSpan.FromSeconds(30));
            httpClient.Dispose();
            // The semaphore, shutdown source and idle event are disposed only if every operation
            // finished. A straggler past the timeout may still release or observe them.
            if (operationsIdle.IsSet) {
                refreshLock.Dispose();
                shutdown.Dispose();
                operationsIdle.Dispose();
            }
        }

        /// <summary>
        /// Sends without a token under an operation lease. There is no refresh or retry.
        /// </summary>
        private async Task<TResponse> SendPublicAsync<TRequest, TResponse>(
            HttpMethod method,
            String path,
            TRequest body,
            CancellationToken cancellationToken
        ) {
            using (EnterOperation()) {
                return await SendOnceAsync<TRequest, TResponse>(
                    method,
                    path,
                    body,
                    null,
                    cancellationToken
                ).ConfigureAwait(false);
            }
        }

        private async Task<TResponse> SendAuthorizedAsync<TRequest, TResponse>(
            HttpMethod method,
            String path,
            TRequest body,
            CancellationToken cancellationToken
        ) {
            return await SendAuthorizedAsync<TRequest, TResponse>(
                method,
                path,
                body,
                cancellationToken,
                null
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Loads a session, sends once, and checks the epoch did not change during the send. On an
        /// authentication failure it forces a refresh. Only GET requests are then resent, and other
        /// methods throw 409 auth_refreshed_retry_required so a write is never sent twice
        /// automatically.
        /// </summary>
        private async Task<TResponse> SendAuthorizedAsync<TRequest, TResponse>(
            HttpMethod method,
            String path,
            TRequest body,
            CancellationToken cancellationToken,
            Action<HttpRequestMessage> configureRequest
        ) {
            using (EnterOperation()) {
                AuthSnapshot session = await EnsureSessionAsync(
                    false,
                    null,
                    cancellationToken
                ).ConfigureAwait(false);
                try {
                    TResponse result = await SendOnceAsync<TRequest, TResponse>(
                        method,
                        path,
                        body,
                        session.Tokens.AccessToken,
                        cancellationToken,
                        configureRequest,
                        false
                    ).ConfigureAwait(false);
                    // A result that arrives after a login, logout or clear is discarded as
                    // login_required, even though the request itself succeeded.
                    EnsureAuthEpoch(session.Epoch);
                    return result;
                } catch (ApiException ex) when (ex.IsAuthenticationFailure) {
                    // The rejected snapshot is passed on, so if another caller has already
                    // replaced the tokens no second refresh is sent.
                    session = await EnsureSessionAsync(
                        true,
                        session,
                        cancellationToken
                    ).ConfigureAwait(false);
                    if (!String.Equals(
                            method.Method,
                            HttpMethod.Get.Method,
                            StringComparison.OrdinalIgnoreCase
                        )) {
                        throw new ApiException(
                            HttpStatusCode.Conflict,
                            40901,
                            "auth_refreshed_retry_required",
                            "登录状态已更新，请重试刚才的操作"
                        );
                    }
                    // The retry uses the refreshed token and runs the same configureRequest
                    // callback again. A second authentication failure propagates without another
                    // refresh.
                    TResponse retryResult = await SendOnceAsync<TRequest, TResponse>(
                        method,
                        path,
                        body,
                        session.Tokens.AccessToken,
                        cancellationToken,
                        configureRequest,
                        false
                    ).ConfigureAwait(false);
                    EnsureAuthEpoch(session.Epoch);
                    return retryResult;
                }
            }
        }

        /// <summary>
        /// Same as SendAuthorizedAsync but treats a null deserialized response as invalid_response.
        /// </summary>
        private async Task<TResponse> SendRequiredAuthorizedAsync<TRequest, TResponse>(
            HttpMethod method,
            String path,
            TRequest body,
            CancellationToken cancellationToken
        ) where TResponse : class {
            TResponse result = await SendAuthorizedAsync<TRequest, TResponse>(
                method,
                path,
                body,
                cancellationToken
            ).ConfigureAwait(false);
            if (result == null) {
                throw InvalidResponse();
            }
            return result;
        }

        /// <summary>
        /// Returns a usable session snapshot, refreshing when forced, when a stored recovery nonce
        /// shows an earlier refresh did not finish, or when an acknowledgement is pending. Each
        /// store update checks that epoch and token pair are still those this refresh began with,
        /// otherwise it gives up with login_required.
        /// </summary>
        private async Task<AuthSnapshot> EnsureSessionAsync(
            bool forceRefresh,
            AuthSnapshot rejectedSession,
            CancellationToken cancellationToken
        ) {
            AuthSnapshot snapshot = LoadAuthSnapshot();
            SessionTokens tokens = snapshot.Tokens;
            // No stored tokens, tokens missing user or merchant ids (LoadAuthSnapshot drops
            // those), or a blank refresh token all mean a new login is needed.
            if (tokens == null || String.IsNullOrWhiteSpace(tokens.RefreshToken)) {
                throw new ApiException(
                    HttpStatusCode.Unauthorized,
                    40100,
                    "login_required",
                    "请重新登录"
                );
            }
            // Fast path without the lock. Most calls end here with the current snapshot.
            if (!forceRefresh
                && String.IsNullOrEmpty(tokens.RefreshRecoveryNonce)
                && !tokens.RefreshAcknowledgementPending) {
                return snapshot;
            }

            // The wait happens before the try, so a wait cancelled by the caller never reaches the
            // Release in finally.
            await refreshLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try {
                // The store is read again under the lock, because a caller that held the lock
                // before may already have changed it.
                AuthSnapshot current = LoadAuthSnapshot();
                tokens = current.Tokens;
                if (tokens == null || String.IsNullOrWhiteSpace(tokens.RefreshToken)) {
                    throw new ApiException(
                        HttpStatusCode.Unauthorized,
                        40100,
                        "login_required",
                        "请重新登录"
                    );
                }
                // When the rejected token pair is no longer stored, another refresh or login has
                // already replaced it. Only a pending acknowledgement is finished, with no new
                // refresh.
                if (forceRefresh && rejectedSession != null
                    && (rejectedSession.Epoch != current.Epoch
                    || !SameTokenPair(rejectedSession.Tokens, tokens))) {
                    return await AcknowledgeRefreshIfPendingAsync(
                        current,
                        cancellationToken
                    ).ConfigureAwait(false);
                }
                // A leftover nonce forces a refresh even when the caller did not ask for one, so
                // an interrupted refresh is completed.
                bool refreshRequired = forceRefresh
                    || !String.IsNullOrEmpty(tokens.RefreshRecoveryNonce);
                // A pending acknowledgement is sent before deciding on a refresh. If the server
                // rejects it as unauthenticated, a full refresh is done instead.
                if (tokens.RefreshAcknowledgementPending) {
                    try {
                        current = await AcknowledgeRefreshIfPendingAsync(
                            current,
                            cancellationToken
                        ).ConfigureAwait(false);
                        tokens = current.Tokens;
                    } catch (ApiException ex) when (ex.IsAuthenticationFailure) {
                        refreshRequired = true;
                    }
                }
                if (!refreshRequired) {
                    return current;
                }

                // The nonce is saved before the refresh request. If this attempt never completes,
                // the next one finds the same stored nonce and sends it again.
                current = PersistRefreshRecoveryNonce(current);
                tokens = current.Tokens;
                // These values are captured before awaiting, so the commit below compares the
                // store against exactly what was sent.
                long refreshEpoch = current.Epoch;
                string accessToken = tokens.AccessToken;
                string refreshToken = tokens.RefreshToken;
                string recoveryNonce = tokens.RefreshRecoveryNonce;
                RefreshTokenResult refreshed;
                try {
                    refreshed = await SendOnceAsync<RefreshTokenRequest, RefreshTokenResult>(
                        HttpMethod.Post,
                        endpoints.RefreshSession,
                        new RefreshTokenRequest {
                            RefreshToken = refreshToken,
                            RecoveryNonce = recoveryNonce
                        },
                        accessToken,
                        cancellationToken,
                        request => request.Headers.TryAddWithoutValidation(
                            RefreshCapabilityHeader,
                            RefreshCapability
                        ),
                        false
                    ).ConfigureAwait(false);
                } catch (ApiException ex) when (ex.IsRefreshAuthenticationFailure) {
                    // The refresh was rejected. The session is cleared only if the store still
                    // holds the same tokens, so a newer login made meanwhile survives.
                    ClearSessionIfCurrent(refreshEpoch, accessToken, refreshToken);
                    throw LoginRequired();
                }
                // Tokens stored with session id zero accept any positive id from the server.
                // Otherwise the id must stay the same across the refresh.
                if (refreshed == null || refreshed.SessionId <= 0
                    || (tokens.SessionId > 0
                        && refreshed.SessionId != tokens.SessionId)
                    || String.IsNullOrWhiteSpace(refreshed.AccessToken)
                    || String.IsNullOrWhiteSpace(refreshed.RefreshToken)) {
                    throw InvalidResponse();
                }
                SessionTokens nextTokens = CopyTokens(tokens);
                nextTokens.SessionId = refreshed.SessionId;
                nextTokens.AccessToken = refreshed.AccessToken;
                nextTokens.AccessTokenExpiresAt = refreshed.AccessTokenExpiresAt;
                nextTokens.RefreshToken = refreshed.RefreshToken;
                nextTokens.RefreshTokenExpiresAt = refreshed.RefreshTokenExpiresAt;
                nextTokens.RefreshRecoveryNonce = null;
                // The new tokens are saved with the nonce cleared and an acknowledgement marked
                // pending. If the acknowledgement below fails, the next EnsureSessionAsync leaves
                // the fast path and sends it again.
                nextTokens.RefreshAcknowledgementPending = true;
                lock (authGate) {
                    SessionTokens persisted = tokenStore.Load();
                    // The commit requires the same epoch, token pair and nonce as at send time.
                    // Otherwise the refreshed tokens are dropped and the caller must log in again.
                    if (authEpoch != refreshEpoch
                        || persisted == null
                        || !SameTokenPair(persisted, tokens)
                        || !String.Equals(
                            persisted.RefreshRecoveryNonce,
                            recoveryNonce,
                            StringComparison.Ordinal
                        )) {
                        throw LoginRequired();
                    }
                    tokenStore.Save(nextTokens);
                    current = new AuthSnapshot(authEpoch, nextTokens);
                }
                // The acknowledgement runs while refreshLock is still held, so no other refresh
                // can start between saving the tokens and acknowledging them.
                return await AcknowledgeRefreshIfPendingAsync(
                    current,
                    cancellationToken
                ).ConfigureAwait(false);
            } finally {
                // Released in finally, so an exception anywhere after the wait frees the next
                // waiter.
                refreshLock.Release();
            }
        }

        /// <summary>
        /// Ensures the stored tokens carry a recovery nonce, as long as the snapshot is still
        /// current. A well-formed existing nonce is reused unchanged, and otherwise a new one is
        /// generated and saved on a copy.
        /// </summary>
        private AuthSnapshot PersistRefreshRecoveryNonce(AuthSnapshot expected) {
            lock (authGate) {
                SessionTokens persisted = tokenStore.Load();
                if (authEpoch != expected.Epoch
                    || persisted == null
                    || !SameTokenPair(persisted, expected.Tokens)) {
                    throw LoginRequired();
                }
                // Reusing the stored nonce keeps retries after an interrupted refresh on the same
                // value.
                if (IsRecoveryNonce(persisted.RefreshRecoveryNonce)) {
                    return new AuthSnapshot(authEpoch, persisted);
                }
                SessionTokens next = CopyTokens(persisted);
                next.RefreshRecoveryNonce = CreateRecoveryNonce();
                tokenStore.Save(next);
                return new AuthSnapshot(authEpoch, next);
            }
        }

        /// <summary>
        /// Does nothing unless the acknowledgement flag is set. Otherwise it PUTs the
        /// acknowledgement with the current access token, requires the status "acknowledged", and
        /// clears the flag if the store still holds the same tokens.
        /// </summary>
        private async Task<AuthSnapshot> AcknowledgeRefreshIfPendingAsync(
            AuthSnapshot expected,
            CancellationToken cancellationToken
        ) {
            if (expected.Tokens == null || !expected.Tokens.RefreshAcknowledgementPending) {
                return expected;
            }
            EmptyResult result = await SendOnceAsync<object, EmptyResult>(
                HttpMethod.Put,
                endpoints.RefreshAcknowledgement,
                null,
                expected.Tokens.AccessToken,
                cancellationToken,
                request => {
                    request.Headers.TryAddWithoutValidation(
                        RefreshAcknowledgedHeader,
                        "1"
                    );
                    request.Headers.TryAddWithoutValidation(
                        PrintProtocolVersionHeader,
                        PrintProtocolVersion.ToString(CultureInfo.InvariantCulture)
                    );
                },
                false
            ).ConfigureAwait(false);
            // Ordinal comparison, so any other spelling or casing of the status is
            // invalid_response.
            if (result == null
                || !String.Equals(result.Status, "acknowledged", StringComparison.Ordinal)) {
                throw InvalidResponse();
            }
            lock (authGate) {
                var persisted = tokenStore.Load();
                if (authEpoch != expected.Epoch
                    || persisted == null
                    || !SameTokenPair(persisted, expected.Tokens)) {
                    throw LoginRequired();
                }
                // Another path may already have cleared the flag, and then the stored copy is
                // returned without saving again.
                if (!persisted.RefreshAcknowledgementPending) {
                    return new AuthSnapshot(authEpoch, persisted);
                }
                var next = CopyTokens(persisted);
                next.RefreshAcknowledgementPending = false;
                tokenStore.Save(next);
                return new AuthSnapshot(authEpoch, next);
            }
        }

        private async Task<TResponse> SendOnceAsync<TRequest, TResponse>(
            HttpMethod method,
            String path,
            TRequest body,
            String accessToken,
            CancellationToken cancellationToken
        ) {
            return await SendOnceAsync<TRequest, TResponse>(
                method,
                path,
                body,
                accessToken,
                cancellationToken,
                null,
                false
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Single HTTP round trip. It builds the request on the configured origin, adds the bearer
        /// token and a new request id, applies the callback and then the JSON body, reads at most 4
        /// MiB, and deserializes either the strict envelope or the API data.
        /// </summary>
        private async Task<TResponse> SendOnceAsync<TRequest, TResponse>(
            HttpMethod method,
            String path,
            TRequest body,
            String accessToken,
            CancellationToken cancellationToken,
            Action<HttpRequestMessage> configureRequest,
            bool strictEnvelope = false
        ) {
            // Checked again here because refresh and acknowledgement sends run inside an existing
            // lease and could otherwise start after Dispose.
            ThrowIfDisposed();
            // Either the caller's token or client shutdown cancels the send and the body read.
            using (CancellationTokenSource linkedCancellation =
                CancellationTokenSource.CreateLinkedTokenSource(
                    cancellationToken,
                    shutdown.Token
                )) {
                using (var request = new HttpRequestMessage(method, BuildUri(path))) {
                    if (!String.IsNullOrWhiteSpace(accessToken)) {
                        request.Headers.Authorization =
                            new AuthenticationHeaderValue("Bearer", accessToken);
                    }
                    // A new id is generated for every send, so a retry after refresh gets a
                    // different request id.
                    request.Headers.TryAddWithoutValidation(
                        "X-Request-ID",
                        Guid.NewGuid().ToString("N")
                    );
                    // The callback runs before the body is attached. A callback that sets Content
                    // keeps it only when body is null.
                    if (configureRequest != null) {
                        configureRequest(request);
                    }
                    if (body != null) {
                        request.Content = new ByteArrayContent(JsonCodec.Serialize(body));
                        request.Content.Headers.ContentType =
                            new MediaTypeHeaderValue("application/json");
                    }

                    HttpResponseMessage response;
                    try {
                        // ResponseHeadersRead returns before the body is buffered, so the size
                        // limits below apply while the body is read.
                        response = await httpClient.SendAsync(
                            request,
                            HttpCompletionOption.ResponseHeadersRead,
                            linkedCancellation.Token
                        ).ConfigureAwait(false);
                    } catch (OperationCanceledException) {
                        // Cancellation, including the HttpClient timeout and Dispose's shutdown,
                        // propagates unwrapped.
                        throw;
                    } catch (HttpRequestException ex) {
                        // Status 0 and code 0 mark a failure with no HTTP response at all.
                        throw new ApiException(
                            (HttpStatusCode)0,
                            0,
                            "network_unavailable",
                            "网络连接不可用",
                            null,
                            0L,
                            null,
                            null,
                            ex
                        );
                    }
                    using (response) {
                        HttpContent content = response.Content;
                        if (content == null) {
                            throw InvalidResponse();
                        }
                        long? contentLength = content.Headers.ContentLength;
                        if (contentLength.HasValue
                            && contentLength.Value > MaximumResponseBytes) {
                            throw InvalidResponse();
                        }
                        byte[] responseBody = await ReadResponseBodyAsync(
                            content,
                            linkedCancellation.Token
                        ).ConfigureAwait(false);
                        // An empty body on success is invalid, while an error status with an empty
                        // body still becomes an ApiException from its HTTP status.
                        if ((responseBody.Length == 0 && response.IsSuccessStatusCode)
                            || responseBody.Length > MaximumResponseBytes) {
                            throw InvalidResponse();
                        }
                        if (!response.IsSuccessStatusCode) {
                            throw CreateApiException(response, responseBody);
                        }
                        try {
                            if (strictEnvelope) {
                                ApiEnvelope<TResponse> envelope =
                                    JsonCodec.Deserialize<ApiEnvelope<TResponse>>(
                                        responseBody
                                    );
                                // Code is nullable, so a missing code also fails. Only an explicit
                                // 0 confirms the strict envelope, and its Data is returned even if
                                // null.
                                if (envelope == null
                                    || envelope.Code != 0) {
                                    // Thrown inside the try, so the SerializationException filter
                                    // below turns it into invalid_response.
                                    throw new SerializationException(
                                        "Diagnostic API envelope is unconfirmed."
                                    );
                                }
                                return envelope.Data;
                            }
                            return JsonCodec.DeserializeApiData<TResponse>(responseBody);
                        } catch (ApiPayloadException ex) {
                            throw new ApiException(
                                response.StatusCode,
                                ex.Code,
                                "api_error",
                                UserMessage(response.StatusCode),
                                AuthenticationRejection(response)
                            );
                        } catch (Exception ex) when (
                            ex is SerializationException || ex is FormatException) {
                            throw InvalidResponse(ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the exception for an error status. It reads the envelope if possible, derives a
        /// safe code and message, copies any stopped-intent details, and converts Retry-After into
        /// seconds.
        /// </summary>
        private ApiException CreateApiException(HttpResponseMessage response, byte[] body) {
            HttpStatusCode statusCode = response.StatusCode;
            int code = 0;
            ApiEnvelope<EmptyResult> envelope = null;
            try {
                envelope = JsonCodec.Deserialize<ApiEnvelope<EmptyResult>>(body);
                if (envelope != null && envelope.Code.HasValue) {
                    code = envelope.Code.Value;
                }
            } catch (SerializationException) {
                // HTTP status remains the safe code when the body is unavailable.
            }
            // The API code wins when it is mapped. For example 40920 gives unresolved_output,
            // while an unmapped code on a 404 falls back to not_found.
            var safeCode = ApiSafeCode(code) ?? HttpSafeCode(statusCode);
            // Only a boxed int or long is accepted. Any other JSON number type yields 0.
            Int64 stoppedIntentId = envelope != null
                && (envelope.StoppedIntentId is int || envelope.StoppedIntentId is long)
                    ? Convert.ToInt64(envelope.StoppedIntentId)
                    : 0;
            var exception = new ApiException(
                statusCode,
                code,
                safeCode,
                PrintApiUserMessage(safeCode)
                    ?? ApiUserMessage(code, statusCode),
                AuthenticationRejection(response),
                stoppedIntentId,
                envelope == null ? null : envelope.StoppedIntentState,
                envelope == null ? null : envelope.TerminationReason
            );
            // Only an explicit rejected result, and not one reported as unconfirmed, marks the
            // original operation as rejected.
            exception.OriginalOperationRejected = envelope != null
                && envelope.Data != null
                && envelope.Data.OperationResult == "rejected"
                && envelope.Data.OperationOutcome != "unconfirmed";
            if (response.Headers.RetryAfter != null) {
                // A delta is used as given. A date is converted to seconds from now, for example a
                // date 5 seconds ahead gives 5. Both are floored at 0, and a header with neither
                // gives 0.
                exception.RetryAfterSeconds = response.Headers.RetryAfter.Delta.HasValue
                    ? Math.Max(
                        0,
                        response.Headers.RetryAfter.Delta.Value.TotalSeconds
                    )
                    : response.Headers.RetryAfter.Date.HasValue
                        ? Math.Max(
                            0,
                            (response.Headers.RetryAfter.Date.Value
                                - DateTimeOffset.UtcNow).TotalSeconds
                        )
                        : 0;
            }
            return exception;
        }

        /// <summary>
        /// Returns terminal text for the order and print safe codes. Returning null hands the
        /// choice to ApiUserMessage, which works from the numeric code and HTTP status.
        /// </summary>
        private static String PrintApiUserMessage(String value) {
            switch (value) {
                case "order_not_found":
                    return "订单不存在或已不可操作";
                case "print_intent_unavailable":
                    return "订单已取消或当前不能补打";
                case "invalid_print_intent_request":
                    return "补打请求无效，请刷新订单后重试";
                case "no_eligible_cloud_printer":
                    return "当前没有可用的打印目标";
                case "unresolved_output":
                    return "本机仍有待确认的打印结果，请先确认是否出纸";
                case "print_attempt_recovery_not_ready":
                    return "打印任务租约尚未到期，终端稍后会继续恢复";
                case "original_print_execution_unverified":
                    return "原云打印任务仍在核实，本次选择已保留，终端会继续同步";
                case "original_print_source_unavailable":
                    return "原票暂时无法生成，请稍后重试";
                case "print_intent_conflict":
                case "print_attempt_fenced":
                    return "打印请求状态需要对账，请保持终端联网后重试";
                case "print_attempt_not_found":
                    return "打印状态已变化，请刷新待确认列表";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns the rejection header value only when it appears exactly once. A missing,
        /// repeated or multi-valued header gives null.
        /// </summary>
        private static String AuthenticationRejection(HttpResponseMessage response) {
            IEnumerable<String> values;
            if (response == null
                || !response.Headers.TryGetValues(AuthenticationRejectedHeader, out values)) {
                return null;
            }
            String[] rejections = values.ToArray();
            return rejections.Length == 1 ? rejections[0] : null;
        }

        /// <summary>
        /// Maps known numeric API codes to stable safe codes. Unknown codes return null so
        /// CreateApiException falls back to HttpSafeCode.
        /// </summary>
        private static String ApiSafeCode(int apiCode) {
            if (apiCode == 409131) {
                return "refund_share_result_unconfirmed";
            }
            if (apiCode == 40404) {
                return "order_not_found";
            }
            if (apiCode == 40464) {
                return "print_attempt_not_found";
            }
            if (apiCode == 40920) {
                return "unresolved_output";
            }
            if (apiCode == 40921) {
                return "print_attempt_recovery_not_ready";
            }
            if (apiCode == 40922) {
                return "print_attempt_fenced";
            }
            if (apiCode == 40923) {
                return "print_intent_unavailable";
            }
            if (apiCode == 40924) {
                return "print_intent_conflict";
            }
            if (apiCode == 50396) {
                return "original_print_execution_unverified";
            }
            if (apiCode == 503941) {
                return "original_print_source_unavailable";
            }
            if (apiCode == 42243) {
                return "invalid_print_intent_request";
            }
            if (apiCode == 42244) {
                return "no_eligible_cloud_printer";
            }
            if (apiCode == 40377) {
                return "device_login_workbench_required";
            }
            if (apiCode == 40381) {
                return "terminal_access_revoked";
            }
            if (apiCode == 40350) {
                return "event_client_binding_required";
            }
            if (apiCode == 40349) {
                return "merchant_device_session_scope_invalid";
            }
            if (apiCode == 40394) {
                return "merchant_device_access_revoked";
            }
            if (apiCode == 40395) {
                return "merchant_event_merchant_mismatch";
            }
            if (apiCode == 40454) {
                return "device_login_not_found";
            }
            if (apiCode == 40992) {
                return "device_login_already_used";
            }
            if (apiCode == 40993) {
                return "device_login_account_conflict";
            }
            if (apiCode == 40994) {
                return "device_login_expired";
            }
            if (apiCode == 42216) {
                return "device_login_request_invalid";
            }
            return null;
        }

        /// <summary>
        /// Text for opening, settlement, device login and terminal access codes. The terminal
        /// access group is delegated to ApiException, and anything unmatched falls back to the HTTP
        /// status text.
        /// </summary>
        private static String ApiUserMessage(int apiCode, HttpStatusCode statusCode) {
            if (apiCode == 5031100) {
                return "营业状态版本异常，请核对结果";
            }
            if (apiCode == 4091102) {
                return "营业日期已变化，请核对当前状态后重新操作";
            }
            if (apiCode == 4001095) {
                return "本次定时打烊时间无效，请重新选择";
            }
            if (apiCode == 4001096) {
                return "结算账户尚未开通，请先完成开户";
            }
            if (apiCode == 4001097) {
                return "微信支付通道尚未就绪，请先核对开户进度";
            }
            if (apiCode == 4001098) {
                return "支付配置尚未生效，请联系平台处理";
            }
            if (apiCode == 4001099) {
                return "营业状态正在同步，请稍后核对";
            }
            if (apiCode == 4031102) {
                return "门店处于食安暂停状态，请先处理暂停原因";
            }
            if (apiCode == 4091081) {
                return "原营业操作记录不一致，请联系平台核对";
            }
            if (apiCode == 5031082 || apiCode == 5031083) {
                return "营业操作待核对，请核对结果";
            }
            if (apiCode == 409131) {
                return "分账结果待核实，原退款申请已保留，请查询原申请结果";
            }
            if (apiCode == 40377) {
                return "当前账号没有可用门店，请使用老板、店长或收银员账号重新扫码";
            }
            if (apiCode == 40349 || apiCode == 40350 || apiCode == 40381
                || apiCode == 40394 || apiCode == 40395) {
                return ApiException.TerminalAccessUserMessage(apiCode);
            }
            if (apiCode == 40454) {
                return "登录码无效，请重新获取";
            }
            if (apiCode == 40992) {
                return "登录码已使用，请重新获取";
            }
            if (apiCode == 40993) {
                return "登录码已由其他账号确认，请核对门店账号后重新获取";
            }
            if (apiCode == 40994) {
                return "登录码已过期，请重新获取";
            }
            if (apiCode == 42216) {
                return "登录请求信息异常，请重新获取";
            }
            return UserMessage(statusCode);
        }

        /// <summary>
        /// Copies the body in 8 KiB chunks and throws as soon as the next chunk would push the
        /// total past 4 MiB. For example, with exactly 4 MiB already read, one more byte fails.
        /// </summary>
        private static async Task<byte[]> ReadResponseBodyAsync(
            HttpContent content,
            CancellationToken cancellationToken
        ) {
            // A null content yields an empty body. SendOnceAsync has already rejected null content
            // before calling here.
            if (content == null) {
                return new byte[0];
            }
            using (Stream source = await content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var destination = new MemoryStream()) {
                var buffer = new byte[8192];
                while (true) {
                    int read = await source.ReadAsync(
                        buffer,
                        0,
                        buffer.Length,
                        cancellationToken
                    ).ConfigureAwait(false);
                    if (read == 0) {
                        break;
                    }
                    if (destination.Length + read > MaximumResponseBytes) {
                        throw InvalidResponse();
                    }
                    destination.Write(buffer, 0, read);
                }
                return destination.ToArray();
            }
        }

        /// <summary>
        /// Accepts only paths that start with "/v1/" and contain no backslash or fragment marker.
        /// The resolved URI must keep the configured scheme, host and port, otherwise
        /// InvalidOperationException is thrown. Query strings are allowed.
        /// </summary>
        private Uri BuildUri(String path) {
            if (String.IsNullOrWhiteSpace(path)
                || !path.StartsWith("/v1/", StringComparison.Ordinal)
                || path.Contains("\\") || path.Contains("#")) {
                throw new InvalidOperationException("Endpoint path is invalid.");
            }
            // The leading slash is trimmed so the path resolves under the base URI's root, and dot
            // segments cannot climb above it.
            Uri target = new Uri(baseUri, path.TrimStart('/'));
            if (!String.Equals(target.Scheme, baseUri.Scheme, StringComparison.OrdinalIgnoreCase)
                || !String.Equals(target.Host, baseUri.Host, StringComparison.OrdinalIgnoreCase)
                || target.Port != baseUri.Port) {
                throw new InvalidOperationException("Endpoint escaped the configured API origin.");
            }
            return target;
        }

        /// <summary>
        /// HTTPS is always allowed. Plain HTTP is allowed only for loopback addresses or the name
        /// localhost.
        /// </summary>
        private static bool IsAllowedBaseUri(Uri uri) {
            if (String.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) {
                return true;
            }
            return String.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                && (uri.IsLoopback || String.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Status fallback when no API code is mapped. 401, 403, 404, 409 and 429 have their own
        /// codes, every status of 500 or above becomes service_unavailable, and the rest become
        /// request_rejected.
        /// </summary>
        private static string HttpSafeCode(HttpStatusCode statusCode) {
            if (statusCode == HttpStatusCode.Unauthorized) {
                return "unauthorized";
            }
            if (statusCode == HttpStatusCode.Forbidden) {
                return "forbidden";
            }
            if (statusCode == HttpStatusCode.NotFound) {
                return "not_found";
            }
            if (statusCode == HttpStatusCode.Conflict) {
                return "conflict";
            }
            if (statusCode == (HttpStatusCode)429) {
                return "rate_limited";
            }
            if ((int)statusCode >= 500) {
                return "service_unavailable";
            }
            return "request_rejected";
        }

        /// <summary>
        /// User text tiers that parallel HttpSafeCode, used when neither table has a match.
        /// </summary>
        private static String UserMessage(HttpStatusCode statusCode) {
            if (statusCode == HttpStatusCode.Unauthorized) {
                return "登录已失效，请重新登录";
            }
            if (statusCode == HttpStatusCode.Forbidden) {
                return "当前账号没有此操作权限";
            }
            if (statusCode == HttpStatusCode.NotFound) {
                return "相关订单或服务不存在";
            }
            if (statusCode == HttpStatusCode.Conflict) {
                return "状态已经变化，请刷新后重试";
            }
            if (statusCode == (HttpStatusCode)429) {
                return "操作过于频繁，请稍后再试";
            }
            if ((int)statusCode >= 500) {
                return "服务暂不可用，请稍后重试";
            }
            return "请求未完成，请检查后重试";
        }

        /// <summary>
        /// Checks one active-order page against the cursor it was requested with and the rows
        /// gathered so far. Ids must rise strictly above the cursor, the capacity limit must hold,
        /// and a page with more to come must be full and point at its last id.
        /// </summary>
        private static void ValidateTerminalActiveOrderPage(
            MerchantTerminalActiveOrderPage page,
            Int64? afterId,
            int accumulatedCount
        ) {
            if (page == null || page.Orders == null
                || page.Orders.Count > TerminalActiveOrderPageLimit) {
                throw TerminalOrderListFailure(
                    "terminal_active_order_page_invalid",
                    "进行中订单未完整加载，终端正在重试"
                );
            }

            // A null cursor starts at 0, which also means the first page's ids must be positive.
            Int64 previousOrderId = afterId.GetValueOrDefault();
            foreach (MerchantOrder order in page.Orders) {
                DateTimeOffset createdAt;
                if (!ValidTerminalOrderListRow(
                        order,
                        true,
                        out createdAt
                    )) {
                    throw TerminalOrderListFailure(
                        "terminal_active_order_page_invalid",
                        "进行中订单响应异常，终端已停止替换列表并正在重试"
                    );
                }
                if (order.Id <= previousOrderId) {
                    throw TerminalOrderListFailure(
                        "terminal_active_order_cursor_invalid",
                        "进行中订单分页异常，终端已停止替换列表并正在重试"
                    );
                }
                previousOrderId = order.Id;
            }
            // For example 900 gathered plus a full page of 100 gives 1000. That passes only when
            // HasMore is false, and a further page is reported as capacity exceeded.
            int nextAccumulatedCount = accumulatedCount + page.Orders.Count;
            if (nextAccumulatedCount > TerminalActiveOrderMaximum
                || (nextAccumulatedCount == TerminalActiveOrderMaximum
                    && page.HasMore)) {
                throw TerminalOrderListFailure(
                    "terminal_active_order_capacity_exceeded",
                    "进行中订单过多，列表未完整加载，请联系技术支持"
                );
            }
            // For example cursor 500 with orders 501 to 600, HasMore true and NextAfterId 600
            // passes. NextAfterId 599, or a page of 99, fails.
            if (page.HasMore) {
                if (page.Orders.Count != TerminalActiveOrderPageLimit
                    || !page.NextAfterId.HasValue
                    || page.NextAfterId.Value != previousOrderId) {
                    throw TerminalOrderListFailure(
                        "terminal_active_order_cursor_invalid",
                        "进行中订单分页异常，终端已停止替换列表并正在重试"
                    );
                }
            } else if (page.NextAfterId.HasValue) {
                throw TerminalOrderListFailure(
                    "terminal_active_order_cursor_invalid",
                    "进行中订单分页异常，终端已停止替换列表并正在重试"
                );
            }
        }

        /// <summary>
        /// Shared row check for the terminal order lists. CreatedAt and PaidAt use the lenient
        /// bounded parser, while AcceptedAt and PrepStartAt must be strict UTC. The parsed
        /// CreatedAt is returned for ordering.
        /// </summary>
        private static bool ValidTerminalOrderListRow(
            MerchantOrder order,
            bool active,
            out DateTimeOffset createdAt
        ) {
            createdAt = default(DateTimeOffset);
            DateTimeOffset paidAt;
            DateTimeOffset occurredAt;
            if (order == null
                || order.Id <= 0
                || String.IsNullOrWhiteSpace(order.OrderNo)
                || order.OrderNo.Length > 160
                || order.TotalAmount < 0
                || (order.PickupCode != null && order.PickupCode.Length > 64)
                || !TryParseBoundedInstant(order.CreatedAt, out createdAt)
                || (!String.IsNullOrWhiteSpace(order.PaidAt)
                    && !TryParseBoundedInstant(order.PaidAt, out paidAt))
                || (order.AcceptedAt != null
                    && !TryParseStrictUtcInstant(order.AcceptedAt, out occurredAt))
                || (order.PrepStartAt != null
                    && !TryParseStrictUtcInstant(order.PrepStartAt, out occurredAt))) {
                return false;
            }
            // Active rows also need a paid time and one of the active statuses. Other rows must be
            // completed or cancelled.
            if (active) {
                return TerminalOrderStatusIsActive(order.Status)
                    && TryParseBoundedInstant(order.PaidAt, out paidAt);
            }
            return order.Status == "completed" || order.Status == "cancelled";
        }

        /// <summary>
        /// The nine statuses that count as in progress on the terminal. Any other value fails the
        /// active list.
        /// </summary>
        private static bool TerminalOrderStatusIsActive(string status) {
            switch (status) {
                case "paid":
                case "accepted":
                case "preparing":
                case "ready":
                case "courier_accepted":
                case "picked":
                case "delivering":
                case "rider_delivered":
                case "user_delivered":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Status 0 and code 0 mark a contract failure the client detected itself, unlike
        /// invalid_response, which uses 502 and code 50200.
        /// </summary>
        private static ApiException TerminalOrderListFailure(
            string safeCode,
            string userMessage
        ) {
            return new ApiException(
                (HttpStatusCode)0,
                0,
                safeCode,
                userMessage
            );
        }

        /// <summary>
        /// Shared malformed-response error, reported as 502 with code 50200. The optional cause
        /// keeps the underlying parse error.
        /// </summary>
        private static ApiException InvalidResponse(
            Exception cause = null
        ) {
            return new ApiException(
                HttpStatusCode.BadGateway,
                50200,
                "invalid_response",
                "服务返回的数据不完整",
                null,
                0L,
                null,
                null,
                cause
            );
        }

        /// <summary>
        /// The page holds up to 20 intents. Legacy mode must have no cutover time and no items,
        /// while intent_v1 needs a strict UTC cutover. Ids and intent keys must be unique within
        /// the page.
        /// </summary>
        private static void ValidatePrintIntentPage(
            TerminalPrintIntentPage page
        ) {
            DateTimeOffset cutoverAt;
            if (page == null
                || page.Items == null
                || page.Items.Count > 20
                || (page.ProtocolMode != "legacy" && page.ProtocolMode != "intent_v1")
                || (page.ProtocolMode == "legacy"
                    && (page.CutoverAt != null || page.Items.Count != 0))
                || (page.ProtocolMode == "intent_v1"
                    && !TryParseStrictUtcInstant(page.CutoverAt, out cutoverAt))) {
                throw InvalidResponse();
            }
            var identifiers = new HashSet<Int64>();
            var intentKeys = new HashSet<string>(StringComparer.Ordinal);
            foreach (TerminalPrintIntent item in page.Items) {
                if (!ValidPrintIntent(item)
                    || !identifiers.Add(item.Id)
                    || !intentKeys.Add(item.IntentKey)) {
                    throw InvalidResponse();
                }
            }
        }

        /// <summary>
        /// An original intent id is optional, but must be positive when given. The intent key is
        /// limited to 160 characters.
        /// </summary>
        private static bool ValidPrintIntent(TerminalPrintIntent intent) {
            DateTimeOffset createdAt;
            return intent != null
                && intent.Id > 0
                && intent.OrderId > 0
                && (!intent.OriginalIntentId.HasValue
                    || intent.OriginalIntentId.Value > 0)
                && !String.IsNullOrWhiteSpace(intent.IntentKey)
                && intent.IntentKey.Length <= 160
                && ValidPrintPurpose(intent.Purpose)
                && ValidPrintIntentState(intent.State)
                && StrictUtcTimestamp.TryParse(intent.CreatedAt, out createdAt);
        }

        /// <summary>
        /// Includes manual_reprint, which ValidManualPrintSourcePurpose leaves out as a reprint
        /// source.
        /// </summary>
        private static bool ValidPrintPurpose(string purpose) {
            return purpose == "front_receipt" || purpose == "kitchen_ticket"
                || purpose == "pickup_label" || purpose == "manual_reprint";
        }

        private static bool ValidPrintIntentState(string state) {
            return state == "pending" || state == "claimed"
                || state == "output_started" || state == "submitted"
                || state == "confirmed" || state == "failed_preflight"
                || state == "unknown" || state == "cancelled";
        }

        /// <summary>
        /// Up to 50 sources, unique by original intent id, ordered oldest first with ties broken by
        /// ascending id. This is the reverse of the recent-orders order.
        /// </summary>
        private static void ValidateManualPrintSources(ManualPrintSourcePage page) {
            if (page == null || page.Items == null
                || page.Items.Count > TerminalRecentOrderLimit) {
                throw InvalidResponse();
            }
            var identifiers = new HashSet<Int64>();
            DateTimeOffset? previous = null;
            Int64 previousIdentifier = 0;
            foreach (ManualPrintSource source in page.Items) {
                ValidateManualPrintSource(source);
                DateTimeOffset createdAt;
                // The parse result is ignored because ValidateManualPrintSource has just thrown
                // unless CreatedAt parses.
                StrictUtcTimestamp.TryParse(source.CreatedAt, out createdAt);
                if (!identifiers.Add(source.OriginalIntentId)
                    || (previous.HasValue && (createdAt < previous.Value
                        || (createdAt == previous.Value
                            && source.OriginalIntentId <= previousIdentifier)))) {
                    throw InvalidResponse();
                }
                previous = createdAt;
                previousIdentifier = source.OriginalIntentId;
            }
        }

        /// <summary>
        /// The target name must be trimmed, free of control characters and at most 80 characters.
        /// The state must be one of four settled states, unless the source is marked
        /// AutomaticStopped.
        /// </summary>
        private static void ValidateManualPrintSource(ManualPrintSource source) {
            DateTimeOffset createdAt;
            if (source == null
                || source.OriginalIntentId <= 0
                || !ValidManualPrintSourcePurpose(source.Purpose)
                || (source.TargetRoute != "local" && source.TargetRoute != "cloud")
                || String.IsNullOrWhiteSpace(source.TargetName)
                || source.TargetName.Length > 80
                || !String.Equals(source.TargetName, source.TargetName.Trim(), StringComparison.Ordinal)
                || source.TargetName.Any(Char.IsControl)
                || ((source.State != "submitted" && source.State != "confirmed"
                        && source.State != "unknown" && source.State != "failed_preflight")
                    && !source.AutomaticStopped)
                || !StrictUtcTimestamp.TryParse(source.CreatedAt, out createdAt)) {
                throw InvalidResponse();
            }
        }

        /// <summary>
        /// Smaller check for a source passed in by the caller, covering only the identity, purpose
        /// and route the request depends on.
        /// </summary>
        private static void ValidateManualPrintSourceIdentity(ManualPrintSource source) {
            if (source == null || source.OriginalIntentId <= 0
                || !ValidManualPrintSourcePurpose(source.Purpose)
                || (source.TargetRoute != "local" && source.TargetRoute != "cloud")) {
                throw InvalidResponse();
            }
        }

        private static bool ValidManualPrintSourcePurpose(string purpose) {
            return purpose == "front_receipt" || purpose == "kitchen_ticket"
                || purpose == "pickup_label";
        }

        /// <summary>
        /// Requires exactly one intent that matches the source's original intent and purpose. Cloud
        /// routes need a positive printer id and local routes must have none. An expected id of 0
        /// accepts any positive request id.
        /// </summary>
        private static void ValidateManualPrintRequest(
            CreateManualPrintIntentResult result,
            Int64 expectedRequestId,
            ManualPrintSource source
        ) {
            if (result == null || result.RequestId <= 0
                || (expectedRequestId > 0 && result.RequestId != expectedRequestId)
                || result.TargetRoute != source.TargetRoute
                || result.Intents == null || result.Intents.Count != 1) {
                throw InvalidResponse();
            }
            // Starting from 0 makes the single intent id have to be positive.
            Int64 previousIntentId = 0;
            foreach (ManualPrintRequestIntent intent in result.Intents) {
                if (intent == null
                    || intent.IntentId <= previousIntentId
                    || intent.OriginalIntentId != source.OriginalIntentId
                    || intent.Purpose != source.Purpose
                    || !ValidManualPrintSourcePurpose(intent.Purpose)
                    || !ValidPrintIntentState(intent.State)
                    || (source.TargetRoute == "cloud"
                        ? !intent.CloudPrinterId.HasValue
                            || intent.CloudPrinterId.Value <= 0
                        : intent.CloudPrinterId.HasValue)) {
                    throw InvalidResponse();
                }
                previousIntentId = intent.IntentId;
            }
        }

        private static bool ValidPrintResult(string result) {
            return result == "submitted" || result == "failed_preflight"
                || result == "unknown";
        }

        private static bool ValidPrintResolution(string resolution) {
            return resolution == "confirmed_printed"
                || resolution == "confirmed_not_printed";
        }

        /// <summary>
        /// Each item must be fully local or fully cloud. Both timestamps must end in Z with output
        /// start no later than the unknown time. Ids must be unique, and items ordered by unknown
        /// time, then ascending attempt id.
        /// </summary>
        private static void ValidateMerchantUnknownPrintAttemptPage(
            MerchantUnknownPrintAttemptPage page,
            int requestedLimit
        ) {
            if (page == null || page.Items == null
                || page.Items.Count > requestedLimit
                || page.Items.Count > TerminalRecentOrderLimit) {
                throw InvalidResponse();
            }
            var attempts = new HashSet<Int64>();
            var intents = new HashSet<Int64>();
            DateTimeOffset? previous = null;
            Int64 previousAttemptId = 0;
            foreach (MerchantUnknownPrintAttempt item in page.Items) {
                DateTimeOffset outputStartedAt;
                DateTimeOffset unknownAt;
                // Local items need a known executor kind, no cloud printer name and no provider
                // evidence. Cloud items need the opposite.
                bool local = item != null
                    && item.Route == "local"
                    && ValidLocalExecutorKind(item.LocalExecutorKind)
                    && item.CloudPrinterName == null
                    && ValidMerchantUnknownProviderEvidence(item, true);
                bool cloud = item != null
                    && item.Route == "cloud"
                    && item.LocalExecutorKind == null
                    && ValidBoundedText(item.CloudPrinterName, 160)
                    && ValidMerchantUnknownProviderEvidence(item, false);
                if (item == null || item.AttemptId <= 0 || item.IntentId <= 0
                    || item.OrderId <= 0 || !ValidBoundedText(item.OrderNo, 160)
                    || !ValidPrintPurpose(item.Purpose)
                    || (!local && !cloud)
                    || !TryParseZuluInstant(item.OutputStartedAt, out outputStartedAt)
                    || !TryParseZuluInstant(item.UnknownAt, out unknownAt)
                    || outputStartedAt > unknownAt
                    || !attempts.Add(item.AttemptId)
                    || !intents.Add(item.IntentId)
                    || (previous.HasValue
                        && (unknownAt < previous.Value
                            || (unknownAt == previous.Value
                                && item.AttemptId <= previousAttemptId)))) {
                    throw InvalidResponse();
                }
                previous = unknownAt;
                previousAttemptId = item.AttemptId;
            }
        }

        /// <summary>
        /// Local items must carry no provider fields. For cloud items each field has a fixed set of
        /// values, a timeout phase needs a timeout status, and an error code and message must
        /// appear together with the exact matching message.
        /// </summary>
        private static bool ValidMerchantUnknownProviderEvidence(
            MerchantUnknownPrintAttempt item,
            bool requireEmpty
        ) {
            if (item == null) {
                return false;
            }
            if (requireEmpty) {
                return item.ProviderStatus == null
                    && item.ErrorCode == null
                    && item.ErrorMessage == null
                    && item.DispatchState == null
                    && item.TimeoutPhase == null;
            }
            if ((item.ProviderStatus != null
                    && !ValidAllowedText(
                        item.ProviderStatus,
                        32,
                        new[] {
                            "pending", "queued", "sent", "acked",
                            "success", "failed", "timeout", "cancelled"
                        }
                    ))
                || (item.DispatchState != null
                    && !ValidAllowedText(
                        item.DispatchState,
                        32,
                        new[] {
                            "queued", "not_dispatched", "sent", "acked"
                        }
                    ))
                || (item.TimeoutPhase != null
                    && !ValidAllowedText(
                        item.TimeoutPhase,
                        32,
                        new[] {
                            "queue_wait", "ack_wait", "result_wait", "unknown"
                        }
                    ))
                || (item.TimeoutPhase != null && item.ProviderStatus != "timeout")
                || (item.ErrorCode == null) != (item.ErrorMessage == null)) {
                return false;
            }
            if (item.ErrorCode == null) {
                return true;
            }
            if (!ValidBoundedText(item.ErrorCode, 96)
                || !ValidBoundedText(item.ErrorMessage, 160)) {
                return false;
            }
            // For example printer_not_online_not_dispatched is accepted only with a timeout
            // status, the not_dispatched state and the queue_wait phase.
            if (item.ErrorCode == "printer_not_online_not_dispatched") {
                return item.ErrorMessage == "打印机未上线，任务未下发"
                    && item.ProviderStatus == "timeout"
                    && item.DispatchState == "not_dispatched"
                    && item.TimeoutPhase == "queue_wait";
            }
            return (item.ErrorCode == "provider_terminal_failed"
                    || item.ErrorCode == "provider_output_unknown"
                    || item.ErrorCode == "provider_print_failed"
                    || item.ErrorCode == "provider_acceptance_missing_id"
                    || item.ErrorCode == "provider_status_query_failed"
                    || item.ErrorCode == "provider_reconciliation_stalled")
                && item.ErrorMessage == "打印结果无法确认，请检查纸张后再操作";
        }

        /// <summary>
        /// Ordinal membership test after the trim and length check, so casing variants are
        /// rejected.
        /// </summary>
        private static bool ValidAllowedText(
            string value,
            int maximumLength,
            IEnumerable<string> allowed
        ) {
            return ValidBoundedText(value, maximumLength)
                && allowed.Contains(value, StringComparer.Ordinal);
        }

        /// <summary>
        /// Both presence flags must be set. A printed result confirms the original with no
        /// replacement. A not-printed result cancels the original and either names a new, different
        /// replacement or closes without one.
        /// </summary>
        private static bool ValidResolutionResult(
            ResolvePrintAttemptResult result,
            bool allowClosedTargetUnavailable
        ) {
            if (result == null
                || result.IntentId <= 0
                || result.AttemptId <= 0
                || !result.ReplacementCreatedSpecified
                || !result.IdempotentReplaySpecified) {
                return false;
            }
            if (result.Resolution == "confirmed_printed") {
                return result.OriginalIntentState == "confirmed"
                    && result.ResolutionOutcome == "confirmed_printed"
                    && !result.ReplacementCreated
                    && !result.ReplacementIntentId.HasValue;
            }
            if (result.Resolution != "confirmed_not_printed"
                || result.OriginalIntentState != "cancelled") {
                return false;
            }
            if (result.ResolutionOutcome == "replacement_created") {
                return result.ReplacementCreated
                    && result.ReplacementIntentId.HasValue
                    && result.ReplacementIntentId.Value > 0
                    && result.ReplacementIntentId.Value != result.IntentId;
            }
            // closed_target_unavailable counts only when the caller allows it. The merchant path
            // passes true.
            return (result.ResolutionOutcome == "closed_cancelled_order"
                    || (allowClosedTargetUnavailable
                        && result.ResolutionOutcome == "closed_target_unavailable"))
                && !result.ReplacementCreated
                && !result.ReplacementIntentId.HasValue;
        }

        private static bool ValidLocalExecutorKind(string value) {
            return value == "android_ble" || value == "windows_spooler";
        }

        /// <summary>
        /// Rejects blank values and values with leading or trailing whitespace, so the text is
        /// stored exactly as shown.
        /// </summary>
        private static bool ValidBoundedText(string value, int maximumLength) {
            return !String.IsNullOrWhiteSpace(value) && value.Length <= maximumLength
                && String.Equals(value, value.Trim(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Adds a literal Z suffix requirement on top of StrictUtcTimestamp, so numeric offsets
        /// such as +00:00 are refused.
        /// </summary>
        private static bool TryParseZuluInstant(string value, out DateTimeOffset parsed) {
            parsed = default(DateTimeOffset);
            return value != null && value.EndsWith("Z", StringComparison.Ordinal)
                && StrictUtcTimestamp.TryParse(value, out parsed);
        }

        /// <summary>
        /// Parses each timestamp that is present, then checks state pairing, ordering and
        /// resolution together. Defaults stand in for absent times, and ValidStatusTimeline checks
        /// presence before comparing, so the defaults are never compared.
        /// </summary>
        private static void ValidatePrintAttemptStatus(
            PrintAttemptStatus result,
            Int64 expectedAttemptId
        ) {
            DateTimeOffset leaseExpiresAt = default(DateTimeOffset);
            DateTimeOffset outputStartedAt = default(DateTimeOffset);
            DateTimeOffset submittedAt = default(DateTimeOffset);
            DateTimeOffset confirmedAt = default(DateTimeOffset);
            DateTimeOffset resolvedAt = default(DateTimeOffset);
            if (result == null
                || result.AttemptId != expectedAttemptId
                || result.IntentId <= 0
                || result.OrderId <= 0
                || result.ClaimEpoch <= 0
                || !ValidPrintPurpose(result.Purpose)
                || !ValidAttemptStatusState(result.AttemptState)
                || !StrictUtcTimestamp.TryParse(result.LeaseExpiresAt, out leaseExpiresAt)
                || (result.OutputStartedAt != null
                    && !StrictUtcTimestamp.TryParse(result.OutputStartedAt, out outputStartedAt))
                || (result.SubmittedAt != null
                    && !StrictUtcTimestamp.TryParse(result.SubmittedAt, out submittedAt))
                || (result.ConfirmedAt != null
                    && !StrictUtcTimestamp.TryParse(result.ConfirmedAt, out confirmedAt))
                || (result.ResolvedAt != null
                    && !StrictUtcTimestamp.TryParse(result.ResolvedAt, out resolvedAt))
                || !ValidStatusStatePair(result)
                || !ValidStatusTimeline(
                    result,
                    outputStartedAt,
                    submittedAt,
                    confirmedAt,
                    resolvedAt
                )
                || !ValidStatusResolution(result)) {
                throw InvalidResponse();
            }
        }

        private static bool ValidAttemptStatusState(string state) {
            return state == "claimed" || state == "output_started"
                || state == "submitted" || state == "confirmed"
                || state == "failed_preflight" || state == "unknown"
                || state == "expired";
        }

        /// <summary>
        /// Each attempt state fixes which intent states are allowed and which timestamps must be
        /// present or absent. For example confirmed needs all four timestamps, and expired needs
        /// only ResolvedAt.
        /// </summary>
        private static bool ValidStatusStatePair(PrintAttemptStatus result) {
            switch (result.AttemptState) {
                case "claimed":
                    return result.IntentState == "claimed"
                        && result.OutputStartedAt == null
                        && result.SubmittedAt == null
                        && result.ConfirmedAt == null
                        && result.ResolvedAt == null;
                case "output_started":
                    return result.IntentState == "output_started"
                        && result.OutputStartedAt != null
                        && result.SubmittedAt == null
                        && result.ConfirmedAt == null
                        && result.ResolvedAt == null;
                case "submitted":
                    return result.IntentState == "submitted"
                        && result.OutputStartedAt != null
                        && result.SubmittedAt != null
                        && result.ConfirmedAt == null
                        && result.ResolvedAt == null;
                case "confirmed":
                    return result.IntentState == "confirmed"
                        && result.OutputStartedAt != null
                        && result.SubmittedAt != null
                        && result.ConfirmedAt != null
                        && result.ResolvedAt != null;
                case "failed_preflight":
                    return (result.IntentState == "pending"
                            || result.IntentState == "failed_preflight"
                            || result.IntentState == "cancelled")
                        && result.SubmittedAt == null
                        && result.ConfirmedAt == null
                        && result.ResolvedAt != null;
                case "unknown":
                    return (result.IntentState == "unknown"
                            || result.IntentState == "confirmed"
                            || result.IntentState == "cancelled")
                        && result.OutputStartedAt != null
                        && result.SubmittedAt == null
                        && result.ConfirmedAt == null
                        && result.ResolvedAt != null;
                case "expired":
                    return (result.IntentState == "pending"
                            || result.IntentState == "failed_preflight"
                            || result.IntentState == "cancelled")
                        && result.OutputStartedAt == null
                        && result.SubmittedAt == null
                        && result.ConfirmedAt == null
                        && result.ResolvedAt != null;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Enforces output start ≤ submitted ≤ confirmed ≤ resolved, and output start ≤ resolved,
        /// comparing only when both sides are present. Equal times pass.
        /// </summary>
        private static bool ValidStatusTimeline(
            PrintAttemptStatus result,
            DateTimeOffset outputStartedAt,
            DateTimeOffset submittedAt,
            DateTimeOffset confirmedAt,
            DateTimeOffset resolvedAt
        ) {
            if (result.OutputStartedAt != null && result.SubmittedAt != null
                && submittedAt < outputStartedAt) {
                return false;
            }
            if (result.OutputStartedAt != null && result.ConfirmedAt != null
                && confirmedAt < outputStartedAt) {
                return false;
            }
            if (result.SubmittedAt != null && result.ConfirmedAt != null
                && confirmedAt < submittedAt) {
                return false;
            }
            if (result.OutputStartedAt != null && result.ResolvedAt != null
                && resolvedAt < outputStartedAt) {
                return false;
            }
            return result.ConfirmedAt == null || result.ResolvedAt == null
                || resolvedAt >= confirmedAt;
        }

        /// <summary>
        /// With no resolution fields, confirmed attempts fail and unknown attempts pass only while
        /// the intent is still unknown. With any field present, ResolvedAt is required and the same
        /// outcome rules as ValidResolutionResult apply, except closed_target_unavailable, which is
        /// not accepted here.
        /// </summary>
        private static bool ValidStatusResolution(PrintAttemptStatus result) {
            bool resolutionPresent = result.Resolution != null
                || result.ResolutionOutcome != null
                || result.ReplacementIntentId.HasValue;
            if (!resolutionPresent) {
                return result.AttemptState != "confirmed"
                    && (result.AttemptState != "unknown"
                        || result.IntentState == "unknown");
            }
            if (result.ResolvedAt == null) {
                return false;
            }
            if (result.Resolution == "confirmed_printed") {
                return result.AttemptState == "confirmed"
                    && result.IntentState == "confirmed"
                    && result.ResolutionOutcome == "confirmed_printed"
                    && !result.ReplacementIntentId.HasValue;
            }
            if (result.Resolution != "confirmed_not_printed"
                || result.AttemptState != "unknown"
                || result.IntentState != "cancelled") {
                return false;
            }
            if (result.ResolutionOutcome == "replacement_created") {
                return result.ReplacementIntentId.HasValue
                    && result.ReplacementIntentId.Value > 0
                    && result.ReplacementIntentId.Value != result.IntentId;
            }
            return result.ResolutionOutcome == "closed_cancelled_order"
                && !result.ReplacementIntentId.HasValue;
        }

        /// <summary>
        /// A claim needs a canonical UUID v4 token, the Windows spooler executor and a valid device
        /// id.
        /// </summary>
        private static void ValidateClaimRequest(
            ClaimPrintIntentRequest request
        ) {
            if (request == null
                || !IsCanonicalUuidV4(request.ClaimToken)
                || request.ExecutorKind != "windows_spooler") {
                throw new ArgumentException("Print claim is invalid.", "request");
            }
            RequireDeviceId(request.DeviceId);
        }

        /// <summary>
        /// The fence for advancing an attempt is the claim token plus a positive claim epoch. A
        /// null token fails the UUID check.
        /// </summary>
        private static void ValidateAdvanceRequest(
            string claimToken,
            long claimEpoch
        ) {
            if (!IsCanonicalUuidV4(claimToken) || claimEpoch <= 0) {
                throw new ArgumentException("Print attempt fence is invalid.");
            }
        }

        /// <summary>
        /// Lenient parse limited to 64 characters. A value without an offset is taken as UTC, and
        /// the result is converted to UTC.
        /// </summary>
        private static bool TryParseBoundedInstant(
            string value,
            out DateTimeOffset parsed
        ) {
            parsed = default(DateTimeOffset);
            return !String.IsNullOrWhiteSpace(value)
                && value.Length <= 64
                && DateTimeOffset.TryParse(
                    value,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal
                        | DateTimeStyles.AssumeUniversal,
                    out parsed
                );
        }

        private static bool TryParseStrictUtcInstant(
            string value,
            out DateTimeOffset parsed
        ) {
            return StrictUtcTimestamp.TryParse(value, out parsed);
        }

        /// <summary>
        /// Only lowercase canonical form passes, since the value must equal Guid's lowercase "D"
        /// output. Index 14 must be the version digit 4 and index 19 a variant digit 8, 9, a or b,
        /// so uppercase hex or another version is rejected.
        /// </summary>
        internal static bool IsCanonicalUuidV4(string value) {
            Guid parsed;
            return value != null
                && value.Length == 36
                && Guid.TryParseExact(value, "D", out parsed)
                && String.Equals(
                    value,
                    parsed.ToString("D"),
                    StringComparison.Ordinal
                )
                && value[14] == '4'
                && (value[19] == '8' || value[19] == '9'
                    || value[19] == 'a' || value[19] == 'b');
        }

        /// <summary>
        /// The device id must be non-blank and at most 128 characters.
        /// </summary>
        private static void RequireDeviceId(String value) {
            if (String.IsNullOrWhiteSpace(value) || value.Length > 128) {
                throw new ArgumentException("Device identity is invalid.", "value");
            }
        }

        private static bool IsEightDigitCode(String value) {
            return value != null && value.Length == 8
                && value.All(character => character >= '0' && character <= '9');
        }

        /// <summary>
        /// Accepts hex digits in either case at exactly the expected length.
        /// </summary>
        private static bool IsHexCredential(String value, int expectedLength) {
            return value != null && value.Length == expectedLength
                && value.All(character => (character >= '0' && character <= '9')
                    || (character >= 'a' && character <= 'f')
                    || (character >= 'A' && character <= 'F'));
        }

        /// <summary>
        /// 32 random bytes give 44 base64 characters with one padding sign. Trimming the padding
        /// leaves 43, and swapping + and / gives the URL-safe form that IsRecoveryNonce expects.
        /// The byte buffer is zeroed afterwards.
        /// </summary>
        private static string CreateRecoveryNonce() {
            byte[] bytes = new byte[32];
            try {
                using (RandomNumberGenerator generator = RandomNumberGenerator.Create()) {
                    generator.GetBytes(bytes);
                }
                return Convert.ToBase64String(bytes)
                    .TrimEnd('=')
                    .Replace('+', '-')
                    .Replace('/', '_');
            } finally {
                Array.Clear(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Matches the 43-character URL-safe form made by CreateRecoveryNonce. Anything else makes
        /// PersistRefreshRecoveryNonce generate a new nonce.
        /// </summary>
        private static bool IsRecoveryNonce(string value) {
            return value != null && value.Length == 43
                && value.All(character => (character >= 'a' && character <= 'z')
                    || (character >= 'A' && character <= 'Z')
                    || (character >= '0' && character <= '9')
                    || character == '-' || character == '_');
        }

        /// <summary>
        /// Blank input becomes the default terminal label. Other input is trimmed and cut to the
        /// limit, for example a 200-character name keeps its first 128 characters.
        /// </summary>
        private static string Limit(string value, int maximumLength) {
            value = String.IsNullOrWhiteSpace(value) ? "Windows 接单终端" : value.Trim();
            return value.Length <= maximumLength ? value : value.Substring(0, maximumLength);
        }

        /// <summary>
        /// The customer is required, and its name and phone must be non-null within their lengths,
        /// though empty is allowed. A rider is optional but must be complete when present.
        /// </summary>
        private static void ValidateContacts(
            MerchantOrderContactsResult result,
            Int64 expectedOrderId
        ) {
            if (result == null
                || result.OrderId != expectedOrderId
                || result.Customer == null
                || !ValidContactText(result.Customer.Name, 256)
                || !ValidContactText(result.Customer.Phone, 64)
                || (result.Rider != null
                    && (result.Rider.RiderId <= 0
                        || !ValidContactText(result.Rider.Name, 256)
                        || !ValidContactText(result.Rider.Phone, 64)
                        || !ValidContactText(result.Rider.DeliveryStatus, 80)))) {
                throw InvalidResponse();
            }
        }

        /// <summary>
        /// A null order fails as invalid_response. Otherwise the legacy contact fields and Contacts
        /// are set to null before the order reaches callers.
        /// </summary>
        private static void ClearOrderContacts(MerchantOrder order) {
            if (order == null) {
                throw InvalidResponse();
            }
            order.LegacyCustomerName = null;
            order.LegacyCustomerPhone = null;
            order.Contacts = null;
        }

        private static bool ValidContactText(string value, int maximumLength) {
            return value != null && value.Length <= maximumLength;
        }

        /// <summary>
        /// Reads the epoch and tokens under one lock so they form a consistent pair. Tokens without
        /// positive user and merchant ids are treated as absent.
        /// </summary>
        private AuthSnapshot LoadAuthSnapshot() {
            lock (authGate) {
                var tokens = tokenStore.Load();
                if (tokens != null && (tokens.UserId <= 0 || tokens.MerchantId <= 0)) {
                    tokens = null;
                }
                return new AuthSnapshot(authEpoch, tokens);
            }
        }

        /// <summary>
        /// Fails with login_required if the epoch moved or the store was emptied since the snapshot
        /// was taken.
        /// </summary>
        private void EnsureAuthEpoch(long expectedEpoch) {
            lock (authGate) {
                if (authEpoch != expectedEpoch || tokenStore.Load() == null) {
                    throw LoginRequired();
                }
            }
        }

        /// <summary>
        /// Clears the store and bumps the epoch only if it still holds exactly the rejected tokens
        /// under the same epoch, so a newer login is left alone.
        /// </summary>
        private void ClearSessionIfCurrent(
            long expectedEpoch,
            string accessToken,
            string refreshToken
        ) {
            lock (authGate) {
                SessionTokens current = tokenStore.Load();
                if (authEpoch == expectedEpoch
                    && current != null
                    && String.Equals(
                        current.AccessToken,
                        accessToken,
                        StringComparison.Ordinal
                    )
                    && String.Equals(
                        current.RefreshToken,
                        refreshToken,
                        StringComparison.Ordinal
                    )) {
                    authEpoch++;
                    tokenStore.Clear();
                }
            }
        }

        /// <summary>
        /// Store updates modify this copy and then save it. A SessionTokens property not listed
        /// here is not carried into the saved copy.
        /// </summary>
        private static SessionTokens CopyTokens(SessionTokens value) {
            return new SessionTokens {
                UserId = value.UserId,
                SessionId = value.SessionId,
                AccessToken = value.AccessToken,
                AccessTokenExpiresAt = value.AccessTokenExpiresAt,
                RefreshToken = value.RefreshToken,
                RefreshTokenExpiresAt = value.RefreshTokenExpiresAt,
                RefreshRecoveryNonce = value.RefreshRecoveryNonce,
                RefreshAcknowledgementPending = value.RefreshAcknowledgementPending,
                MerchantId = value.MerchantId,
                MerchantName = value.MerchantName,
                StaffRole = value.StaffRole
            };
        }

        /// <summary>
        /// A null on either side counts as different. Both tokens are compared ordinally.
        /// </summary>
        private static bool SameTokenPair(SessionTokens left, SessionTokens right) {
            return left != null && right != null
                && String.Equals(
                    left.AccessToken,
                    right.AccessToken,
                    StringComparison.Ordinal
                )
                && String.Equals(
                    left.RefreshToken,
                    right.RefreshToken,
                    StringComparison.Ordinal
                );
        }

        /// <summary>
        /// Same status and code as the check in EnsureSessionAsync, with different text. It is used
        /// when a session changes or is rejected during work.
        /// </summary>
        private static ApiException LoginRequired() {
            return new ApiException(
                HttpStatusCode.Unauthorized,
                40100,
                "login_required",
                "登录已失效，请重新登录"
            );
        }

        /// <summary>
        /// Immutable pairing of an epoch value and the tokens read with it. Later checks compare
        /// both against the store.
        /// </summary>
        private sealed class AuthSnapshot {
            public AuthSnapshot(long epoch, SessionTokens tokens) {
                Epoch = epoch;
                Tokens = tokens;
            }

            public long Epoch { get; private set; }
            public SessionTokens Tokens { get; private set; }
        }

        /// <summary>
        /// Interlocked.Exchange clears the owner on the first Dispose, so a second Dispose does not
        /// decrement the count again.
        /// </summary>
        private sealed class OperationLease : IDisposable {
            private MerchantApiClient owner;

            public OperationLease(MerchantApiClient owner) {
                this.owner = owner;
            }

            public void Dispose() {
                MerchantApiClient current = Interlocked.Exchange(ref owner, null);
                if (current != null) {
                    current.ExitOperation();
                }
            }
        }

        /// <summary>
        /// Refuses new work after Dispose. The first lease resets the idle event so Dispose will
        /// wait for it.
        /// </summary>
        private IDisposable EnterOperation() {
            lock (lifecycleGate) {
                if (disposed) {
                    throw new ObjectDisposedException(GetType().FullName);
                }
                if (activeOperations == 0) {
                    operationsIdle.Reset();
                }
                activeOperations++;
                return new OperationLease(this);
            }
        }

        /// <summary>
        /// Sets the idle event when the last lease returns, which releases a waiting Dispose.
        /// </summary>
        private void ExitOperation() {
            lock (lifecycleGate) {
                activeOperations--;
                if (activeOperations == 0) {
                    operationsIdle.Set();
                }
            }
        }

        private void ThrowIfDisposed() {
            lock (lifecycleGate) {
                if (disposed) {
                    throw new ObjectDisposedException(GetType().FullName);
                }
            }
        }
    }
}
