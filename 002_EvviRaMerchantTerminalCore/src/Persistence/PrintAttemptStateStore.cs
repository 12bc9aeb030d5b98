/*
 * Declares a store for LocalClientState together with the string values for print-attempt states
 * and protocol modes. LoadOrCreate always returns a state and reports, through an out flag,
 * whether backup recovery took place.
 */
using System.Security.Cryptography;
using EvviRa.MerchantTerminal.Contracts;

namespace EvviRa.MerchantTerminal.Persistence
{
    public interface IClientStateStore
    {
        LocalClientState LoadOrCreate(out bool recoveredFromBackup);
        void Save(LocalClientState value);
    }

    /// <summary>
    /// The states cover the whole attempt lifecycle, from claiming through authorization and output
    /// to the end results.
    /// </summary>
    public static class PrintAttemptStates
    {
        public const string Claiming = "claiming";
        public const string Claimed = "claimed";
        public const string Authorizing = "authorizing";
        public const string Authorized = "authorized";
        public const string OutputStarted = "output_started";
        public const string Submitted = "submitted";
        public const string FailedPreflight = "failed_preflight";
        public const string Unknown = "unknown";
        public const string Confirmed = "confirmed";
        public const string Failed = "failed";
        public const string Expired = "expired";
    }

    public static class PrintProtocolModes
    {
        public const string Legacy = "legacy";
        public const string IntentV1 = "intent_v1";
    }
}
