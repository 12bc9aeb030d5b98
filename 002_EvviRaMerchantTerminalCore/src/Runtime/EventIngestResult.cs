/*
 * Bundles the outcome of taking in order events: the resulting local client state, the events for
 * the session, and those needing immediate attention. The lists are stored as passed, not copied.
 */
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
            List<MerchantOrderEventEnvelope> immediateAttentionEvents)
        {
            State = state;
            SessionEvents = sessionEvents;
            ImmediateAttentionEvents = immediateAttentionEvents;
        }

        public LocalClientState State { get; }
        public List<MerchantOrderEventEnvelope> SessionEvents { get; }
        public List<MerchantOrderEventEnvelope> ImmediateAttentionEvents { get; }
    }
}
