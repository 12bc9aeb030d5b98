/*
 * Tests AtomicJsonStore's recovery from its .bak copy and the ConnectionStateMachine's backoff and
 * health states. Each store test runs in its own temp folder, deleted in the finally block.
 */
using EvviRa.MerchantTerminal.Persistence;
using EvviRa.MerchantTerminal.Runtime;
using Xunit;

namespace EvviRa.MerchantTerminal.Tests.Core;

public class StateStoreAndConnectionTests
{
    [Fact]
    public void StateStoreRecoversFromBackupAndRefusesWhenBothCopiesAreBad()
    {
        string dir = Path.Combine(Path.GetTempPath(), "core-store-" + Guid.NewGuid().ToString("N"));
        string path = Path.Combine(dir, "state.json");
        try
        {
            IClientStateStore store = new AtomicJsonStore<LocalClientState>(path);
            store.Save(new LocalClientState { EventCursor = 7 });
            store.Save(new LocalClientState { EventCursor = 8 });
            // After two saves the main file holds cursor 8. The load reports no recovery.
            Assert.Equal(8, store.LoadOrCreate(out bool recovered).EventCursor);
            Assert.False(recovered);

            // Changing ":8," to ":9," in the text makes the store refuse the main copy and load
            // the backup. The backup holds the earlier save, cursor 7.
            File.WriteAllText(path, File.ReadAllText(path).Replace(":8,", ":9,"));
            Assert.Equal(7, store.LoadOrCreate(out recovered).EventCursor);
            Assert.True(recovered);

            // With the main file truncated and the backup empty, loading throws instead of
            // creating fresh state.
            File.WriteAllText(path, "{");
            File.WriteAllText(path + ".bak", "");
            Assert.Throws<StateIntegrityException>(() => store.LoadOrCreate(out _));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void ConnectionBacksOffUntilOnlineAgain()
    {
        var connection = new ConnectionStateMachine();
        // The query runs lazily, so the seven failures happen only when ToArray enumerates it.
        // That is before the health and count are asserted.
        var delays = Enumerable.Range(0, 7).Select(_ => connection.MarkFailure("network_unavailable").TotalSeconds);
        // Each failure doubles the delay from 2 seconds and caps it at 60: 2, 4, 8, 16, 32, then
        // 60 twice.
        Assert.Equal(new double[] { 2, 4, 8, 16, 32, 60, 60 }, delays.ToArray());
        Assert.Equal(ConnectionHealth.Offline, connection.Snapshot.Health);
        Assert.Equal(7, connection.Snapshot.ConsecutiveFailures);

        var now = DateTimeOffset.UtcNow;
        // Going online with eventFallback gives Degraded rather than full health, and resets the
        // failure count.
        connection.MarkOnline(now, eventFallback: true);
        Assert.Equal(ConnectionHealth.Degraded, connection.Snapshot.Health);
        Assert.Equal(0, connection.Snapshot.ConsecutiveFailures);
        Assert.Equal(now, connection.Snapshot.LastSuccessUtc);
        // After the reset, the next failure starts the backoff again at 2 seconds.
        Assert.Equal(2, connection.MarkFailure("x").TotalSeconds);
        connection.MarkLoginRequired();
        Assert.Equal(ConnectionHealth.LoginRequired, connection.Snapshot.Health);
    }
}
