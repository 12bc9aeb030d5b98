/*
 * Picks out print attempts waiting for an operator to decide what happened, counting them and
 * choosing which one to show next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvviRa.MerchantTerminal.Persistence;

namespace EvviRa.MerchantTerminal.Printing
{
    public static class PrintDecisionQueue
    {
        /// <summary>
        /// Sums local attempts awaiting a decision and server unknown attempts that are unresolved
        /// with no staged choice; a null state counts as 0.
        /// </summary>
        public static int CountPendingDecisions(LocalClientState state)
        {
            if (state == null) return 0;
            return (state.PrintAttempts ?? new List<PrintAttempt>()).Count(AwaitsDecision) +
                (state.ServerUnknownPrintAttempts ?? new List<ServerUnknownPrintAttempt>())
                    .Count(item => item != null && !item.IsResolved && item.PendingResolution == null);
        }

        /// <summary>
        /// Oldest first by CreatedAtUtc, then LocalIdentity, both compared as ordinal text rather
        /// than parsed values; null when none waits.
        /// </summary>
        public static PrintAttempt SelectNext(IEnumerable<PrintAttempt> attempts)
        {
            return (attempts ?? Enumerable.Empty<PrintAttempt>()).Where(AwaitsDecision)
                .OrderBy(item => item.CreatedAtUtc, StringComparer.Ordinal)
                .ThenBy(item => item.LocalIdentity, StringComparer.Ordinal)
                .FirstOrDefault();
        }

        private static bool AwaitsDecision(PrintAttempt attempt)
        {
            return attempt != null && attempt.NeedsOperatorDecision;
        }

        public static bool IsKnownBeforeDriver(PrintAttempt attempt)
        {
            return attempt != null && attempt.State == "unknown" && !attempt.OutputStartedEvidence;
        }
    }
}
