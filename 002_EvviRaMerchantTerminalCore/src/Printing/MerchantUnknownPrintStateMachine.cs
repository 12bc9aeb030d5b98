/*
 * Keeps the local list of print attempts whose outcome is unknown in step with an authoritative
 * page, and carries an operator's answer for each attempt from staging to a confirmed result.
 * ApplyAuthoritativePage rebuilds the list from a page. StageResolution records the operator's
 * choice on an unresolved item. ApplyResolution checks the reply against that staged choice before
 * marking the item resolved, and DiscardMissingAttempt drops an unresolved item. Each works on the
 * list held by LocalClientState and calls its Normalize after a change; ApplyResolution throws
 * unless StageResolution ran first for that attempt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EvviRa.MerchantTerminal.Contracts;
using EvviRa.MerchantTerminal.Persistence;
using EvviRa.MerchantTerminal.Runtime;

namespace EvviRa.MerchantTerminal.Printing
{
    public static class MerchantUnknownPrintStateMachine
    {
        /// <summary>
        /// Rebuilds the list from a page of at most 50 rows. Page rows come first in page order,
        /// then unresolved local items missing from the page that still hold a staged choice, then
        /// every resolved item. An unresolved item that is absent from the page and has nothing
        /// staged is dropped. Any invalid row throws before the list is replaced, so stored items
        /// keep their values.
        /// </summary>
        public static void ApplyAuthoritativePage(
            LocalClientState state,
            MerchantUnknownPrintAttemptPage page,
            DateTimeOffset nowUtc)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));
            if (page == null || page.Items == null || page.Items.Count > 50)
            {
                throw new StateIntegrityException("Merchant unknown print page is invalid.");
            }

            state.MerchantUnknownPrintAttempts = state.MerchantUnknownPrintAttempts ?? new List<MerchantUnknownPrintWorkItem>();
            var existing = state.MerchantUnknownPrintAttempts.ToDictionary(item => item.AttemptId);
            var authoritative = new List<MerchantUnknownPrintWorkItem>();
            var attemptIds = new HashSet<long>();
            var intentIds = new HashSet<long>();
            DateTimeOffset? previousTime = null;
            long previousAttemptId = 0L;
            foreach (var item in page.Items)
            {
                var value = FromContract(item);
                DateTimeOffset unknownAt;
                // A row is rejected when its unknown time fails strict parsing, when its attempt
                // or intent id repeats on the page, or when it is out of order. Times must not
                // decrease, and rows sharing a time need rising attempt ids. For example, (10:00,
                // 5) then (10:00, 7) passes, while (10:00, 7) then (10:00, 5) throws.
                if (!StrictUtcTimestamp.TryParse(value.UnknownAtUtc, out unknownAt) ||
                    !attemptIds.Add(value.AttemptId) || !intentIds.Add(value.IntentId) ||
                    previousTime.HasValue && (unknownAt < previousTime.Value ||
                    unknownAt == previousTime.Value && value.AttemptId <= previousAttemptId))
                {
                    throw new StateIntegrityException("Merchant unknown print page order is invalid.");
                }
                previousTime = unknownAt;
                previousAttemptId = value.AttemptId;
                // A row the terminal already holds must still be unresolved locally and pass
                // HasSameAuthoritativeIdentity; a row that reappears after local resolution
                // throws.
                if (existing.TryGetValue(value.AttemptId, out var local))
                {
                    if (local.IsResolved || !local.HasSameAuthoritativeIdentity(item))
                    {
                        throw new StateIntegrityException("Merchant unknown print identity changed.");
                    }
                    // The item is built fresh from the page row, so the operator's staged choice
                    // is copied over to survive the refresh, and the item is validated again with
                    // it set.
                    value.PendingResolution = local.PendingResolution;
                    value.Validate();
                    authoritative.Add(value);
                }
                else
                {
                    authoritative.Add(value);
                }
            }

            // Unresolved items gone from the page are kept only while a choice is staged for them,
            // so ApplyResolution can still find them.
            var obsoletePending = state.MerchantUnknownPrintAttempts
                .Where(item => !item.IsResolved && item.PendingResolution != null && !attemptIds.Contains(item.AttemptId));
            var resolved = state.MerchantUnknownPrintAttempts.Where(item => item.IsResolved);
            state.MerchantUnknownPrintAttempts = authoritative
                .Concat(obsoletePending)
                .Concat(resolved)
                .ToList();
            state.Normalize();
        }

        /// <summary>
        /// Records confirmed_printed or confirmed_not_printed on the one unresolved item with this
        /// id and returns it. Staging the same choice again only repeats the assignment and
        /// Normalize. A different choice while one is staged throws, as does a missing item;
        /// SingleOrDefault also throws if two unresolved items share the id.
        /// </summary>
        public static MerchantUnknownPrintWorkItem StageResolution(
            LocalClientState state,
            long attemptId,
            string resolution,
            DateTimeOffset nowUtc)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));
            if (attemptId <= 0 || !ValidResolution(resolution))
            {
                throw new ArgumentException("Merchant unknown print resolution is invalid.");
            }
            var item = (state.MerchantUnknownPrintAttempts ?? new List<MerchantUnknownPrintWorkItem>())
                .SingleOrDefault(candidate => candidate.AttemptId == attemptId && !candidate.IsResolved);
            if (item == null) throw new InvalidOperationException("待确认的打印记录已不存在");
            if (item.PendingResolution != null && item.PendingResolution != resolution)
            {
                throw new InvalidOperationException("该打印记录已有不同的待同步选择");
            }
            item.PendingResolution = resolution;
            state.Normalize();
            return item;
        }

        /// <summary>
        /// Completes a staged choice with the reply. The item must be unresolved with a choice
        /// staged, and the reply must carry its attempt and intent ids and pass
        /// ValidResolutionResponse; otherwise StateIntegrityException is thrown and the item is
        /// left as it was.
        /// </summary>
        public static MerchantUnknownPrintWorkItem ApplyResolution(
            LocalClientState state,
            long attemptId,
            ResolvePrintAttemptResult response,
            DateTimeOffset nowUtc)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));
            var item = (state.MerchantUnknownPrintAttempts ?? new List<MerchantUnknownPrintWorkItem>())
                .SingleOrDefault(candidate => candidate.AttemptId == attemptId && !candidate.IsResolved);
            if (item == null || item.PendingResolution == null || response == null ||
                response.AttemptId != item.AttemptId || response.IntentId != item.IntentId ||
                !ValidResolutionResponse(response, item.PendingResolution))
            {
                throw new StateIntegrityException("Merchant unknown print resolution is invalid.");
            }
            item.PendingResolution = null;
            // The stored resolution is the reply's, which can differ from the staged one only on
            // an idempotent replay; a missing replacement id is stored as 0.
            item.Resolution = response.Resolution;
            item.ResolutionOutcome = response.ResolutionOutcome;
            item.ReplacementIntentId = response.ReplacementIntentId ?? 0L;
            // Stamped from the caller's clock as UTC in round-trip "O" form.
            item.ResolvedAtUtc = nowUtc.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);
            state.Normalize();
            return item;
        }

        /// <summary>
        /// Removes every unresolved item with this id and reports whether any went; resolved items
        /// with that id stay, and a null list yields false without creating one.
        /// </summary>
        public static bool DiscardMissingAttempt(LocalClientState state, long attemptId)
        {
            if (state == null) throw new ArgumentNullException(nameof(state));
            if (attemptId <= 0) throw new ArgumentOutOfRangeException(nameof(attemptId));
            var removed = (state.MerchantUnknownPrintAttempts ?? new List<MerchantUnknownPrintWorkItem>())
                .RemoveAll(item => item != null && !item.IsResolved && item.AttemptId == attemptId) > 0;
            if (removed) state.Normalize();
            return removed;
        }

        /// <summary>
        /// Copies a row into a new work item, converting both timestamps through StrictZulu. An
        /// ArgumentException from that conversion becomes StateIntegrityException with the original
        /// as inner exception, and the finished item is checked by its Validate.
        /// </summary>
        private static MerchantUnknownPrintWorkItem FromContract(MerchantUnknownPrintAttempt item)
        {
            if (item == null) throw new StateIntegrityException("Merchant unknown print row is invalid.");
            string outputStartedAt;
            string unknownAt;
            try
            {
                outputStartedAt = StrictZulu(item.OutputStartedAt);
                unknownAt = StrictZulu(item.UnknownAt);
            }
            catch (ArgumentException exception)
            {
                throw new StateIntegrityException("Merchant unknown print timestamp is invalid.", exception);
            }
            var value = new MerchantUnknownPrintWorkItem
            {
                AttemptId = item.AttemptId,
                IntentId = item.IntentId,
                OrderId = item.OrderId,
                OrderNo = item.OrderNo,
                Purpose = item.Purpose,
                Route = item.Route,
                LocalExecutorKind = item.LocalExecutorKind,
                CloudPrinterName = item.CloudPrinterName,
                ProviderStatus = item.ProviderStatus,
                ErrorCode = item.ErrorCode,
                ErrorMessage = item.ErrorMessage,
                DispatchState = item.DispatchState,
                TimeoutPhase = item.TimeoutPhase,
                OutputStartedAtUtc = outputStartedAt,
                UnknownAtUtc = unknownAt
            };
            value.Validate();
            return value;
        }

        private static string StrictZulu(string value)
        {
            // Only text ending in an uppercase Z is accepted, so a time written with an offset
            // such as +00:00 is rejected before StrictUtcTimestamp.Normalize sees it.
            if (value == null || !value.EndsWith("Z", StringComparison.Ordinal))
            {
                throw new ArgumentException("UTC Z timestamp is invalid.", nameof(value));
            }
            return StrictUtcTimestamp.Normalize(value);
        }

        private static bool ValidResolution(string value)
        {
            return value == "confirmed_printed" || value == "confirmed_not_printed";
        }

        /// <summary>
        /// The reply's resolution must equal the staged one unless it is flagged as an idempotent
        /// replay, and both flags must be specified. confirmed_printed needs original state
        /// confirmed, outcome confirmed_printed and no replacement. confirmed_not_printed needs
        /// original state cancelled, and either outcome replacement_created with a positive
        /// replacement id unlike the intent id, or a closed outcome with no replacement. Any other
        /// resolution fails.
        /// </summary>
        private static bool ValidResolutionResponse(ResolvePrintAttemptResult response, string stagedResolution)
        {
            if (response.IntentId <= 0L || response.AttemptId <= 0L ||
                !response.ReplacementCreatedSpecified ||
                !response.IdempotentReplaySpecified ||
                !ValidResolution(stagedResolution) ||
                response.Resolution != stagedResolution && !response.IdempotentReplay)
            {
                return false;
            }
            if (response.Resolution == "confirmed_printed")
            {
                return response.OriginalIntentState == "confirmed" &&
                    response.ResolutionOutcome == "confirmed_printed" &&
                    !response.ReplacementCreated && !response.ReplacementIntentId.HasValue;
            }
            if (response.Resolution != "confirmed_not_printed" ||
                response.OriginalIntentState != "cancelled")
            {
                return false;
            }
            if (response.ResolutionOutcome == "replacement_created")
            {
                return response.ReplacementCreated && response.ReplacementIntentId.HasValue &&
                    response.ReplacementIntentId.Value > 0L &&
                    response.ReplacementIntentId.Value != response.IntentId;
            }
            return (response.ResolutionOutcome == "closed_cancelled_order" ||
                response.ResolutionOutcome == "closed_target_unavailable") &&
                !response.ReplacementCreated && !response.ReplacementIntentId.HasValue;
        }
    }
}
