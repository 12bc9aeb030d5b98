/*
 * Carries the outcome of a manual print request: its ids, the local print attempt, and flags
 * telling the caller whether the print is already queued, needs repeat confirmation, needs a
 * choice from AvailableSources, or has a UserMessage to show.
 */
using System.Collections.Generic;
using EvviRa.MerchantTerminal.Persistence;

namespace EvviRa.MerchantTerminal.Windows.Runtime
{
    internal sealed class ManualPrintSubmission
    {
        public const string FeedbackTitle = "打印";
        /// <summary>
        /// True only when a local attempt exists and its state is neither "submitted" nor
        /// "confirmed". A null attempt gives false.
        /// </summary>
        public bool LocalOutputUnconfirmed =>
            LocalAttempt != null && LocalAttempt.State != "submitted" &&
            LocalAttempt.State != "confirmed";
        public long RequestId { get; set; }
        public long IntentId { get; set; }
        public EvviRa.MerchantTerminal.Persistence.PrintAttempt LocalAttempt { get; set; }
        public bool AlreadyQueued { get; set; }
        public bool RequiresRepeatConfirmation { get; set; }
        public bool RequiresSourceSelection { get; set; }
        public IList<EvviRa.MerchantTerminal.Contracts.ManualPrintSource> AvailableSources { get; set; }
        public string UserMessage { get; set; }
    }
}
