// Stands in for the EvviRa merchant API (https://api.terminal-service.example) on 127.0.0.1: it answers every
// call of MerchantApiClient from state kept in memory, and takes the merchant mini-program's and the customers'
// actions as /stub/ calls on the same port.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using EvviRa.MerchantTerminal.Contracts;
using EvviRa.MerchantTerminal.Diagnostics;
using EvviRa.MerchantTerminal.Networking;
using EvviRa.MerchantTerminal.Printing;
using EvviRa.MerchantTerminal.Serialization;
using QRCoder;

namespace EvviRa.MerchantApiStub;

public sealed class MerchantApiStubServer : IDisposable
{
    public const long MerchantId = 88;
    public const string MerchantName = "好邻生活示范店";
    private static readonly Dictionary<string, long> Users = new() { ["owner"] = 1001, ["manager"] = 1002, ["cashier"] = 1003 };
    private readonly object gate = new object();
    private readonly HttpListener listener = new HttpListener();
    private readonly Random random = new Random();
    private readonly Dictionary<string, long> sequences = new();
    private readonly List<StubLogin> logins = new();
    private readonly List<StubSession> sessions = new();
    private readonly List<MerchantOrder> orders = new();
    private readonly Dictionary<long, long> versions = new();
    private readonly List<StubEvent> events = new();
    private readonly List<StubIntent> intents = new();
    private readonly List<StubAttempt> attempts = new();
    private readonly List<StubManualRequest> manualRequests = new();
    private readonly List<StubDiagnostic> diagnostics = new();
    private readonly Dictionary<string, MerchantOpeningReceipt> operations = new();
    private string protocol = "legacy", cutoverAt, manualUntil;
    private bool isOpen = true;
    private bool? manualOpen;
    private long eventVersion = 1;
    private BusinessHoursResult hours = new BusinessHoursResult
    {
        Hours = Enumerable.Range(0, 7).Select(day => new BusinessHour { Id = day + 1, DayOfWeek = day, OpenTime = "09:00", CloseTime = "21:00" }).ToList()
    };
    private OrderAutomationConfig automation = new OrderAutomationConfig { AutoStartPreparationDelaySeconds = 300 };

    public TimeSpan AccessTokenLifetime { get; set; } = TimeSpan.FromMinutes(15);
    public TimeSpan LoginLifetime { get; set; } = TimeSpan.FromMinutes(5);
    public TimeSpan PrintLease { get; set; } = TimeSpan.FromMinutes(2);

    public void Start(int port)
    {
        listener.Prefixes.Add("http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/");
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(context));
            }
        }) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        try { listener.Stop(); listener.Close(); } catch (ObjectDisposedException) { }
    }

    private void Serve(HttpListenerContext context)
    {
        Reply reply;
        try
        {
            var body = new MemoryStream();
            context.Request.InputStream.CopyTo(body);
            var call = new Call
            {
                Method = context.Request.HttpMethod, Path = context.Request.Url.AbsolutePath,
                Query = context.Request.QueryString, Headers = context.Request.Headers, Body = body.ToArray()
            };
            lock (gate)
            {
                Sweep();
                reply = Route(call);
            }
        }
        catch (StubError error) { reply = error.Reply; }
        catch (Exception error) { reply = Fail(500, 50000, error.GetType().Name + ": " + error.Message).Reply; }
        try
        {
            HttpListenerResponse response = context.Response;
            response.StatusCode = reply.Status;
            response.ContentType = "application/json; charset=utf-8";
            if (reply.Rejection != null) response.Headers.Add("X-EvviRa-Auth-Rejected", reply.Rejection);
            byte[] bytes = Encoding.UTF8.GetBytes(reply.Body);
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
        catch (Exception) { }
    }

    private Reply Route(Call c)
    {
        if (c.Path.StartsWith("/stub/", StringComparison.Ordinal)) return StubRoute(c);
        if (c.Is("POST", "/v1/auth/merchant-device-login/sessions")) return CreateLogin(c.Read<CreateDeviceLoginRequest>());
        if (c.Is("POST", "/v1/auth/merchant-device-login/poll")) return PollLogin(c.Read<PollDeviceLoginRequest>());
        if (c.Is("POST", "/v1/auth/refresh")) return Refresh(c.Read<RefreshTokenRequest>());
        if (c.Is("GET", "/v1/logs/runtime/capabilities"))
            return Ok(new RuntimeDiagnosticCapabilities
            {
                Revision = RuntimeDiagnosticValidator.LocalSchemaRevision,
                Schemas = new() { ["client_runtime_v1"] = new RuntimeDiagnosticSchemaCapability { Revision = RuntimeDiagnosticValidator.LocalSchemaRevision } }
            });
        if (c.Is("POST", "/v1/logs/runtime/anonymous")) return Diagnostic(c, null);
        if (c.Is("POST", "/v1/logs/error")) return Diagnostic(c, Auth(c));
        StubSession s = Auth(c);
        if (c.Is("PUT", "/v1/merchant/terminal/session/refresh-acknowledgement"))
        {
            s.PreviousRefresh = null;
            return Ok(new EmptyResult { Status = "acknowledged" });
        }
        if (c.Is("GET", "/v1/merchant/order-events")) return EventPage(c);
        if (c.Is("POST", "/v1/merchant/order-events/([^/]+)/delivery-ack")) return DeliveryAck(Uri.UnescapeDataString(c.M.Groups[1].Value), c.Read<DeviceDeliveryAckRequest>());
        if (c.Is("GET", "/v1/merchant/orders"))
        {
            string status = c.Query["status"];
            var list = orders.Where(o => status == null || o.Status == status).OrderByDescending(o => o.Id).ToList();
            return Ok(new MerchantOrderList { Orders = list.Take(Limit(c.Query["page_size"], 50)).ToList(), Total = list.Count, PageId = 1, PageSize = Limit(c.Query["page_size"], 50) });
        }
        if (c.Is("GET", "/v1/merchant/terminal/orders/active"))
        {
            long after = long.Parse(c.Query["after_id"] ?? "0", CultureInfo.InvariantCulture);
            int limit = Limit(c.Query["limit"], 100);
            var rest = orders.Where(o => Active(o) && o.Id > after).OrderBy(o => o.Id).ToList();
            var page = rest.Take(limit).ToList();
            return Ok(new MerchantTerminalActiveOrderPage { Orders = page, HasMore = rest.Count > limit, NextAfterId = rest.Count > limit ? page.Last().Id : null });
        }
        if (c.Is("GET", "/v1/merchant/terminal/orders/recent"))
            return Ok(new MerchantTerminalRecentOrderList
            {
                Limit = 50,
                Orders = orders.Where(o => o.Status == "completed" || o.Status == "cancelled")
                    .OrderByDescending(o => o.CreatedAt, StringComparer.Ordinal).ThenByDescending(o => o.Id).Take(50).ToList()
            });
        if (c.Is("GET", @"/v1/merchant/orders/(\d+)")) return Ok(Order(c.Id(1)));
        if (c.Is("GET", @"/v1/merchant/orders/(\d+)/contacts"))
        {
            Contact customer = Order(c.Id(1)).Contacts?.Customer;
            return Ok(new MerchantOrderContactsResult { OrderId = c.Id(1), Customer = new Contact { Name = customer?.Name ?? "", Phone = customer?.Phone ?? "" } });
        }
        if (c.Is("POST", @"/v1/merchant/orders/(\d+)/attention-ack")) return AttentionAck(Order(c.Id(1)));
        if (c.Is("POST", @"/v1/merchant/orders/(\d+)/(accept|preparing|ready|complete)")) return Ok(Advance(Order(c.Id(1)), c.M.Groups[2].Value));
        if (c.Is("GET", "/v1/merchants/me/status")) return Ok(Status(s));
        if (c.Is("PATCH", "/v1/merchants/me/status")) return Ok(SetStatus(s, c.Read<UpdateMerchantStatusRequest>()));
        if (c.Is("GET", "/v1/merchants/me/content-operations/([0-9a-f-]+)"))
            return operations.TryGetValue(c.M.Groups[1].Value, out var receipt) ? Ok(receipt)
                : throw Fail(404, 40400, "operation not found", null, ",\"data\":{\"result\":\"rejected\",\"outcome\":\"not_applied\"}");
        if (c.Is("GET", "/v1/merchants/me/business-hours")) return Ok(hours);
        if (c.Is("PUT", "/v1/merchants/me/business-hours"))
        {
            Manager(s);
            var request = c.Read<UpdateBusinessHoursRequest>();
            if (request.Hours == null || request.Hours.Any(h => h == null || h.DayOfWeek < 0 || h.DayOfWeek > 6 || !Regex.IsMatch(h.OpenTime ?? "", "^[0-2][0-9]:[0-5][0-9]$") || !Regex.IsMatch(h.CloseTime ?? "", "^[0-2][0-9]:[0-5][0-9]$")))
                throw Fail(422, 42200, "business hours are invalid");
            for (int index = 0; index < request.Hours.Count; index++) request.Hours[index].Id = index + 1;
            hours = new BusinessHoursResult { Hours = request.Hours, AutoOpenByBusinessHours = request.AutoOpenByBusinessHours };
            return Ok(hours);
        }
        if (c.Is("GET", "/v1/merchant/display-config")) return Ok(automation);
        if (c.Is("PUT", "/v1/merchant/display-config"))
        {
            Manager(s);
            var request = c.Read<UpdateOrderAutomationRequest>();
            if (request.AutoStartPreparationDelaySeconds < 0 || request.AutoStartPreparationDelaySeconds > 3600) throw Fail(422, 42200, "delay is invalid");
            automation = new OrderAutomationConfig { AutoAcceptPaidOrders = request.AutoAcceptPaidOrders, AutoStartPreparationEnabled = request.AutoStartPreparationEnabled, AutoStartPreparationDelaySeconds = request.AutoStartPreparationDelaySeconds };
            return Ok(automation);
        }
        if (c.Is("GET", "/v1/merchant/print-intents")) return IntentPage(Device(c.Query["device_id"]), Limit(c.Query["limit"], 20));
        if (c.Is("POST", @"/v1/merchant/print-intents/(\d+)/claim")) return Claim(Intent(c.Id(1)), c.Read<ClaimPrintIntentRequest>());
        if (c.Is("POST", @"/v1/merchant/print-intents/(\d+)/attempts/(\d+)/output-started"))
        {
            var request = c.Read<StartPrintAttemptRequest>();
            return OutputStarted(Fenced(c.Id(1), c.Id(2), request.ClaimToken, request.ClaimEpoch));
        }
        if (c.Is("POST", @"/v1/merchant/print-intents/(\d+)/attempts/(\d+)/result"))
        {
            var request = c.Read<ReportPrintAttemptRequest>();
            return Report(Fenced(c.Id(1), c.Id(2), request.ClaimToken, request.ClaimEpoch), request);
        }
        if (c.Is("POST", @"/v1/merchant/print-intents/(\d+)/attempts/(\d+)/resolution"))
        {
            var request = c.Read<ResolvePrintAttemptRequest>();
            StubAttempt a = attempts.FirstOrDefault(x => x.Id == c.Id(2) && x.IntentId == c.Id(1) && x.DeviceId == request.DeviceId);
            return Ok(Resolve(a, request.Resolution));
        }
        if (c.Is("GET", "/v1/merchant/print-attempts"))
        {
            string device = Device(c.Query["device_id"]);
            return Ok(new RecoverablePrintAttemptPage
            {
                Items = attempts.Where(a => a.DeviceId == device && (a.State == "claimed" || a.State == "output_started" || (a.State == "unknown" && a.Resolution == null)))
                    .OrderBy(a => a.Id).Take(Limit(c.Query["limit"], 20)).Select(a => new RecoverablePrintAttempt
                    {
                        IntentId = a.IntentId, AttemptId = a.Id, OrderId = Intent(a.IntentId).OrderId, Purpose = Intent(a.IntentId).Purpose, State = a.State,
                        ClaimEpoch = a.ClaimEpoch, LeaseExpiresAt = a.LeaseExpiresAt, OutputStartedAt = a.State == "claimed" ? null : a.OutputStartedAt
                    }).ToList()
            });
        }
        if (c.Is("GET", @"/v1/merchant/print-attempts/(\d+)")) return Ok(AttemptStatus(DeviceAttempt(c.Id(1), c.Query["device_id"])));
        if (c.Is("POST", @"/v1/merchant/print-attempts/(\d+)/recovery")) return Recover(DeviceAttempt(c.Id(1), c.Read<RecoverPrintAttemptRequest>().DeviceId));
        if (c.Is("GET", "/v1/merchant/print-unknown-attempts"))
            return Ok(new MerchantUnknownPrintAttemptPage
            {
                Items = attempts.Where(a => a.State == "unknown" && a.Resolution == null)
                    .OrderBy(a => a.UnknownAt, StringComparer.Ordinal).ThenBy(a => a.Id).Take(Limit(c.Query["limit"], 50)).Select(a => new MerchantUnknownPrintAttempt
                    {
                        AttemptId = a.Id, IntentId = a.IntentId, OrderId = Intent(a.IntentId).OrderId, OrderNo = Order(Intent(a.IntentId).OrderId).OrderNo,
                        Purpose = Intent(a.IntentId).Purpose, Route = "local", LocalExecutorKind = "windows_spooler", OutputStartedAt = a.OutputStartedAt, UnknownAt = a.UnknownAt
                    }).ToList()
            });
        if (c.Is("POST", @"/v1/merchant/print-unknown-attempts/(\d+)/resolution"))
        {
            Manager(s);
            return Ok(Resolve(attempts.FirstOrDefault(a => a.Id == c.Id(1)), c.Read<ResolveMerchantUnknownPrintAttemptRequest>().Resolution));
        }
        if (c.Is("GET", @"/v1/merchant/orders/(\d+)/print-intents"))
        {
            Order(c.Id(1));
            return Ok(new ManualPrintSourcePage
            {
                Items = intents.Where(i => i.OrderId == c.Id(1) && i.OriginalIntentId == null
                        && (i.State == "submitted" || i.State == "confirmed" || i.State == "unknown" || i.State == "failed_preflight" || (i.State == "cancelled" && i.TerminationReason != null)))
                    .OrderBy(i => i.CreatedAt, StringComparer.Ordinal).ThenBy(i => i.Id).Take(50).Select(i => new ManualPrintSource
                    {
                        OriginalIntentId = i.Id, Purpose = i.Purpose, TargetRoute = "local", TargetName = "本机 Windows 打印机",
                        State = i.State, TerminationReason = i.TerminationReason, CreatedAt = i.CreatedAt
                    }).ToList()
            });
        }
        if (c.Is("POST", @"/v1/merchant/orders/(\d+)/print-intents")) return ManualPrint(Order(c.Id(1)), c.Headers["Idempotency-Key"], c.Read<CreateManualPrintIntentRequest>());
        if (c.Is("POST", @"/v1/merchant/orders/(\d+)/print-jobs")) throw Fail(422, 42244, "the shop has no cloud printer");
        if (c.Is("GET", @"/v1/merchant/print-requests/(\d+)"))
        {
            StubManualRequest request = manualRequests.FirstOrDefault(m => m.Id == c.Id(1) && m.DeviceId == c.Query["device_id"]) ?? throw Fail(404, 40464, "print request not found");
            return Ok(ManualResult(request, false));
        }
        throw Fail(404, 40400, "no such endpoint: " + c.Method + " " + c.Path);
    }

    private Reply StubRoute(Call c)
    {
        if (c.Is("POST", "/stub/logins/confirm"))
        {
            var request = c.Read<StubConfirmRequest>();
            return Plain(new StubResult { UserId = ConfirmLogin(request.Code, request.Role) });
        }
        if (c.Is("POST", "/stub/orders")) return Plain(new StubResult { OrderId = PlaceOrder(c.Read<StubOrderRequest>()) });
        if (c.Is("POST", @"/stub/orders/(\d+)/(urge|cancel-request|cancel)"))
        {
            string action = c.M.Groups[2].Value;
            if (action == "urge") Urge(c.Id(1)); else if (action == "cancel") Cancel(c.Id(1)); else RequestCancel(c.Id(1));
            return Plain(new StubResult { OrderId = c.Id(1), Status = Order(c.Id(1)).Status });
        }
        if (c.Is("POST", "/stub/protocol"))
        {
            SetProtocol(c.Read<StubProtocolRequest>().Mode);
            return Plain(new StubResult { Status = protocol });
        }
        if (c.Is("POST", "/stub/sessions/revoke"))
        {
            RevokeSessions();
            return Plain(new StubResult());
        }
        if (c.Is("POST", @"/stub/print-attempts/(\d+)/unknown"))
            return Plain(MarkUnknown(attempts.FirstOrDefault(a => a.Id == c.Id(1)) ?? throw Fail(404, 40464, "print attempt not found")));
        if (c.Is("POST", @"/stub/orders/(\d+)/print-unknown")) return Plain(MarkUnknown(OrderAttempt(Order(c.Id(1)), c.Read<StubPrintUnknownRequest>().DeviceId)));
        if (c.Is("GET", "/stub/state")) return new Reply { Body = StateJson() };
        throw Fail(404, 40400, "no such stand-in call: " + c.Method + " " + c.Path);
    }

    public long ConfirmLogin(string code, string role)
    {
        lock (gate)
        {
            StubLogin login = logins.FirstOrDefault(l => l.Code == code && l.Status == "pending" && When(l.ExpiresAt) > DateTime.UtcNow)
                ?? throw Fail(404, 40454, "no pending login with code " + code);
            if (role == null || !Users.ContainsKey(role)) throw Fail(422, 42200, "role must be owner, manager or cashier");
            login.Role = role;
            login.Status = "confirmed";
            return Users[role];
        }
    }

    public long PlaceOrder(StubOrderRequest r)
    {
        lock (gate)
        {
            if (r.Items == null || r.Items.Count == 0 || r.Items.Any(i => i == null || string.IsNullOrWhiteSpace(i.Name) || i.Quantity <= 0 || i.UnitPrice < 0)
                || new[] { r.PackagingFee, r.DeliveryFee, r.DiscountAmount, r.VoucherAmount, r.DeliveryFeeDiscount }.Any(v => v < 0))
                throw Fail(422, 42200, "an order needs items with a name, a quantity and a price, and no negative amounts");
            long id = Next("order");
            string now = Iso(DateTime.UtcNow);
            var items = r.Items.Select((i, n) => new MerchantOrderItem { Id = id * 100 + n + 1, Name = i.Name, Quantity = i.Quantity, UnitPrice = i.UnitPrice, Subtotal = i.UnitPrice * i.Quantity, SpecsText = i.SpecsText }).ToList();
            long subtotal = items.Sum(i => i.Subtotal);
            long total = subtotal + r.PackagingFee + r.DeliveryFee - r.DiscountAmount - r.VoucherAmount - r.DeliveryFeeDiscount;
            if (total < 0) throw Fail(422, 42200, "discounts exceed the order amount");
            var order = new MerchantOrder
            {
                Id = id, OrderNo = "E" + DateTime.UtcNow.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + id.ToString("D6", CultureInfo.InvariantCulture),
                OrderType = r.OrderType ?? "takeout", Status = "paid", Subtotal = subtotal, DiscountAmount = r.DiscountAmount, VoucherAmount = r.VoucherAmount,
                DeliveryFee = r.DeliveryFee, DeliveryFeeDiscount = r.DeliveryFeeDiscount, PackagingFee = r.PackagingFee, TotalAmount = total,
                PickupCode = (100 + id).ToString(CultureInfo.InvariantCulture), Notes = r.Notes, CreatedAt = now, UpdatedAt = now, PaidAt = now,
                DeliveryAddress = r.Address, DeliveryAddressDisplay = r.Address, DeliveryAddressDisplayVerified = r.Address != null,
                Contacts = new MerchantOrderContacts { Customer = new Contact { Name = r.CustomerName ?? "", Phone = r.CustomerPhone ?? "" } }, Items = items
            };
            versions[id] = 1;
            Flags(order);
            orders.Add(order);
            AddEvent(order, "new_order", true);
            if (protocol == "intent_v1") AddIntent(id, "front_receipt", null, LiveDevice());
            if (automation.AutoAcceptPaidOrders)
            {
                Change(order, "accepted");
                AddEvent(order, "order_update", false);
            }
            return id;
        }
    }

    public void Urge(long orderId) => CustomerAction(orderId, "order_urge", null);
    public void RequestCancel(long orderId) => CustomerAction(orderId, "order_cancel_requested", null);
    public void Cancel(long orderId) => CustomerAction(orderId, "order_cancelled", "cancelled");

    private void CustomerAction(long orderId, string eventType, string status)
    {
        lock (gate)
        {
            MerchantOrder order = Order(orderId);
            if (!Active(order)) throw Fail(409, 40900, "order " + orderId + " is " + order.Status);
            if (status != null) Change(order, status);
            else if (eventType == "order_cancel_requested") { order.StatusHint = "cancel_requested"; versions[orderId]++; }
            if (status != null)
                foreach (StubIntent intent in intents.Where(i => i.OrderId == orderId && i.State == "pending")) intent.State = "cancelled";
            AddEvent(order, eventType, true);
        }
    }

    public void SetProtocol(string mode)
    {
        lock (gate)
        {
            if (mode != "legacy" && mode != "intent_v1") throw Fail(422, 42200, "mode must be legacy or intent_v1");
            if (mode == "intent_v1" && protocol != mode) cutoverAt = Iso(DateTime.UtcNow);
            if (mode == "legacy") cutoverAt = null;
            protocol = mode;
        }
    }

    public void RevokeSessions()
    {
        lock (gate) foreach (StubSession session in sessions) session.Revoked = true;
    }

    public string StateJson()
    {
        lock (gate)
        {
            Sweep();
            return JsonCodec.SerializeToString(new StubState
            {
                ProtocolMode = protocol, CutoverAt = cutoverAt, IsOpen = isOpen, Logins = logins, Sessions = sessions, Orders = orders, Events = events,
                Intents = intents, Attempts = attempts, ManualRequests = manualRequests, Diagnostics = diagnostics, BusinessHours = hours, Automation = automation
            });
        }
    }

    private Reply CreateLogin(CreateDeviceLoginRequest r)
    {
        if (string.IsNullOrWhiteSpace(r.DeviceId) || r.DeviceId.Length > 128) throw Fail(422, 42216, "device_id is required");
        string code;
        do code = random.Next(0, 100000000).ToString("D8", CultureInfo.InvariantCulture); while (logins.Any(l => l.Code == code));
        var login = new StubLogin { Code = code, PollToken = Hex(32), DeviceId = r.DeviceId, DeviceName = r.DeviceName, Status = "pending", ExpiresAt = Iso(DateTime.UtcNow + LoginLifetime) };
        logins.Add(login);
        Console.WriteLine("login code " + code + " for device " + r.DeviceId);
        byte[] png;
        using (var generator = new QRCodeGenerator())
        using (QRCodeData data = generator.CreateQrCode("evvira-merchant-login:" + code, QRCodeGenerator.ECCLevel.M))
            png = new PngByteQRCode(data).GetGraphic(6);
        return Ok(new DeviceLoginSession
        {
            Status = "pending", Code = code, PollToken = login.PollToken, ExpiresAt = login.ExpiresAt, ExpiresInSeconds = (long)LoginLifetime.TotalSeconds,
            PollIntervalSeconds = 2, DeviceName = r.DeviceName, QrCodeBase64 = Convert.ToBase64String(png)
        });
    }

    private Reply PollLogin(PollDeviceLoginRequest r)
    {
        StubLogin login = logins.FirstOrDefault(l => l.PollToken == r.PollToken) ?? throw Fail(404, 40454, "login not found");
        if (login.DeviceId != r.DeviceId) throw Fail(422, 42216, "login belongs to another device");
        if (login.Status == "consumed") throw Fail(409, 40992, "login already used");
        TimeSpan left = When(login.ExpiresAt) - DateTime.UtcNow;
        if (left <= TimeSpan.Zero) throw Fail(409, 40994, "login expired");
        if (login.Status == "pending")
            return Ok(new DeviceLoginPollResult { Status = "pending", ExpiresAt = login.ExpiresAt, ExpiresInSeconds = Math.Max(1, (long)Math.Ceiling(left.TotalSeconds)), PollIntervalSeconds = 2 });
        login.Status = "consumed";
        foreach (StubSession old in sessions.Where(x => x.DeviceId == login.DeviceId)) old.Revoked = true;
        var s = new StubSession { Id = Next("session"), UserId = Users[login.Role], Role = login.Role, DeviceId = login.DeviceId, DeviceName = login.DeviceName };
        Issue(s);
        sessions.Add(s);
        return Ok(new DeviceLoginPollResult
        {
            Status = "consumed", SessionId = s.Id, AccessToken = s.Access, AccessTokenExpiresAt = s.AccessExpiresAt, RefreshToken = s.Refresh, RefreshTokenExpiresAt = s.RefreshExpiresAt,
            User = new AuthenticatedUser { Id = s.UserId, Workbenches = new List<UserWorkbench> { new UserWorkbench { Id = "merchant-" + MerchantId, MerchantId = MerchantId, MerchantName = MerchantName, StaffRole = s.Role } } }
        });
    }

    private Reply Refresh(RefreshTokenRequest r)
    {
        StubSession s = sessions.FirstOrDefault(x => !x.Revoked && x.Refresh == r.RefreshToken && When(x.RefreshExpiresAt) > DateTime.UtcNow);
        if (s != null)
        {
            s.PreviousRefresh = s.Refresh;
            s.PreviousNonce = r.RecoveryNonce;
            Issue(s);
            s.RefreshCount++;
            s.PreviousResult = new RefreshTokenResult { SessionId = s.Id, AccessToken = s.Access, AccessTokenExpiresAt = s.AccessExpiresAt, RefreshToken = s.Refresh, RefreshTokenExpiresAt = s.RefreshExpiresAt };
            return Ok(s.PreviousResult);
        }
        s = sessions.FirstOrDefault(x => !x.Revoked && x.PreviousRefresh != null && x.PreviousRefresh == r.RefreshToken && x.PreviousNonce == r.RecoveryNonce);
        return s != null ? Ok(s.PreviousResult) : throw Fail(401, 40101, "refresh token is invalid", "invalid");
    }

    private void Issue(StubSession s)
    {
        s.Access = Hex(32);
        s.AccessExpiresAt = Iso(DateTime.UtcNow + AccessTokenLifetime);
        s.Refresh = Hex(32);
        s.RefreshExpiresAt = Iso(DateTime.UtcNow.AddDays(30));
    }

    private StubSession Auth(Call c)
    {
        string header = c.Headers["Authorization"];
        string token = header != null && header.StartsWith("Bearer ", StringComparison.Ordinal) ? header.Substring(7) : null;
        StubSession s = token == null ? null : sessions.FirstOrDefault(x => x.Access == token);
        if (s == null || s.Revoked) throw Fail(401, 40100, "session is invalid", "invalid");
        if (When(s.AccessExpiresAt) <= DateTime.UtcNow) throw Fail(401, 40100, "access token expired", "expired");
        return s;
    }

    private static void Manager(StubSession s)
    {
        if (s.Role == "cashier") throw Fail(403, 40300, "only the owner or a manager may do this");
    }

    private Reply Diagnostic(Call c, StubSession s)
    {
        var p = c.Read<DiagnosticPayload>();
        if (string.IsNullOrEmpty(p.EventId) || p.SourceUserId == null) throw Fail(422, 42200, "diagnostic owner is missing");
        if (p.SourceUserId.Value != (s == null ? 0 : s.UserId)) throw Fail(403, 403811, "diagnostic owner differs from the session");
        string hash = RuntimeDiagnosticOutbox.Hash(c.Body);
        StubDiagnostic known = diagnostics.FirstOrDefault(d => d.EventId == p.EventId);
        if (known != null && known.Receipt.PayloadHash != hash) throw Fail(409, 40900, "diagnostic event was received with another payload");
        if (known == null)
        {
            known = new StubDiagnostic { ReceiptId = Next("receipt"), EventId = p.EventId, SourceUserId = p.SourceUserId, Payload = Encoding.UTF8.GetString(c.Body) };
            known.Receipt = new RuntimeDiagnosticReceipt
            {
                Schema = "client_runtime_v1", EventId = p.EventId, Persisted = true, ReceiptId = known.ReceiptId, PayloadHash = hash,
                SourceState = p.SourceState, SourceUserId = p.SourceUserId.Value, MerchantId = p.MerchantId
            };
            diagnostics.Add(known);
        }
        return Ok(known.Receipt);
    }

    private Reply EventPage(Call c)
    {
        int limit = Limit(c.Query["limit"], 100);
        if (c.Query["after_id"] == null)
        {
            var pending = events.Where(e => e.Event.EventType == "new_order" && e.Event.RequiresAttention && !e.AttentionAcked && Active(Order(e.Event.OrderId))).Select(e => e.Event).ToList();
            return Ok(new MerchantOrderEventPage { Items = pending.Skip(Math.Max(0, pending.Count - limit)).ToList(), NextAfterId = events.Count == 0 ? 0 : events.Last().Event.Id, HasMore = false });
        }
        long after = long.Parse(c.Query["after_id"], CultureInfo.InvariantCulture);
        var rest = events.Where(e => e.Event.Id > after).Select(e => e.Event).ToList();
        var page = rest.Take(limit).ToList();
        return Ok(new MerchantOrderEventPage { Items = page, NextAfterId = page.Count == 0 ? after : page.Last().Id, HasMore = rest.Count > page.Count });
    }

    private Reply DeliveryAck(string eventId, DeviceDeliveryAckRequest r)
    {
        StubEvent e = events.FirstOrDefault(x => x.Event.EventId == eventId) ?? throw Fail(404, 40400, "event not found");
        if (string.IsNullOrWhiteSpace(r.DeviceId) || (r.Status != "received" && r.Status != "displayed")) throw Fail(422, 42200, "ack is invalid");
        string now = Iso(DateTime.UtcNow);
        if (!e.ReceivedAt.ContainsKey(r.DeviceId)) e.ReceivedAt[r.DeviceId] = now;
        if (r.Status == "displayed" && !e.DisplayedAt.ContainsKey(r.DeviceId)) e.DisplayedAt[r.DeviceId] = now;
        bool displayed = e.DisplayedAt.TryGetValue(r.DeviceId, out string displayedAt);
        return Ok(new DeviceDeliveryAckResult { EventId = eventId, Status = displayed ? "displayed" : "received", ReceivedAt = e.ReceivedAt[r.DeviceId], DisplayedAt = displayedAt });
    }

    private Reply AttentionAck(MerchantOrder order)
    {
        var attention = events.Where(e => e.Event.OrderId == order.Id && e.Event.RequiresAttention).ToList();
        if (attention.Count == 0) throw Fail(409, 40900, "order has nothing to acknowledge");
        bool fresh = attention.Any(e => !e.AttentionAcked);
        attention.ForEach(e => e.AttentionAcked = true);
        if (fresh) AddEvent(order, "attention_ack", false);
        return Ok(new AttentionAckResult { OrderId = order.Id, AcknowledgedEventCount = attention.Count });
    }

    private MerchantOrder Advance(MerchantOrder order, string action)
    {
        bool allowed = action switch
        {
            "accept" => order.Status == "paid",
            "preparing" => order.Status == "accepted",
            "ready" => order.Status == "accepted" || order.Status == "preparing",
            _ => order.Status == "ready"
        };
        if (!allowed) throw Fail(409, 40900, "an order that is " + order.Status + " cannot be moved by " + action);
        Change(order, action switch { "accept" => "accepted", "preparing" => "preparing", "ready" => "ready", _ => "completed" });
        if (order.Status == "completed")
            foreach (StubIntent intent in intents.Where(i => i.OrderId == order.Id && i.State == "pending"))
            {
                intent.State = "cancelled";
                intent.TerminationReason = "completed_before_output";
            }
        AddEvent(order, "order_update", false);
        return order;
    }

    private MerchantStatus Status(StubSession s)
    {
        var status = new MerchantStatus
        {
            MerchantId = MerchantId, BusinessDate = BusinessDate(), IsOpen = isOpen, AutoOpenByBusinessHours = hours.AutoOpenByBusinessHours,
            EventVersion = eventVersion.ToString(CultureInfo.InvariantCulture), CanManageOpenStatus = s.Role != "cashier"
        };
        status.ManualOverrideIsOpen = manualOpen;
        status.ManualOverrideUntil = manualUntil;
        status.AutoCloseAt = null;
        status.EffectiveCloseAt = null;
        return status;
    }

    private MerchantStatus SetStatus(StubSession s, UpdateMerchantStatusRequest r)
    {
        Manager(s);
        if (r.OperationKey == null || !operations.ContainsKey(r.OperationKey))
        {
            if (r.BusinessDate != null && r.BusinessDate != BusinessDate()) throw Fail(409, 4091102, "business date changed");
            isOpen = r.IsOpen;
            manualOpen = r.IsOpen;
            manualUntil = Iso(DateTime.UtcNow.AddHours(8).Date.AddDays(1).AddHours(-8));
            eventVersion++;
            if (r.OperationKey != null)
                operations[r.OperationKey] = new MerchantOpeningReceipt { OperationKey = r.OperationKey, Action = r.IsOpen ? "open" : "close", Saved = new MerchantOpeningSaved { OpenStatus = Status(s) } };
        }
        MerchantStatus result = Status(s);
        if (r.OperationKey != null)
        {
            result.OperationKey = r.OperationKey;
            result.Saved = operations[r.OperationKey].Saved;
        }
        return result;
    }

    private Reply IntentPage(string device, int limit)
    {
        if (protocol == "legacy") return Ok(new TerminalPrintIntentPage { ProtocolMode = "legacy", Items = new List<TerminalPrintIntent>() });
        foreach (StubIntent intent in intents.Where(i => i.DeviceId == null)) intent.DeviceId = device;
        return Ok(new TerminalPrintIntentPage
        {
            ProtocolMode = "intent_v1", CutoverAt = cutoverAt,
            Items = intents.Where(i => i.DeviceId == device && (i.State == "pending" || i.State == "claimed" || i.State == "output_started")).OrderBy(i => i.Id).Take(limit)
                .Select(i => new TerminalPrintIntent { Id = i.Id, OrderId = i.OrderId, IntentKey = i.IntentKey, OriginalIntentId = i.OriginalIntentId, Purpose = i.Purpose, State = i.State, CreatedAt = i.CreatedAt }).ToList()
        });
    }

    private Reply Claim(StubIntent intent, ClaimPrintIntentRequest r)
    {
        if (intent.DeviceId != null && intent.DeviceId != r.DeviceId) throw Fail(409, 40924, "intent is assigned to another terminal");
        StubAttempt current = attempts.LastOrDefault(a => a.IntentId == intent.Id);
        if (current == null || current.ClaimToken != r.ClaimToken || current.State != "claimed")
        {
            if (intent.State == "cancelled") throw Stopped(intent);
            if (intent.State != "pending") throw Fail(409, 40924, "intent is " + intent.State);
            current = NewAttempt(intent, r.DeviceId, r.ClaimToken);
        }
        return Ok(new ClaimPrintIntentResult { AttemptId = current.Id, ClaimEpoch = current.ClaimEpoch, LeaseExpiresAt = current.LeaseExpiresAt, State = "claimed" });
    }

    private StubAttempt NewAttempt(StubIntent intent, string device, string token)
    {
        var a = new StubAttempt
        {
            Id = Next("attempt"), IntentId = intent.Id, DeviceId = device, ClaimToken = token, ClaimEpoch = attempts.Count(x => x.IntentId == intent.Id) + 1,
            State = "claimed", LeaseExpiresAt = Iso(DateTime.UtcNow + PrintLease)
        };
        attempts.Add(a);
        intent.State = "claimed";
        intent.DeviceId = device;
        return a;
    }

    private StubAttempt OrderAttempt(MerchantOrder order, string device)
    {
        device = device ?? LiveDevice() ?? throw Fail(422, 42200, "device_id is required");
        StubIntent intent = intents.LastOrDefault(i => i.OrderId == order.Id && (i.DeviceId == null || i.DeviceId == device)
            && (i.State == "pending" || i.State == "claimed" || i.State == "output_started")) ?? AddIntent(order.Id, "front_receipt", null, device);
        return intent.State == "pending" ? NewAttempt(intent, device, Guid.NewGuid().ToString()) : attempts.Last(a => a.IntentId == intent.Id);
    }

    private StubResult MarkUnknown(StubAttempt a)
    {
        if (a.State != "claimed" && a.State != "output_started") throw Fail(409, 40922, "print attempt is " + a.State);
        StubIntent intent = Intent(a.IntentId);
        a.State = intent.State = "unknown";
        a.OutputStartedAt ??= Iso(DateTime.UtcNow);
        a.UnknownAt = a.ResolvedAt = Iso(DateTime.UtcNow);
        return new StubResult { OrderId = intent.OrderId, IntentId = intent.Id, AttemptId = a.Id, Status = a.State };
    }

    private string LiveDevice() => sessions.Where(x => !x.Revoked).OrderByDescending(x => x.Id).FirstOrDefault()?.DeviceId;

    private StubAttempt Fenced(long intentId, long attemptId, string token, long epoch)
    {
        StubAttempt a = attempts.FirstOrDefault(x => x.Id == attemptId && x.IntentId == intentId) ?? throw Fail(404, 40464, "print attempt not found");
        if (a.ClaimToken != token || a.ClaimEpoch != epoch) throw Fail(409, 40922, "print attempt is fenced");
        return a;
    }

    private Reply OutputStarted(StubAttempt a)
    {
        StubIntent intent = Intent(a.IntentId);
        MerchantOrder order = Order(intent.OrderId);
        string now = Iso(DateTime.UtcNow);
        if (a.State == "claimed" && !Active(order))
        {
            a.State = "expired";
            a.ResolvedAt = now;
            intent.State = "cancelled";
            intent.TerminationReason = order.Status == "completed" ? "completed_before_output" : null;
            throw Stopped(intent);
        }
        if (a.State == "claimed")
        {
            a.State = "output_started";
            a.OutputStartedAt = now;
            a.LeaseExpiresAt = Iso(DateTime.UtcNow + PrintLease);
            intent.State = "output_started";
        }
        else if (a.State != "output_started") throw Fail(409, 40922, "print attempt is " + a.State);
        OrderReceiptDocument receipt = ReceiptComposer.OrderDocument(order);
        a.DocumentHash = ReceiptDocumentHash.Compute(receipt);
        return Ok(new StartPrintAttemptResult { AttemptId = a.Id, ClaimEpoch = a.ClaimEpoch, State = "output_started", DocumentHash = a.DocumentHash, Receipt = receipt });
    }

    private Reply Report(StubAttempt a, ReportPrintAttemptRequest r)
    {
        a.ResultReports++;
        if (a.State == r.Result) return Ok(new ReportPrintAttemptResult { AttemptId = a.Id, State = a.State, IdempotentReplay = true });
        bool allowed = r.Result == "failed_preflight" ? a.State == "claimed" || a.State == "output_started"
            : (r.Result == "submitted" || r.Result == "unknown") && a.State == "output_started";
        if (!allowed) throw Fail(409, 40922, "print attempt is " + a.State);
        StubIntent intent = Intent(a.IntentId);
        string now = Iso(DateTime.UtcNow);
        a.State = intent.State = r.Result;
        a.ErrorCode = r.ErrorCode;
        if (r.Result == "submitted") a.SubmittedAt = now;
        else a.ResolvedAt = now;
        if (r.Result == "unknown") a.UnknownAt = now;
        return Ok(new ReportPrintAttemptResult { AttemptId = a.Id, State = a.State });
    }

    private ResolvePrintAttemptResult Resolve(StubAttempt a, string resolution)
    {
        if (a == null || (a.Resolution == null && a.State != "unknown")) throw Fail(404, 40464, "no unknown print attempt to resolve");
        if (resolution != "confirmed_printed" && resolution != "confirmed_not_printed") throw Fail(422, 42243, "resolution is invalid");
        bool replay = a.Resolution != null;
        StubIntent intent = Intent(a.IntentId);
        if (!replay)
        {
            string now = Iso(DateTime.UtcNow);
            a.Resolution = resolution;
            a.ResolvedAt = now;
            if (resolution == "confirmed_printed")
            {
                a.State = intent.State = "confirmed";
                a.SubmittedAt = a.ConfirmedAt = now;
                a.ResolutionOutcome = "confirmed_printed";
            }
            else
            {
                intent.State = "cancelled";
                MerchantOrder order = Order(intent.OrderId);
                a.ReplacementIntentId = Active(order) ? AddIntent(order.Id, intent.Purpose, intent.Id, a.DeviceId).Id : null;
                a.ResolutionOutcome = Active(order) ? "replacement_created" : "closed_cancelled_order";
            }
        }
        return new ResolvePrintAttemptResult
        {
            IntentId = a.IntentId, AttemptId = a.Id, Resolution = a.Resolution, OriginalIntentState = intent.State, ResolutionOutcome = a.ResolutionOutcome,
            ReplacementCreated = a.ReplacementIntentId != null, ReplacementIntentId = a.ReplacementIntentId, IdempotentReplay = replay
        };
    }

    private StubAttempt DeviceAttempt(long attemptId, string device) =>
        attempts.FirstOrDefault(a => a.Id == attemptId && a.DeviceId == device) ?? throw Fail(404, 40464, "print attempt not found");

    private string IntentStateFor(StubAttempt a)
    {
        StubIntent intent = Intent(a.IntentId);
        if (attempts.Last(x => x.IntentId == intent.Id) == a) return intent.State;
        return intent.State == "cancelled" ? "cancelled" : "pending";
    }

    private PrintAttemptStatus AttemptStatus(StubAttempt a)
    {
        StubIntent intent = Intent(a.IntentId);
        return new PrintAttemptStatus
        {
            AttemptId = a.Id, IntentId = intent.Id, OrderId = intent.OrderId, Purpose = intent.Purpose, AttemptState = a.State, IntentState = IntentStateFor(a),
            ClaimEpoch = a.ClaimEpoch, LeaseExpiresAt = a.LeaseExpiresAt, OutputStartedAt = a.OutputStartedAt, SubmittedAt = a.SubmittedAt, ConfirmedAt = a.ConfirmedAt,
            ResolvedAt = a.ResolvedAt, Resolution = a.Resolution, ResolutionOutcome = a.ResolutionOutcome, ReplacementIntentId = a.ReplacementIntentId
        };
    }

    private Reply Recover(StubAttempt a)
    {
        bool replay = a.Recovered;
        if (a.State == "claimed") throw Fail(409, 40921, "the print lease has not expired yet");
        if (a.State == "output_started")
        {
            a.State = Intent(a.IntentId).State = "unknown";
            a.UnknownAt = a.ResolvedAt = Iso(DateTime.UtcNow);
        }
        a.Recovered = true;
        if (a.State == "expired")
            return Ok(new RecoverPrintAttemptResult { AttemptId = a.Id, IntentId = a.IntentId, State = "expired", IntentState = IntentStateFor(a), LeaseExpiresAt = a.LeaseExpiresAt, IdempotentReplay = replay });
        if (a.State == "unknown" && a.Resolution == null)
            return Ok(new RecoverPrintAttemptResult { AttemptId = a.Id, IntentId = a.IntentId, State = "unknown", IntentState = "unknown", IdempotentReplay = replay });
        throw Fail(409, 40922, "print attempt is " + a.State);
    }

    private Reply ManualPrint(MerchantOrder order, string key, CreateManualPrintIntentRequest r)
    {
        if (string.IsNullOrEmpty(key) || string.IsNullOrWhiteSpace(r.DeviceId)) throw Fail(422, 42243, "Idempotency-Key and device_id are required");
        StubManualRequest request = manualRequests.FirstOrDefault(m => m.IdempotencyKey == key);
        if (request != null) return Ok(ManualResult(request, true));
        if (order.Status == "cancelled") throw Fail(409, 40923, "order is cancelled");
        StubIntent source = intents.FirstOrDefault(i => i.Id == r.OriginalIntentId && i.OrderId == order.Id) ?? throw Fail(422, 42243, "original intent is not a print of this order");
        StubIntent copy = AddIntent(order.Id, source.Purpose, source.Id, r.DeviceId);
        request = new StubManualRequest { Id = Next("request"), IdempotencyKey = key, OrderId = order.Id, DeviceId = r.DeviceId, IntentId = copy.Id };
        copy.IntentKey = "manual-" + request.Id + "-" + copy.Id;
        manualRequests.Add(request);
        return Ok(ManualResult(request, false));
    }

    private CreateManualPrintIntentResult ManualResult(StubManualRequest request, bool replay)
    {
        StubIntent intent = Intent(request.IntentId);
        return new CreateManualPrintIntentResult
        {
            RequestId = request.Id, TargetRoute = "local", IdempotentReplay = replay,
            Intents = new List<ManualPrintRequestIntent> { new ManualPrintRequestIntent { IntentId = intent.Id, OriginalIntentId = intent.OriginalIntentId.Value, Purpose = intent.Purpose, State = intent.State } }
        };
    }

    private void Sweep()
    {
        DateTime now = DateTime.UtcNow;
        foreach (StubAttempt a in attempts.Where(x => (x.State == "claimed" || x.State == "output_started") && When(x.LeaseExpiresAt) <= now))
        {
            StubIntent intent = Intent(a.IntentId);
            MerchantOrder order = Order(intent.OrderId);
            if (a.State == "claimed")
            {
                a.State = "expired";
                intent.State = Active(order) ? "pending" : "cancelled";
                if (order.Status == "completed") intent.TerminationReason = "completed_before_output";
            }
            else a.State = intent.State = "unknown";
            a.ResolvedAt = a.LeaseExpiresAt;
            if (a.State == "unknown") a.UnknownAt = a.LeaseExpiresAt;
        }
        if (automation.AutoStartPreparationEnabled)
            foreach (MerchantOrder order in orders.Where(o => o.Status == "accepted" && When(o.AcceptedAt).AddSeconds(automation.AutoStartPreparationDelaySeconds) <= now).ToList())
            {
                Change(order, "preparing");
                AddEvent(order, "order_update", false);
            }
    }

    private StubIntent AddIntent(long orderId, string purpose, long? originalIntentId, string device)
    {
        long id = Next("intent");
        var intent = new StubIntent
        {
            Id = id, OrderId = orderId, IntentKey = "order-" + orderId + "-" + purpose + "-" + id, OriginalIntentId = originalIntentId, Purpose = purpose,
            State = "pending", DeviceId = device, CreatedAt = Iso(DateTime.UtcNow)
        };
        intents.Add(intent);
        return intent;
    }

    private void AddEvent(MerchantOrder order, string type, bool attention)
    {
        long id = Next("event");
        events.Add(new StubEvent
        {
            Event = new MerchantOrderEventEnvelope
            {
                Id = id, EventId = "evt-" + id + "-" + type.Replace('_', '-'), EventType = type, OrderId = order.Id, OrderVersion = versions[order.Id],
                OccurredAt = type == "new_order" ? order.PaidAt : Iso(DateTime.UtcNow), RequiresAttention = attention
            }
        });
    }

    private void Change(MerchantOrder order, string status)
    {
        string now = Iso(DateTime.UtcNow);
        order.Status = status;
        order.UpdatedAt = now;
        if (status == "accepted") order.AcceptedAt = now;
        if (status == "preparing") order.PrepStartAt = now;
        versions[order.Id]++;
        Flags(order);
    }

    private static void Flags(MerchantOrder order)
    {
        order.CanAccept = order.Status == "paid";
        order.CanStartPreparation = order.Status == "accepted";
        order.CanMarkReady = order.Status == "accepted" || order.Status == "preparing";
        order.CanComplete = order.Status == "ready";
    }

    private static bool Active(MerchantOrder order) =>
        order.Status == "paid" || order.Status == "accepted" || order.Status == "preparing" || order.Status == "ready";

    private MerchantOrder Order(long id) => orders.FirstOrDefault(o => o.Id == id) ?? throw Fail(404, 40404, "order not found");

    private StubIntent Intent(long id) => intents.FirstOrDefault(i => i.Id == id) ?? throw Fail(404, 40923, "print intent not found");

    private static StubError Stopped(StubIntent intent) =>
        Fail(409, 40923, "print intent was stopped", null, ",\"stopped_intent_id\":" + intent.Id + ",\"stopped_intent_state\":\"cancelled\""
            + (intent.TerminationReason == null ? "" : ",\"termination_reason\":\"" + intent.TerminationReason + "\""));

    private static string Device(string device) =>
        string.IsNullOrWhiteSpace(device) || device.Length > 128 ? throw Fail(422, 42200, "device_id is required") : device;

    private long Next(string kind)
    {
        sequences.TryGetValue(kind, out long value);
        return sequences[kind] = value + 1;
    }

    private static int Limit(string value, int maximum) =>
        int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int limit) && limit >= 1 ? Math.Min(limit, maximum) : maximum;

    private static string BusinessDate() => DateTime.UtcNow.AddHours(8).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static string Iso(DateTime value) => value.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    private static DateTime When(string value) =>
        DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    private static string Hex(int bytes)
    {
        var buffer = new byte[bytes];
        using (var generator = RandomNumberGenerator.Create()) generator.GetBytes(buffer);
        return string.Concat(buffer.Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
    }

    private static Reply Ok<T>(T data) => new Reply { Body = "{\"code\":0,\"message\":\"ok\",\"data\":" + JsonCodec.SerializeToString(data) + "}" };

    private static Reply Plain<T>(T data) => new Reply { Body = JsonCodec.SerializeToString(data) };

    private static StubError Fail(int status, int code, string message, string rejection = null, string extra = null) =>
        new StubError(new Reply
        {
            Status = status, Rejection = rejection,
            Body = "{\"code\":" + code.ToString(CultureInfo.InvariantCulture) + ",\"message\":" + JsonCodec.SerializeToString(message) + extra + "}"
        });

    private sealed class Reply
    {
        public int Status = 200;
        public string Body, Rejection;
    }

    private sealed class StubError : Exception
    {
        public StubError(Reply reply) : base(reply.Body) { Reply = reply; }
        public Reply Reply { get; }
    }

    private sealed class Call
    {
        public string Method, Path;
        public NameValueCollection Query, Headers;
        public byte[] Body;
        public Match M;

        public bool Is(string method, string pattern)
        {
            if (Method != method) return false;
            M = Regex.Match(Path, "^" + pattern + "$");
            return M.Success;
        }

        public long Id(int group) => long.Parse(M.Groups[group].Value, CultureInfo.InvariantCulture);

        public T Read<T>() where T : class
        {
            try { return JsonCodec.Deserialize<T>(Body) ?? throw new InvalidDataException(); }
            catch (Exception) { throw Fail(422, 42200, "request body is not a valid " + typeof(T).Name); }
        }
    }
}
