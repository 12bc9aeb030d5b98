using System.Collections.Generic;
using EvviRa.MerchantTerminal.Persistence;

namespace EvviRa.MerchantTerminal.Printing
{
    public static class PrintDecisionQueue
    {
        public static int CountPendingDecisions(LocalClientState state)
        {
            return 0;
        }

        public static PrintAttempt SelectNext(IEnumerable<PrintAttempt> attempts)
        {
            return null;
        }

        public static bool IsKnownBeforeDriver(PrintAttempt attempt)
        {
            return attempt != null && attempt.State == "unknown" && !attempt.OutputStartedEvidence;
        }
    }
}
