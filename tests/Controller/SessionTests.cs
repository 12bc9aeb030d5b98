/*
 * Integration tests of the controller's session against the stub merchant API. They cover login, a
 * refused login for another store, event delivery with received and displayed acks, order status
 * moves, customer urges and cancellations, voluntary logout and revocation by the server. Each
 * test builds its own TerminalHarness, disposes it when done, and waits on snapshot conditions
 * because the session loops run in the background.
 */
using EvviRa.MerchantApiStub;
using EvviRa.MerchantTerminal.Contracts;
using Xunit;

namespace EvviRa.MerchantTerminal.Tests.Controller;

public class SessionTests
{
    [Fact]
    public async Task LoginStartsTheSessionLoops()
    {
        using var h = new TerminalHarness();
        await h.LoginAsync();
        Assert.True(h.Controller.IsLoggedIn);
        Assert.Equal(MerchantApiStubServer.MerchantId, h.Controller.StateSnapshot.MerchantId);
        // A set LastSuccessUtc shows that a request succeeded after login, not just the login
        // itself.
        await TerminalHarness.WaitUntilAsync(() => Task.FromResult(h.Controller.Connection.LastSuccessUtc is not null));
    }

    [Fact]
    public async Task RefusedLoginOfAnotherStoreKeepsTheSessionRunning()
    {
        using var h = new TerminalHarness();
        await h.LoginAsync();
        long orderId = await h.Stub.PlaceOrderAsync();
        // First confirms that the running session delivers events, so the later check proves it
        // kept working after the refusal.
        await TerminalHarness.WaitUntilAsync(() => Task.FromResult(h.Controller.StateSnapshot.PendingAttention.Any(item => item.OrderId == orderId)));
        // The only workbench belongs to merchant MerchantId + 1, and CompleteLoginAsync must
        // refuse it.
        var otherStore = new DeviceLoginPollResult
        {
            Status = "consumed", SessionId = 9001, AccessToken = "other-access", RefreshToken = "other-refresh",
            User = new AuthenticatedUser { Id = 9001, Workbenches = new List<UserWorkbench> { new UserWorkbench { MerchantId = MerchantApiStubServer.MerchantId + 1, StaffRole = "owner" } } }
        };
        await Assert.ThrowsAsync<InvalidOperationException>(() => h.Controller.CompleteLoginAsync(otherStore, CancellationToken.None));
        await h.Controller.RefreshOrdersAsync(CancellationToken.None);
        long nextOrderId = await h.Stub.PlaceOrderAsync();
        await TerminalHarness.WaitUntilAsync(() => Task.FromResult(h.Controller.StateSnapshot.PendingAttention.Any(item => item.OrderId == nextOrderId)));
    }

    [Fact]
    public async Task PlacedOrderReachesTheAttentionListAndItsAcksReachTheServer()
    {
        using var h = new TerminalHarness();
        // Continuations run asynchronously, so awaiting code does not run inside the controller's
        // event raise. TrySetResult keeps only the first batch and ignores later ones.
        var received = new TaskCompletionSource<IList<MerchantOrderEventEnvelope>>(TaskCreationOptions.RunContinuationsAsynchronously);
        h.Controller.EventsReceived += events => received.TrySetResult(events);
        await h.LoginAsync();
        long orderId = await h.Stub.PlaceOrderAsync();
        // Gives the first batch 20 seconds, then fails instead of hanging.
        Assert.Same(received.Task, await Task.WhenAny(received.Task, Task.Delay(20000)));
        var events = await received.Task;
        Assert.Contains(events, item => item.OrderId == orderId && item.EventType == "new_order");
        Assert.Contains(h.Controller.StateSnapshot.PendingAttention, item => item.OrderId == orderId);

        // Acking the batch as displayed must leave both received and displayed marks on the stub
        // under this device, and no delivery acks queued locally.
        await h.Controller.AcknowledgeDisplayedAsync(events, CancellationToken.None);
        var stubEvent = (await h.Stub.StateAsync()).Events.Single(item => item.Event.OrderId == orderId);
        Assert.True(stubEvent.ReceivedAt.ContainsKey(StubApi.DeviceId));
        Assert.True(stubEvent.DisplayedAt.ContainsKey(StubApi.DeviceId));
        Assert.Empty(h.Controller.StateSnapshot.PendingDeliveryAcks);
    }

    [Fact]
    public async Task OrderActionsMoveTheOrderOnTheServer()
    {
        using var h = new TerminalHarness();
        await h.LoginAsync();
        long orderId = await h.Stub.PlaceOrderAsync();
        await TerminalHarness.WaitUntilAsync(() => Task.FromResult(h.Controller.StateSnapshot.PendingAttention.Any(item => item.OrderId == orderId)));
        var none = CancellationToken.None;
        // Each action returns the order's new status. Accepting also takes the order off the
        // attention list.
        Assert.Equal("accepted", (await h.Controller.AcceptOrderAsync(orderId, none)).Status);
        Assert.DoesNotContain(h.Controller.StateSnapshot.PendingAttention, item => item.OrderId == orderId);
        Assert.Equal("preparing", (await h.Controller.StartOrderPreparationAsync(orderId, none)).Status);
        Assert.Equal("ready", (await h.Controller.MarkOrderReadyAsync(orderId, none)).Status);
        Assert.Equal("completed", (await h.Controller.CompleteOrderAsync(orderId, none)).Status);
        Assert.Equal("completed", (await h.Stub.StateAsync()).Orders.Single(item => item.Id == orderId).Status);
    }

    [Fact]
    public async Task UrgesAndCancellationsReachTheAttentionList()
    {
        using var h = new TerminalHarness();
        await h.LoginAsync();
        long orderId = await h.Stub.PlaceOrderAsync();
        // The order is accepted first, so the urge and the cancellation act on an accepted order.
        await h.Controller.AcceptOrderAsync(orderId, CancellationToken.None);
        // Each customer action must produce its own event type for the same order before the next
        // action runs.
        foreach (var (action, eventType) in new[] { ("urge", "order_urge"), ("cancel", "order_cancelled") })
        {
            await h.Stub.CustomerActsAsync(orderId, action);
            await TerminalHarness.WaitUntilAsync(() => Task.FromResult(h.Controller.StateSnapshot.PendingAttention.Any(item => item.OrderId == orderId && item.EventType == eventType)));
        }
    }

    [Fact]
    public async Task LogoutEndsTheSessionLocallyAndRefusesFurtherActions()
    {
        using var h = new TerminalHarness();
        var reasons = new List<string?>();
        h.Controller.AuthenticationRequired += reasons.Add;
        await h.LoginAsync();
        await h.Controller.LogoutAsync(CancellationToken.None);
        // A voluntary logout raises AuthenticationRequired exactly once, with a null reason.
        Assert.Equal(new string?[] { null }, reasons);
        Assert.False(h.Controller.IsLoggedIn);
        Assert.Null(h.Stub.Tokens.Load());
        // After logout, order refresh ends in OperationCanceledException or a subtype rather than
        // a call to the server.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => h.Controller.RefreshOrdersAsync(CancellationToken.None));
    }

    [Fact]
    public async Task SessionTheServerRevokesEndsLocally()
    {
        using var h = new TerminalHarness();
        var reason = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        h.Controller.AuthenticationRequired += message => reason.TrySetResult(message);
        await h.LoginAsync();
        await h.Stub.RevokeSessionsAsync();
        Assert.Same(reason.Task, await Task.WhenAny(reason.Task, Task.Delay(20000)));
        // Revocation by the server must come with a non-empty reason, unlike logout's null.
        Assert.False(string.IsNullOrEmpty(await reason.Task));
        Assert.False(h.Controller.IsLoggedIn);
    }
}
