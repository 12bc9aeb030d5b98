/*
 * Tracks connection health as an immutable snapshot that is replaced whole under one lock, so
 * readers always see a health value, failure count and last-success time that belong together.
 * Repeated failures move health from Degraded to Offline and return a growing retry delay.
 */
using System;

namespace EvviRa.MerchantTerminal.Runtime
{
    public sealed class ConnectionSnapshot
    {
        public ConnectionSnapshot(ConnectionHealth health, int consecutiveFailures, DateTimeOffset? lastSuccessUtc)
        {
            Health = health;
            ConsecutiveFailures = consecutiveFailures;
            LastSuccessUtc = lastSuccessUtc;
        }

        public ConnectionHealth Health { get; }
        public int ConsecutiveFailures { get; }
        public DateTimeOffset? LastSuccessUtc { get; }
    }

    public sealed class ConnectionStateMachine
    {
        private const int OfflineAfterFailures = 3;
        private static readonly TimeSpan FirstRetryDelay = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan MaximumRetryDelay = TimeSpan.FromSeconds(60);
        private readonly object gate = new object();
        private ConnectionSnapshot snapshot = new ConnectionSnapshot(ConnectionHealth.Connecting, 0, null);

        public ConnectionSnapshot Snapshot
        {
            get { lock (gate) return snapshot; }
        }

        public void MarkLoginRequired()
        {
            lock (gate)
            {
                snapshot = new ConnectionSnapshot(ConnectionHealth.LoginRequired, 0, snapshot.LastSuccessUtc);
            }
        }

        public void MarkOnline(DateTimeOffset nowUtc, bool eventFallback)
        {
            lock (gate)
            {
                // A success resets the failure count. eventFallback reports the link as Degraded
                // instead of Online.
                snapshot = new ConnectionSnapshot(
                    eventFallback ? ConnectionHealth.Degraded : ConnectionHealth.Online,
                    0,
                    nowUtc.ToUniversalTime());
            }
        }

        /// <returns>The delay before the next attempt, doubling per consecutive failure up to a minute.</returns>
        public TimeSpan MarkFailure(string safeCode)
        {
            lock (gate)
            {
                int failures = snapshot.ConsecutiveFailures + 1;
                snapshot = new ConnectionSnapshot(
                    failures >= OfflineAfterFailures ? ConnectionHealth.Offline : ConnectionHealth.Degraded,
                    failures,
                    snapshot.LastSuccessUtc);
                // The delay is 2s times 2^(failures-1): 1 failure gives 2s, 2 give 4s, 3 give 8s
                // and Offline, and 6 give 64s, which the cap cuts to 60s. The exponent stops at 10
                // so the value stays small.
                double seconds = FirstRetryDelay.TotalSeconds * Math.Pow(2, Math.Min(failures - 1, 10));
                return TimeSpan.FromSeconds(Math.Min(seconds, MaximumRetryDelay.TotalSeconds));
            }
        }
    }
}
