/*
 * Checks how MerchantApiClient turns responses into ApiException. Answer returns one fixed body
 * and status to every request, always with a seven-second Retry-After header, and NoTokens
 * supplies no session.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using EvviRa.MerchantTerminal.Contracts;
using EvviRa.MerchantTerminal.Networking;
using Xunit;

namespace EvviRa.MerchantTerminal.Tests.Core;

public class MerchantApiClientEnvelopeTests
{
    internal sealed class Answer(string json, HttpStatusCode status = HttpStatusCode.OK) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json"), Headers = { RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(7)) } });
    }

    internal sealed class NoTokens : ISessionTokenStore
    {
        /// <summary>
        /// Load gives null, so no stored session is available to the client.
        /// </summary>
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

    [Fact]
    public async Task ErrorStatusWithEmptyBodyKeepsItsStatusAndRetryAfter()
    {
        using var api = new MerchantApiClient(new Uri("https://api.terminal-service.example"),
            new Answer("", (HttpStatusCode)429), new NoTokens(), new EndpointCatalog());
        var error = await Assert.ThrowsAsync<ApiException>(() =>
            api.CreateDeviceLoginAsync("windows-0123456789abcdef0123456789abcdef", "till", CancellationToken.None));
        Assert.Equal((HttpStatusCode)429, error.StatusCode);
        Assert.Equal(7, error.RetryAfterSeconds);
    }
}
