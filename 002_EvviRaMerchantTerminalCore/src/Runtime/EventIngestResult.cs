using EvviRa.MerchantTerminal.Contracts;
using EvviRa.MerchantTerminal.Persistence;
using System.Collections.Generic;

namespace EvviRa.MerchantTerminal.Runtime
{
    public sealed class EventIngestResult
    {
        public EventIngestResult(
            LocalClientState state,
            List<MerchantOrderEventEnvelope> sessionEvents,
            List<MerchantOrderEventEnvelope> immediateUrgeEvents)
        {
            State = state;
            SessionEvents = sessionEvents;
            ImmediateUrgeEvents = immediateUrgeEvents;
        }

        public LocalClientState State { get; }
        public List<MerchantOrderEventEnvelope> SessionEvents { get; }
        public List<MerchantOrderEventEnvelope> ImmediateUrgeEvents { get; }
    }
}
