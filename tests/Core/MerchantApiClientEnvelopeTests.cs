using System.Net;
using System.Net.Http;
using System.Text;
using EvviRa.MerchantTerminal.Contracts;
using EvviRa.MerchantTerminal.Networking;
using Xunit;

namespace EvviRa.MerchantTerminal.Tests.Core;

public class MerchantApiClientEnvelopeTests
{
    sealed class Answer(string json) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
    }

    sealed class NoTokens : ISessionTokenStore
    {
        public SessionTokens Load() => null!;
        public void Save(SessionTokens tokens) { }
        public void Clear() { }
    }

    [Fact]
    public async Task NonZeroCodeInSuccessfulAnswerBecomesApiException()
    {
        using var api = new MerchantApiClient(new Uri("https://api.terminal-service.example"),
            new Answer("{\"code\":42901,\"message\":\"busy\",\"data\":null}"), new NoTokens(), new EndpointCatalog());
        var error = await Assert.ThrowsAsync<ApiException>(() =>
            api.CreateDeviceLoginAsync("windows-0123456789abcdef0123456789abcdef", "till", CancellationToken.None));
        Assert.Equal(42901, error.ApiCode);
        Assert.Equal(HttpStatusCode.OK, error.StatusCode);
    }
}
