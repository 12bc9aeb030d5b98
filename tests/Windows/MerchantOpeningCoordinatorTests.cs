using EvviRa.MerchantTerminal.Contracts;
using EvviRa.MerchantTerminal.Networking;
using EvviRa.MerchantTerminal.Persistence;
using EvviRa.MerchantTerminal.Windows.Diagnostics;
using EvviRa.MerchantTerminal.Windows.Runtime;
using Xunit;

namespace EvviRa.MerchantTerminal.Tests.Windows;

public class MerchantOpeningCoordinatorTests
{
    [Fact]
    public async Task OpeningCommandIsKeptUntilItsReceiptConfirmsIt()
    {
        string dir = Path.Combine(Path.GetTempPath(), "win-opening-" + Guid.NewGuid().ToString("N"));
        using var stub = new StubApi();
        SessionTokens session = await stub.LoginAsync();
        using var diagnostics = new DiagnosticStore(Path.Combine(dir, "diagnostics.log"));
        // Named by user and merchant beside the diagnostics log; the asserts read this same file
        // to see whether Read cleared Pending.
        var store = new AtomicJsonStore<MerchantOpeningIntent>(Path.Combine(dir, "diagnostics.log.opening", session.UserId + "-" + session.MerchantId + ".json"));
        // Commands are built with the server's current business date.
        string businessDate = (await stub.Api.GetMerchantStatusAsync(session, CancellationToken.None)).BusinessDate;
        // Each command gets a fresh OperationKey, so the server can tell commands apart by their
        // key.
        UpdateMerchantStatusRequest Command(bool open) => new() { IsOpen = open, OperationKey = Guid.NewGuid().ToString("D"), BusinessDate = businessDate };
        // Writes an intent as if the command had been sent and its answer never came.
        void Pending(UpdateMerchantStatusRequest command) => store.Save(new MerchantOpeningIntent { UserId = session.UserId, MerchantId = session.MerchantId, Pending = true, Command = command });

        // A close that reached the server while its answer was lost is confirmed by its receipt after a restart.
        var close = Command(false);
        Pending(close);
        // The close is applied on the server directly, so only its receipt can show it arrived.
        await stub.Api.SetMerchantOpeningCommandAsync(close, session, CancellationToken.None);
        var opening = new MerchantOpeningCoordinator(stub.Api, stub.Tokens, diagnostics);
        Assert.False((await opening.Read(CancellationToken.None)).IsOpen);
        Assert.True(opening.RecoveredOnLastRead);
        Assert.False(store.LoadOrCreate().Pending);

        // A command the server says it never applied is dropped.
        Pending(Command(true));
        opening = new MerchantOpeningCoordinator(stub.Api, stub.Tokens, diagnostics);
        // The open was never sent, so the shop stays closed and nothing counts as recovered.
        Assert.False((await opening.Read(CancellationToken.None)).IsOpen);
        Assert.False(opening.RecoveredOnLastRead);
        Assert.False(store.LoadOrCreate().Pending);

        // While the receipt cannot be read, the command stays.
        Pending(Command(false));
        // Revoking the sessions makes the receipt check fail with an ApiException.
        await stub.RevokeSessionsAsync();
        await Assert.ThrowsAsync<ApiException>(() => new MerchantOpeningCoordinator(stub.Api, stub.Tokens, diagnostics).Read(CancellationToken.None));
        Assert.True(store.LoadOrCreate().Pending);
        Directory.Delete(dir, true);
    }
}
