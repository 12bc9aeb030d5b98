/*
 * Tests EventProcessor.IngestPage against the fixed clock Now. The first call on empty state
 * bootstraps the feed and the returned state feeds the next call. The test covers pages refused
 * before and after bootstrap, dropping an event whose EventId was already seen, and an urge too
 * old for immediate attention.
 */
using EvviRa.MerchantTerminal.Contracts;
using EvviRa.MerchantTerminal.Persistence;
using EvviRa.MerchantTerminal.Runtime;
using Xunit;

namespace EvviRa.MerchantTerminal.Tests.Core;

public class EventProcessorTests
{
    static readonly DateTimeOffset Now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// EventId defaults to "evt-" plus the id. Passing eventId lets a later event reuse an earlier
    /// id.
    /// </summary>
    static MerchantOrderEventEnvelope Event(long id, string type, long order, int minutesAgo = 1, string? eventId = null) => new()
    {
        Id = id, EventId = eventId ?? "evt-" + id, EventType = type, OrderId = order, OrderVersion = 1,
        OccurredAt = Now.AddMinutes(-minutesAgo).UtcDateTime.ToString("O"), RequiresAttention = true
    };

    static MerchantOrderEventPage Page(long next, bool more, params MerchantOrderEventEnvelope[] items) =>
        new() { Items = items.ToList(), NextAfterId = next, HasMore = more };

    [Fact]
    public void BootstrapThenContinuationSkipsDuplicatesAndExpiredUrges()
    {
        // A first page with HasMore true and no items is refused.
        Assert.Throws<InvalidEventException>(() => EventProcessor.IngestPage(new LocalClientState(), Page(9, true), Now));
        var boot = EventProcessor.IngestPage(new LocalClientState(), Page(9, false, Event(4, "new_order", 40)), Now);
        Assert.True(boot.State.EventFeedInitialized);
        Assert.Equal(9, boot.State.EventCursor);
        Assert.Single(boot.ImmediateAttentionEvents);

        // Once bootstrapped, a page with HasMore and no items is refused. So is an item whose id 9
        // is not past cursor 9.
        Assert.Throws<InvalidEventException>(() => EventProcessor.IngestPage(boot.State, Page(9, true), Now));
        Assert.Throws<InvalidEventException>(() => EventProcessor.IngestPage(boot.State, Page(9, false, Event(9, "order_urge", 40)), Now));

        // Event 10 reuses "evt-4" and is dropped from SessionEvents. Urge 11 is 31 minutes old: it
        // stays in SessionEvents but gets no immediate attention, and order 41 never enters
        // PendingAttention.
        var next = EventProcessor.IngestPage(boot.State, Page(12, false,
            Event(10, "order_update", 40, eventId: "evt-4"),
            Event(11, "order_urge", 41, minutesAgo: 31),
            Event(12, "order_urge", 42)), Now);
        Assert.Equal(new long[] { 11, 12 }, next.SessionEvents.Select(e => e.Id));
        Assert.Equal(new long[] { 12 }, next.ImmediateAttentionEvents.Select(e => e.Id));
        Assert.Equal(new long[] { 40, 42 }, next.State.PendingAttention.Select(a => a.OrderId).OrderBy(id => id));
        Assert.Equal(12, next.State.EventCursor);
    }
}
