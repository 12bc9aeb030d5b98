using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using EvviRa.MerchantApiStub;
using EvviRa.MerchantTerminal.Contracts;
using EvviRa.MerchantTerminal.Networking;
using EvviRa.MerchantTerminal.Serialization;

namespace EvviRa.MerchantTerminal.Tests;

/// <summary>The merchant API stand-in on a free loopback port, with a MerchantApiClient joined to it as Program.cs joins it.</summary>
internal sealed class StubApi : IDisposable
{
    public const string DeviceId = "test-terminal-device-0001";
    /// <summary>
    /// Used only for the /stub control and state calls, so the client under test keeps its own
    /// handler and session tokens.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient();

    public StubApi(ISessionTokenStore? tokens = null)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Server.Start(port);
        BaseUri = new Uri("http://127.0.0.1:" + port + "/");
        // Without a store from the caller, the tokens live in memory and are gone when this
        // instance is disposed.
        Tokens = tokens ?? new MemoryTokenStore();
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            CheckCertificateRevocationList = true,
            UseCookies = false
        };
        Api = new MerchantApiClient(BaseUri, handler, Tokens, new EndpointCatalog());
    }

    public MerchantApiStubServer Server { get; } = new MerchantApiStubServer();
    public Uri BaseUri { get; }
    public ISessionTokenStore Tokens { get; }
    public MerchantApiClient Api { get; }

    public async Task<long> ConfirmLoginAsync(string code, string role = "owner") =>
        (await PostAsync("/stub/logins/confirm", JsonCodec.SerializeToString(new StubConfirmRequest { Code = code, Role = role }))).UserId;

    /// <summary>QR login through the client: create, confirm as the mini-program would, poll and save the tokens.</summary>
    public async Task<SessionTokens> LoginAsync(string role = "owner")
    {
        DeviceLoginSession session = await Api.CreateDeviceLoginAsync(DeviceId, "测试终端", CancellationToken.None);
        await ConfirmLoginAsync(session.Code!, role);
        // Whatever the store holds after SaveLoginResult is what LoginAsync returns.
        Api.SaveLoginResult(await Api.PollDeviceLoginAsync(session.PollToken!, DeviceId, CancellationToken.None));
        return Tokens.Load();
    }

    /// <summary>
    /// Without an order, it places one item (quantity 2 at unit price 1800) with packaging fee 100
    /// and delivery fee 300 and returns the new order's id.
    /// </summary>
    public async Task<long> PlaceOrderAsync(StubOrderRequest? order = null) =>
        (await PostAsync("/stub/orders", JsonCodec.SerializeToString(order ?? new StubOrderRequest
        {
            Items = new List<StubOrderItem> { new StubOrderItem { Name = "牛肉面", Quantity = 2, UnitPrice = 1800, SpecsText = "微辣" } },
            PackagingFee = 100, DeliveryFee = 300, Address = "上海市徐汇区漕溪北路88号", CustomerName = "张三", CustomerPhone = "13800000000"
        }))).OrderId;

    public Task SetProtocolAsync(string mode) => PostAsync("/stub/protocol", JsonCodec.SerializeToString(new StubProtocolRequest { Mode = mode }));
    /// <summary>
    /// The action is appended as the last path segment, so "cancel" for order 5 posts to
    /// /stub/orders/5/cancel.
    /// </summary>
    public Task CustomerActsAsync(long orderId, string action) => PostAsync("/stub/orders/" + orderId + "/" + action, "{}");
    public Task RevokeSessionsAsync() => PostAsync("/stub/sessions/revoke", "{}");
    /// <summary>
    /// The device id names this terminal, and the result carries the AttemptId that tests use to
    /// look the attempt up later.
    /// </summary>
    public Task<StubResult> MarkOrderPrintUnknownAsync(long orderId) =>
        PostAsync("/stub/orders/" + orderId + "/print-unknown", JsonCodec.SerializeToString(new StubPrintUnknownRequest { DeviceId = DeviceId }));

    public async Task<StubState> StateAsync() =>
        JsonCodec.Deserialize<StubState>(await Http.GetByteArrayAsync(new Uri(BaseUri, "stub/state")));

    public void Dispose()
    {
        Api.Dispose();
        Server.Dispose();
    }

    private async Task<StubResult> PostAsync(string path, string json)
    {
        using HttpResponseMessage response = await Http.PostAsync(new Uri(BaseUri, path.TrimStart('/')), new StringContent(json, Encoding.UTF8, "application/json"));
        byte[] body = await response.Content.ReadAsByteArrayAsync();
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(path + ": " + Encoding.UTF8.GetString(body));
        return JsonCodec.Deserialize<StubResult>(body);
    }

    /// <summary>
    /// Holds one SessionTokens in a field; Clear resets it to null, so Load returns null until the
    /// next Save.
    /// </summary>
    private sealed class MemoryTokenStore : ISessionTokenStore
    {
        private SessionTokens? tokens;
        public SessionTokens Load() => tokens!;
        public void Save(SessionTokens value) => tokens = value;
        public void Clear() => tokens = null;
    }
}
