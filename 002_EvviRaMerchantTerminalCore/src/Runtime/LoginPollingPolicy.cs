/*
 * Pure functions that limit a login poll in time and set the pace of its retries. A lifetime of 1
 * to 900 seconds becomes a deadline measured from the start of the request, EarlierDeadline can
 * tighten it, and RemainingUntil turns a deadline and the elapsed time into time left.
 * TimeSpan.Zero stands for expired or invalid throughout. The retry checks allow another attempt
 * only while time remains and only for status 0, 408, 429 or 500 and above, and NextDelaySeconds
 * picks the wait between polls.
 */
namespace EvviRa.MerchantTerminal.Runtime
{
    using EvviRa.MerchantTerminal.Networking;
    using System;

    /// <summary>Pure login polling rules.</summary>
    public static class LoginPollingPolicy
    {
        public const long MaximumLifetimeSeconds = 900;

        public static bool IsValidLifetime(long lifetimeSeconds)
        {
            return lifetimeSeconds > 0 && lifetimeSeconds <= MaximumLifetimeSeconds;
        }

        public static TimeSpan Remaining(long lifetimeSeconds, TimeSpan elapsed)
        {
            // Treats the lifetime as starting at elapsed zero. Example: a lifetime of 300 with 120
            // seconds elapsed leaves 180 seconds.
            return RemainingUntil(
                DeadlineFromRequestStart(lifetimeSeconds, TimeSpan.Zero),
                elapsed);
        }

        public static TimeSpan DeadlineFromRequestStart(
            long lifetimeSeconds,
            TimeSpan requestStartedAt)
        {
            // Invalid lifetimes, negative start times and sums that would exceed TimeSpan.MaxValue
            // all yield Zero, which the other methods read as already expired. Example: a lifetime
            // of 300 starting at 12 seconds gives a deadline of 312 seconds.
            if (!IsValidLifetime(lifetimeSeconds) ||
                requestStartedAt < TimeSpan.Zero)
            {
                return TimeSpan.Zero;
            }
            TimeSpan lifetime = TimeSpan.FromSeconds(lifetimeSeconds);
            if (requestStartedAt > TimeSpan.MaxValue - lifetime)
            {
                return TimeSpan.Zero;
            }
            return requestStartedAt + lifetime;
        }

        /// <summary>
        /// Selects the stricter of two valid deadlines. If either deadline is
        /// expired or malformed, returns TimeSpan.Zero.
        /// </summary>
        public static TimeSpan EarlierDeadline(
            TimeSpan currentDeadline,
            TimeSpan serverDeadline)
        {
            if (currentDeadline <= TimeSpan.Zero ||
                serverDeadline <= TimeSpan.Zero)
            {
                return TimeSpan.Zero;
            }
            return serverDeadline < currentDeadline
                ? serverDeadline
                : currentDeadline;
        }

        public static TimeSpan RemainingUntil(
            TimeSpan deadline,
            TimeSpan elapsed)
        {
            if (deadline <= TimeSpan.Zero || elapsed < TimeSpan.Zero)
            {
                return TimeSpan.Zero;
            }
            // Example: a deadline of 312 s with 300 s elapsed leaves 12 s, while 400 s elapsed
            // clamps to Zero rather than going negative.
            TimeSpan remaining = deadline - elapsed;
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }

        public static bool ShouldRetry(
            ApiException error,
            long lifetimeSeconds,
            TimeSpan elapsed)
        {
            if (error == null || Remaining(lifetimeSeconds, elapsed) <= TimeSpan.Zero)
            {
                return false;
            }
            switch ((int)error.StatusCode)
            {
                case 0:
                case 408:
                case 429:
                    return true;
                default:
                    return (int)error.StatusCode >= 500;
            }
        }

        public static bool ShouldRetryUntil(
            ApiException error,
            TimeSpan deadline,
            TimeSpan elapsed)
        {
            if (error == null || RemainingUntil(deadline, elapsed) <= TimeSpan.Zero)
            {
                return false;
            }
            switch ((int)error.StatusCode)
            {
                case 0:
                case 408:
                case 429:
                    return true;
                default:
                    return (int)error.StatusCode >= 500;
            }
        }

        /// <summary>
        /// Transient failures back off from 2 to 10 seconds. When the server
        /// explicitly asks us to wait, never poll faster than that hint
        /// (capped at the same 2–10s band).
        /// </summary>
        public static int NextDelaySeconds(
            int transientFailures,
            long serverIntervalSeconds)
        {
            // The floor is the server's interval clamped to 2 through 10 seconds, or 3 when no
            // positive interval was given.
            int minimum = (int)Math.Max(
                2,
                Math.Min(
                    10,
                    serverIntervalSeconds <= 0 ? 3 : serverIntervalSeconds));
            int[] backoffTable = { 2, 3, 5, 8, 10 };
            // The failure count minus one picks a table slot, clamped to both ends. Examples: 0 or
            // 1 failure with no hint gives max(3, 2) = 3; 4 failures with a hint of 5 gives max(5,
            // 8) = 8. A hint of 60 is capped to 10, so every call then returns 10.
            int backoff = backoffTable[Math.Max(
                0,
                Math.Min(transientFailures - 1, backoffTable.Length - 1))];
            return Math.Max(minimum, backoff);
        }
    }
}
