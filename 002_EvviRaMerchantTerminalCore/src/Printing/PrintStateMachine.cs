/*
 * Tracks each print attempt stored in LocalClientState through two flows. The first is a
 * local-only legacy flow for attempts whose ProtocolVersion is not 2. The second is a
 * server-coordinated intent flow for ProtocolVersion 2 attempts. In the legacy flow,
 * BeginLocalSubmission creates a pending attempt, MarkLocalDriverSubmissionStarted and
 * CompleteLocalSubmission follow the driver call, and ConfirmOutput records the operator's answer;
 * SettleInterruptedLocalSubmissions reconciles attempts cut short. The intent flow runs
 * BeginIntentClaim, ApplyClaim, MarkStartRequestPending, ApplyOutputStarted,
 * MarkLocalOutputStarted, CompleteIntentSubmission and MarkResultAcknowledged in that order, while
 * the recovery, status and resolution methods fold server responses back into the same attempt
 * objects. Every transition mutates the attempt in place and stamps UpdatedAtUtc in round-trip UTC
 * form.
 */
using System;
using System.Linq;
using EvviRa.MerchantTerminal.Contracts;
using EvviRa.MerchantTerminal.Diagnostics;
using EvviRa.MerchantTerminal.Persistence;
using EvviRa.MerchantTerminal.Runtime;

namespace EvviRa.MerchantTerminal.Printing;

public static class PrintStateMachine
{
    /// <summary>
    /// Returned by ApplyServerStatus when the local attempt now mirrors a committed server
    /// resolution or a server-reported final or unknown attempt state.
    /// </summary>
    public const string ServerStatusConverged = "converged";
    /// <summary>
    /// Returned when the server reports output_started; a read cannot take ownership, so the caller
    /// must make an explicit recovery call and apply it with ApplyServerRecoveryResult.
    /// </summary>
    public const string ServerRecoveryRequired = "recovery_required";
    /// <summary>
    /// Returned when the server still reports a live claim for this attempt, so the lease is active
    /// and no result report is pending.
    /// </summary>
    public const string ServerLeaseActive = "lease_active";

    /// <summary>
    /// Rewrites legacy attempts left mid-flow and returns how many changed. Example: a "confirmed"
    /// attempt coded printer_worker_timeout, an "unknown" attempt coded
    /// local_print_preflight_pending without evidence, and an "unknown" attempt coded
    /// local_driver_submission_started give 3. A second run returns 0, because none of the
    /// rewritten codes matches a branch again.
    /// </summary>
    public static int SettleInterruptedLocalSubmissions(LocalClientState state, DateTimeOffset nowUtc)
    {
        if (state == null) throw new ArgumentNullException(nameof(state));
        int changed = 0;
        // Version 2 attempts and null entries are left to RecoverInterruptedIntentAttempts and are
        // skipped here.
        foreach (PrintAttempt attempt in state.PrintAttempts.Where(item => item != null && item.ProtocolVersion != 2))
        {
            // A confirmed attempt whose code marks an ambiguous submission is sent back to
            // "unknown" so the operator must answer ConfirmOutput again.
            if (attempt.State == "confirmed" && IsLegacyUnknownSubmissionCode(attempt.SafeCode))
            {
                // Older saved state recorded "confirmed" before this marker existed. Restore the fail-closed unknown state.
                attempt.State = "unknown";
                // Setting the evidence flag keeps the next branch, which requires no evidence,
                // from ever closing this attempt as failed on a later run.
                attempt.OutputStartedEvidence = true;
            }
            else if (attempt.State == "unknown" && !attempt.OutputStartedEvidence &&
                     attempt.SafeCode == "local_print_preflight_pending")
            {
                // MarkLocalDriverSubmissionStarted would have replaced the preflight code and set
                // the evidence flag, so the attempt stopped before any driver call and can be
                // closed as failed.
                attempt.State = "failed";
                attempt.SafeCode = "interrupted_before_driver_submission";
            }
            else if (attempt.State == "unknown" && attempt.SafeCode == "local_driver_submission_started")
            {
                // State stays "unknown" because the driver may have printed; only the code
                // changes, and the new code matches no branch here while the state stays
                // "unknown".
                attempt.SafeCode = "interrupted_driver_submission_recorded";
            }
            else continue;
            // Only attempts that matched a branch reach this line; the continue above skips the
            // stamp and the counter for the rest.
            attempt.UpdatedAtUtc = nowUtc.UtcDateTime.ToString("O");
            changed++;
        }
        return changed;
    }

    /// <summary>
    /// Codes that mean a submission outcome is not known. SettleInterruptedLocalSubmissions uses
    /// them to send a "confirmed" attempt back to "unknown". The set includes the code written by
    /// that method's own third branch.
    /// </summary>
    internal static bool IsLegacyUnknownSubmissionCode(string code) =>
        code == "printer_submission_unknown" ||
        code == "spooler_submission_unknown" ||
        code == "driver_submission_unknown" ||
        code == "printer_worker_timeout" ||
        code == "printer_worker_failure" ||
        code == "local_driver_submission_unknown" ||
        code == "interrupted_driver_submission_recorded";

    /// <summary>
    /// Same as the overload below with no trigger fact timestamp, which is stored as null.
    /// </summary>
    public static PrintAttempt BeginLocalSubmission(
        LocalClientState state, long orderId, string eventKey, string trigger, string printerName,
        int paperWidthMm, string documentHash, DateTimeOffset nowUtc)
        => BeginLocalSubmission(state, orderId, eventKey, trigger, printerName, paperWidthMm, documentHash, null, nowUtc);

    /// <summary>
    /// Validation requires all of the following: a positive order ID, a non-blank event key of at
    /// most 160 characters, and a trigger of manual, accepted or preparing. It also requires a
    /// non-blank printer name, a paper width of exactly 58 or 80 mm, and a document hash accepted
    /// by ReceiptDocumentHash. Any failure throws ArgumentException before the state is touched.
    /// </summary>
    public static PrintAttempt BeginLocalSubmission(
        LocalClientState state, long orderId, string eventKey, string trigger, string printerName,
        int paperWidthMm, string documentHash, string triggerFactAtUtc, DateTimeOffset nowUtc)
    {
        if (state == null) throw new ArgumentNullException(nameof(state));
        if (orderId <= 0 || string.IsNullOrWhiteSpace(eventKey) || eventKey.Length > 160 ||
            (trigger != "manual" && trigger != "accepted" && trigger != "preparing") ||
            string.IsNullOrWhiteSpace(printerName) || (paperWidthMm != 58 && paperWidthMm != 80) ||
            !ReceiptDocumentHash.IsValid(documentHash))
            throw new ArgumentException("Local print identity is invalid.");
        // A null trigger fact stays null; any other value must parse strictly or this throws, and
        // it is rewritten to round-trip UTC form.
        string triggerAt = NormalizeStrictUtcTimestamp(triggerFactAtUtc);
        // Event keys must be unique among legacy attempts, compared ordinally; a repeat throws
        // instead of creating a second attempt.
        if (state.PrintAttempts.Any(item => item.ProtocolVersion != 2 &&
                string.Equals(item.EventKey, eventKey, StringComparison.Ordinal)))
            throw new InvalidOperationException("This local print event already exists.");
        // The unresolved cap counts legacy attempts only; intent attempts are counted against the
        // same limit separately in BeginIntentClaim.
        if (state.PrintAttempts.Count(item => item != null && item.ProtocolVersion != 2 && item.IsUnresolved) >= LocalClientState.MaximumUnresolvedPrintAttempts)
            throw new InvalidOperationException("Unresolved local print capacity is full.");
        string now = nowUtc.UtcDateTime.ToString("O");
        var attempt = new PrintAttempt
        {
            OrderId = orderId,
            EventKey = eventKey,
            Trigger = trigger,
            PrinterFingerprint = Redaction.Fingerprint(printerName),
            PaperWidthMm = paperWidthMm,
            DocumentHash = documentHash,
            TriggerFactAtUtc = triggerAt,
            State = "unknown",
            SafeCode = "local_print_preflight_pending",
            CreatedAtUtc = now,
            UpdatedAtUtc = now
        };
        // The newest attempt goes first, and the state is normalized after the insert.
        state.PrintAttempts.Insert(0, attempt);
        state.Normalize();
        return attempt;
    }

    /// <summary>
    /// Called right before the job goes to the driver. From here on, an interruption is treated as
    /// possible output instead of a clean failure.
    /// </summary>
    public static void MarkLocalDriverSubmissionStarted(PrintAttempt attempt, DateTimeOffset nowUtc)
    {
        if (attempt == null || attempt.State != "unknown")
            throw new InvalidOperationException("A pending local print is required.");
        attempt.OutputStartedEvidence = true;
        attempt.SafeCode = "local_driver_submission_started";
        attempt.UpdatedAtUtc = nowUtc.UtcDateTime.ToString("O");
    }

    /// <summary>
    /// Maps the driver result onto a legacy attempt that is still "unknown". Accepted becomes
    /// "submitted", and PreflightRejected becomes "failed" with the evidence cleared. Every other
    /// disposition keeps "unknown" for operator confirmation. The submission's code is passed
    /// through Redaction.SafeCode before it is stored.
    /// </summary>
    public static void CompleteLocalSubmission(PrintAttempt attempt, PrintSubmissionResult submission, DateTimeOffset nowUtc)
    {
        if (attempt == null || attempt.State != "unknown" || submission == null)
            throw new InvalidOperationException("A pending local print result is required.");
        attempt.SafeCode = Redaction.SafeCode(submission.SafeCode);
        attempt.UpdatedAtUtc = nowUtc.UtcDateTime.ToString("O");
        if (submission.Disposition == PrintSubmissionDisposition.Accepted)
        {
            attempt.State = "submitted";
        }
        else if (submission.Disposition == PrintSubmissionDisposition.PreflightRejected)
        {
            // A preflight rejection means the printer refused before taking the job, so any
            // earlier driver-start evidence is withdrawn.
            attempt.OutputStartedEvidence = false;
            attempt.State = "failed";
        }
        else
        {
            // NotSupported/RejectedUnknown/Unknown, and any divergent enum, remain ambiguous.
            attempt.State = "unknown";
        }
    }

    /// <summary>
    /// Repeating the same answer on a legacy attempt is a silent no-op. Example:
    /// ConfirmOutput(true) twice finds "confirmed" with operator_confirmed_output on the second
    /// call and returns. Calling true and then false falls through and throws, because the state is
    /// no longer "unknown".
    /// </summary>
    public static void ConfirmOutput(PrintAttempt attempt, bool paperWasPrinted, DateTimeOffset nowUtc)
    {
        if (attempt != null && attempt.ProtocolVersion != 2 &&
            attempt.SafeCode == (paperWasPrinted ? "operator_confirmed_output" : "operator_confirmed_no_output") &&
            attempt.State == (paperWasPrinted ? "confirmed" : "failed"))
            return;
        if (attempt == null || attempt.State != "unknown")
            throw new InvalidOperationException("Print result is not awaiting confirmation.");
        // For intent attempts the answer is only staged as a pending resolution; the state changes
        // later through ApplyUnknownResolution or ApplyServerStatus.
        if (attempt.ProtocolVersion == 2)
        {
            // Legacy input is an operator choice; v2 applies it only from committed server evidence.
            BeginUnknownResolution(attempt, paperWasPrinted ? "confirmed_printed" : "confirmed_not_printed", nowUtc);
            return;
        }
        // Legacy attempts take the operator's answer directly as the final state.
        attempt.State = paperWasPrinted ? "confirmed" : "failed";
        attempt.SafeCode = paperWasPrinted ? "operator_confirmed_output" : "operator_confirmed_no_output";
        attempt.UpdatedAtUtc = nowUtc.UtcDateTime.ToString("O");
    }

    /// <summary>Persists the operator choice before the idempotent server resolution request is sent.</summary>
    public static void BeginUnknownResolution(PrintAttempt attempt, string resolution, DateTimeOffset nowUtc)
    {
        // Only an "unknown" intent attempt with one of the two resolution values qualifies.
        if (attempt == null || attempt.ProtocolVersion != 2 || attempt.State != "unknown" ||
            (resolution != "confirmed_printed" && resolution != "confirmed_not_printed"))
            throw new InvalidOperationException("An unknown print attempt is required.");
        // Staging the same choice again is allowed so a retried request keeps one choice; a
        // different choice throws instead of overwriting it.
        if (attempt.PendingResolution != null && attempt.PendingResolution != resolution)
            throw new InvalidOperationException("Print resolution already has a different durable choice.");
        attempt.PendingResolution = resolution;
        // The state stays "unknown"; only the pending code shows which choice awaits the server.
        attempt.SafeCode = resolution == "confirmed_printed"
            ? "operator_confirmed_printed_pending"
            : "operator_confirmed_not_printed_pending";
        attempt.UpdatedAtUtc = nowUtc.UtcDateTime.ToString("O");
    }

    /// <summary>Applies only the matching server-returned resolution result after a durable operator choice.</summary>
    public static void ApplyUnknownResolution(PrintAttempt attempt, ResolvePrintAttemptResult result, DateTimeOffset nowUtc)
    {
        // Requires all of the following: no unacknowledged result report, a staged choice,
        // matching intent and attempt IDs, and a result that is authoritative for the staged
        // choice.
        if (attempt == null || attempt.ProtocolVersion != 2 || attempt.State != "unknown" ||
            attempt.ServerResultPending || string.IsNullOrWhiteSpace(attempt.PendingResolution) || result == null ||
            result.IntentId != attempt.IntentId || result.AttemptId != attempt.AttemptId ||
            !IsAuthoritativeLocalUnknownResolutionResult(result, attempt.PendingResolution))
            throw new InvalidOperationException("A matching unknown print resolution is required.");
        // The branch follows the server's resolution, not the staged one. An idempotent replay
        // that carries the other resolution still passes the authority check and decides the
        // outcome.
        if (result.Resolution == "confirmed_printed")
        {
            attempt.State = "confirmed";
            attempt.ReplacementIntentId = 0;
            attempt.ResolutionOutcome = result.ResolutionOutcome;
            attempt.SafeCode = "operator_resolution_confirmed_printed";
        }
        else
        {
            attempt.State = "failed";
            // A missing replacement ID is stored as 0, as in the printed branch.
            attempt.ReplacementIntentId = result.ReplacementIntentId.GetValueOrDefault();
            attempt.ResolutionOutcome = result.ResolutionOutcome;
            attempt.SafeCode = result.ReplacementCreated
                ? "operator_resolution_replacement_created"
                : "operator_resolution_closed_without_replacement";
        }
        // Clearing the staged choice and the reconciliation flag lets
        // RefreshServerReconciliationFence drop this attempt from the fence.
        attempt.PendingResolution = null;
        attempt.ServerReconciliationRequired = false;
        attempt.UpdatedAtUtc = nowUtc.UtcDateTime.ToString("O");
    }

    /// <summary>Validates the post-cutover local-unknown transport symmetrically with recovered-order handling.</summary>
    public static bool IsValidLocalUnknownResolutionResult(ResolvePrintAttemptResult result)
    {
        // Both boolean flags must have been explicitly present in the response, and the IDs must
        // be positive.
        if (result == null || result.IntentId <= 0 || result.AttemptId <= 0 ||
            !result.ReplacementCreatedSpecified || !result.IdempotentReplaySpecified)
            return false;
        // A printed resolution is valid only with the original intent "confirmed", outcome
        // confirmed_printed, and no replacement in any form.
        if (result.Resolution == "confirmed_printed")
            return result.OriginalIntentState == "confirmed" &&
                result.ResolutionOutcome == "confirmed_printed" &&
                !result.ReplacementCreated && !result.ReplacementIntentId.HasValue;
        // Any resolution other than the two known values, or a not-printed one whose original
        // intent is not "cancelled", is rejected.
        if (result.Resolution != "confirmed_not_printed" || result.OriginalIntentState != "cancelled")
            return false;
        // Example: IntentId 7 with outcome replacement_created, ReplacementCreated true and
        // ReplacementIntentId 42 is valid; a ReplacementIntentId of 7 or 0 is not.
        if (result.ResolutionOutcome == "replacement_created")
            return result.ReplacementCreated && result.ReplacementIntentId.HasValue &&
                result.ReplacementIntentId.Value > 0 && result.ReplacementIntentId.Value != result.IntentId;
        // Without a replacement, the only accepted not-printed outcome is closing the cancelled
        // order with no replacement fields set.
        return result.ResolutionOutcome == "closed_cancelled_order" &&
            !result.ReplacementCreated && !result.ReplacementIntentId.HasValue;
    }

    /// <summary>Matching stale replays are accepted only for the same committed resolution.</summary>
    public static bool IsAuthoritativeLocalUnknownResolutionResult(ResolvePrintAttemptResult result, string stagedResolution)
        => (stagedResolution == "confirmed_printed" || stagedResolution == "confirmed_not_printed") &&
           IsValidLocalUnknownResolutionResult(result) &&
           (result.Resolution == stagedResolution || result.IdempotentReplay);

    /// <summary>
    /// Returns true only when the stored mode or cutover changed. Example: from legacy,
    /// ("intent_v1", X) stores the mode and X and returns true. Repeating it with X returns false.
    /// Sending Y throws, and sending ("legacy", null) returns false with nothing changed.
    /// </summary>
    public static bool ApplyProtocolMode(LocalClientState state, string protocolMode, string cutoverAt, DateTimeOffset nowUtc)
    {
        if (state == null) throw new ArgumentNullException(nameof(state));
        if (protocolMode != "legacy" && protocolMode != "intent_v1")
            throw new ArgumentException("Print protocol mode is invalid.", nameof(protocolMode));
        // A downgrade request is ignored before any cutover check, so even a malformed legacy
        // request returns false on an intent terminal.
        if (state.PrintProtocolMode == "intent_v1" && protocolMode == "legacy") return false;
        // A mode carries its cutover inseparably: intent_v1 without a cutover and legacy
        // with one are both invalid, so a dropped cutover can never downgrade an intent terminal to legacy.
        if ((protocolMode == "legacy" && cutoverAt != null) || (protocolMode == "intent_v1" && cutoverAt == null))
            throw new ArgumentException("Print protocol mode and cutover are invalid.");
        // This validates the cutover format, throwing on a bad value, and rewrites it in UTC
        // round-trip form so the ordinal comparison below is exact.
        string nextCutover = NormalizeStrictUtcTimestamp(cutoverAt);
        // The activation decision is immutable once made. A repeated equal decision must
        // stay byte-idempotent; a terminal already in intent_v1 must not silently rewrite
        // its cutover, because server legacy rejection after cutover depends on it.
        if (state.PrintProtocolMode == "intent_v1" && state.PrintProtocolCutoverAtUtc != null &&
            nextCutover != null && !string.Equals(state.PrintProtocolCutoverAtUtc, nextCutover, StringComparison.Ordinal))
            throw new InvalidOperationException("Print protocol cutover changed after activation.");
        // Equal modes are a no-op except for an intent terminal stored without a cutover, which
        // accepts the newly supplied one.
        if (state.PrintProtocolMode == protocolMode &&
            (protocolMode != "intent_v1" || state.PrintProtocolCutoverAtUtc != null || nextCutover == null))
            return false;
        state.PrintProtocolMode = protocolMode;
        state.PrintProtocolCutoverAtUtc = nextCutover;
        // LastSuccessfulSyncUtc is stamped only when the mode or cutover actually changed.
        state.LastSuccessfulSyncUtc = nowUtc.UtcDateTime.ToString("O");
        state.Normalize();
        return true;
    }

    /// <summary>
    /// Same as the overload below with the purpose fixed to kitchen_ticket.
    /// </summary>
    public static PrintAttempt BeginIntentClaim(
        LocalClientState state, long intentId, string intentKey, long orderId, string claimToken,
        string deviceId, string printerName, int paperWidthMm, string documentHash, DateTimeOffset nowUtc)
        => BeginIntentClaim(state, intentId, intentKey, orderId, "kitchen_ticket", claimToken, deviceId,
            printerName, paperWidthMm, documentHash, nowUtc);

    /// <summary>
    /// Opens a new intent attempt in "claiming" state. The terminal must be in intent_v1 mode. The
    /// IDs must be positive, the intent key at most 160 characters, the purpose known, and the
    /// claim token a canonical UUID v4. The device and printer must be non-blank, and the paper 58
    /// or 80 mm. A null document hash is allowed here and filled in later by ApplyOutputStarted.
    /// </summary>
    public static PrintAttempt BeginIntentClaim(
        LocalClientState state, long intentId, string intentKey, long orderId, string purpose, string claimToken,
        string deviceId, string printerName, int paperWidthMm, string documentHash, DateTimeOffset nowUtc)
    {
        if (state == null) throw new ArgumentNullException(nameof(state));
        if (state.PrintProtocolMode != "intent_v1" || intentId <= 0 || orderId <= 0 ||
            string.IsNullOrWhiteSpace(intentKey) || intentKey.Length > 160 || !ValidPurpose(purpose) ||
            !Networking.MerchantApiClient.IsCanonicalUuidV4(claimToken) ||
            string.IsNullOrWhiteSpace(deviceId) || string.IsNullOrWhiteSpace(printerName) ||
            (paperWidthMm != 58 && paperWidthMm != 80) || (documentHash != null && !ReceiptDocumentHash.IsValid(documentHash)))
            throw new ArgumentException("Print intent claim identity is invalid.");
        // Exactly-once claims are intentionally single-flight per terminal. This also prevents a
        // second intent from taking ownership when one exact pre-output automatic receipt was consumed.
        if (state.PrintAttempts.Any(item => item != null && item.ProtocolVersion == 2 &&
                string.Equals(item.ClaimToken, claimToken, StringComparison.Ordinal)))
            throw new InvalidOperationException("This print claim token already has local evidence.");
        // HasPrintDeviceFence blocks every new claim until the unresolved output evidence is
        // cleared.
        if (state.HasPrintDeviceFence)
            throw new InvalidOperationException("This terminal has unresolved output evidence.");
        // A second attempt for the same intent, matched by ID or by key, is refused regardless of
        // the earlier attempt's state.
        if (state.PrintAttempts.Any(item => item != null && item.ProtocolVersion == 2 &&
                (item.IntentId == intentId || string.Equals(item.IntentKey, intentKey, StringComparison.Ordinal))))
            throw new InvalidOperationException("This print intent already has local evidence.");
        string printerFingerprint = Redaction.Fingerprint(printerName);
        // The unresolved cap counts intent attempts only, separately from legacy ones.
        if (state.PrintAttempts.Count(item => item != null && item.ProtocolVersion == 2 && item.IsUnresolved) >= LocalClientState.MaximumUnresolvedPrintAttempts)
            throw new InvalidOperationException("Unresolved print capacity is full.");
        string now = nowUtc.UtcDateTime.ToString("O");
        var attempt = new PrintAttempt
        {
            ProtocolVersion = 2,
            IntentId = intentId,
            IntentKey = intentKey,
            EventKey = intentKey,
            Purpose = purpose,
            OrderId = orderId,
            ClaimToken = claimToken,
            ExecutorDeviceFingerprint = Redaction.Fingerprint(deviceId),
            PrinterFingerprint = printerFingerprint,
            PaperWidthMm = paperWidthMm,
            DocumentHash = documentHash,
            State = "claiming",
            SafeCode = "claim_token_persisted",
            CreatedAtUtc = now,
            UpdatedAtUtc = now
        };
        state.PrintAttempts.Insert(0, attempt);
        state.Normalize();
        return attempt;
    }

    /// <summary>Consumes one exact server-declared no-side-effect stop so polling can move to the next work.</summary>
    public static void ApplyStoppedAutomaticIntent(
        PrintAttempt attempt,
        Networking.ApiException error,
        DateTimeOffset nowUtc)
    {
        // Accepts only a front_receipt attempt still in "claiming" with no attempt ID, no epoch,
        // no output evidence and no pending report or reconciliation. The error must also identify
        // this intent as a stopped automatic print.
        if (attempt == null || attempt.ProtocolVersion != 2 || attempt.State != "claiming" ||
            attempt.Purpose != "front_receipt" || attempt.AttemptId != 0 || attempt.ClaimEpoch != 0 ||
            attempt.OutputStartedEvidence || attempt.ServerResultPending || attempt.PendingServerResult != null ||
            attempt.ServerReconciliationRequired || error == null ||
            !error.IsStoppedAutomaticPrintIntent(attempt.IntentId))
            throw new InvalidOperationException("A matching stopped automatic pre-claim is required.");
        // The row stays in the list as "expired", so its claim token and intent still block a
        // repeat BeginIntentClaim.
        attempt.State = "expired";
        // The server's termination reason is kept in the code behind a server_ prefix.
        attempt.SafeCode = "server_" + error.TerminationReason;
        attempt.UpdatedAtUtc = nowUtc.UtcDateTime.ToString("O");
    }

    public static void ApplyClaim(PrintAttempt attempt, ClaimPrintIntentResult result, DateTimeOffset nowUtc)
    {
        // The server must report "claimed" with a positive attempt ID and epoch; these values then
        // bind every later response for this attempt.
        if (attempt == null || attempt.ProtocolVersion != 2 || attempt.State != "claiming" || result == null
            || result.AttemptId <= 0 || result.ClaimEpoch <= 0 || result.State != "claimed")
            throw new InvalidOperationException("A claiming print intent is required.");
        attempt.AttemptId = result.AttemptId;
        attempt.ClaimEpoch = result.ClaimEpoch;
        // A blank lease time is stored as null, and a malformed one throws ArgumentException.
        attempt.LeaseExpiresAtUtc = NormalizeUtcTimestamp(result.LeaseExpiresAt);
        attempt.State = "claimed";
        attempt.SafeCode = "claim_confirmed";
        attempt.UpdatedAtUtc = nowUtc.UtcDateTime.ToString("O");
    }

    public static void MarkStartRequestPending(PrintAttempt attempt, DateTimeOffset nowUtc)
    {
        if (attempt == null || attempt.ProtocolVersion != 2 || attempt.State != "claimed")
            throw new InvalidOperationException("A claimed print intent is required.");
        // Moves to "authorizing" before the start request is sent, so ApplyOutputStarted and
        // ApplyRecovery can tell a request was in flight.
        attempt.State = "authorizing";
        attempt.SafeCode = "output_start_request_pending";
        attempt.UpdatedAtUtc = nowUtc.UtcDateTime.ToString("O");
    }

    public static void FailIntentPreflight(PrintAttempt attempt, string safeCode, DateTimeOffset nowUtc)
    {
        // A preflight failure is allowed only before any local output evidence, in "claimed",
        // "authorizing" or "authorized" state.
        if (attempt == null || attempt.ProtocolVersion != 2 || attempt.OutputStartedEvidence ||
            (attempt.State != "claimed" && attempt.State != "authorizing" && attempt.State != "authorized"))
            throw new InvalidOperationException("A pre-output print attempt is required.");
        attempt.State = "failed_preflight";
        // This queues a failed_preflight result report; MarkResultAcknowledged clears it only when
        // the server echoes the same state.
        attempt.PendingServerResult = "failed_preflight";
        attempt.ServerResultPending = true;
        attempt.SafeCode = Redaction.SafeCode(safeCode);
        attempt.UpdatedAtUtc = nowUtc.UtcDateTime.ToString("O");
    }

    public static void ApplyOutputStarted(PrintAttempt attempt, StartPrintAttemptResult result, DateTimeOffset nowUtc)
    {
        // The server's start response must match the attempt ID and epoch, report
        // "output_started", and carry a receipt whose hash matches. If the attempt already has a
        // hash, the response must carry the same one. A repeated response is accepted while the
        // attempt is still "authorized".
        if (attempt == null || attempt.ProtocolVersion != 2 ||
            (attempt.State != "authorizing" && attempt.State != "authorized") || result == null ||
            result.AttemptId != attempt.AttemptId || result.ClaimEpoch != attempt.ClaimEpoch ||
            result.State != "output_started" || result.Receipt == null ||
            !ReceiptDocumentHash.Matches(result.Receipt, result.DocumentHash) ||
            (attempt.DocumentHash != null && !string.Equals(attempt.DocumentHash, result.DocumentHash, StringComparison.Ordinal)))
            throw new InvalidOperationException("Print output authorization is invalid.");
        attempt.DocumentHash = result.DocumentHash;
        // The server's output_started is a permission, so locally the attempt becomes
        // "authorized"; "output_started" is set only by MarkLocalOutputStarted.
        attempt.State = "authorized";
        attempt.OutputStartedEvidence = false;
        attempt.SafeCode = "output_authorized_persisted";
        attempt.UpdatedAtUtc = nowUtc.UtcDateTime.ToString("O");
    }

    public static void MarkLocalOutputStarted(PrintAttempt attempt, DateTimeOffset nowUtc)
    {
        // Printing requires the permission from ApplyOutputStarted and a valid stored document
        // hash.
        if (attempt == null || attempt.ProtocolVersion != 2 || attempt.State != "authorized" ||
            !ReceiptDocumentHash.IsValid(attempt.DocumentHash))
            throw new InvalidOperationException("An authorized print attempt is required.");
        // Called right before the job goes to the printer; if the process stops here,
        // RecoverInterruptedIntentAttempts turns it into "unknown".
        attempt.State = "output_started";
        attempt.OutputStartedEvidence = true;
        attempt.SafeCode = "local_output_started_persisted";
        attempt.UpdatedAtUtc = nowUtc.UtcDateTime.ToString("O");
    }

    public static void CompleteIntentSubmission(PrintAttempt attempt, PrintSubmissionResult submission, DateTimeOffset nowUtc)
    {
        // Each disposition queues a result report whose value equals the new state, so
        // MarkResultAcknowledged can match the server's echo.
        if (attempt == null || attempt.ProtocolVersion != 2 || attempt.State != "output_started" ||
            submission == null)
            throw new InvalidOperationException("An output-started print attempt is required.");
        if (submission.Disposition == PrintSubmissionDisposition.Accepted)
        {
            attempt.State = "submitted";
            attempt.PendingServerResult = "submitted";
        }
        else if (submission.Disposition == PrintSubmissionDisposition.PreflightRejected)
        {
            // Hardware/job refusal before a job is durably accepted; generic code/spooler noise is Unknown.
            attempt.State = "failed_preflight";
            attempt.PendingServerResult = "failed_preflight";
        }
        else
        {
            // Any disposition other than Accepted or PreflightRejected is treated as possible
            // output and stays unknown.
            attempt.State = "unknown";
            attempt.PendingServerResult = "unknown";
        }
        attempt.ServerResultPending = true;
        attempt.SafeCode = Redaction.SafeCode(submission.SafeCode);
        attempt.UpdatedAtUtc = nowUtc.UtcDateTime.ToString("O");
    }

    public static bool ApplyRecovery(PrintAttempt attempt, RecoverablePrintAttempt recovery, DateTimeOffset nowUtc)
    {
        // Returns false, with nothing changed, unless the recovery matches the intent, order and
        // purpose and has a positive ID and epoch. A local attempt ID or epoch of 0 matches any
        // server value; a set one must be equal.
        if (attempt == null || attempt.ProtocolVersion != 2 || recovery == null ||
            recovery.IntentId != attempt.IntentId || recovery.OrderId != attempt.OrderId ||
            !string.Equals(recovery.Purpose, attempt.Purpose, StringComparison.Ordinal) ||
            recovery.AttemptId <= 0 || recovery.ClaimEpoch <= 0 ||
            (attempt.AttemptId > 0 && attempt.AttemptId != recovery.AttemptId) ||
            (attempt.ClaimEpoch > 0 && attempt.ClaimEpoch != recovery.ClaimEpoch))
            return false;
        // An unknown recovery is taken over by any non-final attempt, including "claiming" and
        // "submitted".
        if (recovery.State == "unknown")
        {
            // Keep terminal local evidence sovereign; only nonterminal
            // evidence can be escalated by a server-owned unknown recovery.
            if (attempt.State == "confirmed" || attempt.State == "failed" || attempt.State == "failed_preflight" ||
                attempt.State == "expired")
                return false;
            // The server's ID, epoch and lease replace the local ones, and output is assumed
            // possible.
            attempt.AttemptId = recovery.AttemptId;
            attempt.ClaimEpoch = recovery.ClaimEpoch;
            attempt.LeaseExpiresAtUtc = NormalizeUtcTimestamp(recovery.LeaseExpiresAt);
            attempt.State = "unknown";
            attempt.OutputStartedEvidence = true;
            // Server authority supersedes a stale read-only queue, so ordinary cards cannot be
            // trapped behind a result report that the server will reject after the transition.
            attempt.ServerResultPending = false;
            attempt.PendingServerResult = null;
            attempt.ServerReconciliationRequired = false;
            attempt.SafeCode = "unknown_result_recovered";
            attempt.UpdatedAtUtc = nowUtc.UtcDateTime.ToString("O");
            return true;
        }
        // Apart from "unknown", only "claimed" and "output_started" recoveries are applied.
        if (recovery.State != "claimed" && recovery.State != "output_started") return false;
        // Only the pre-output states claiming, claimed, authorizing and authorized can be moved by
        // these recoveries; anything later returns false.
        if (attempt.State == "output_started" || attempt.State == "unknown" || attempt.State == "submitted" ||
            attempt.State == "failed_preflight" || attempt.State == "confirmed" || attempt.State == "failed" ||
            attempt.State == "expired")
            return false;
        // An "authorized" attempt already holds output permission, so a "claimed" recovery must
        // not move it back.
        if (recovery.State == "claimed" && attempt.State == "authorized") return false;
        attempt.AttemptId = recovery.AttemptId;
        attempt.ClaimEpoch = recovery.ClaimEpoch;
        attempt.LeaseExpiresAtUtc = NormalizeUtcTimestamp(recovery.LeaseExpiresAt);
        if (recovery.State == "claimed")
        {
            attempt.State = "claimed";
            attempt.SafeCode = "claim_recovered";
        }
        else
        {
            // Example: a local "claimed" attempt with an output_started recovery becomes
            // "authorizing" so the start request is sent again. An "authorized" attempt keeps its
            // state and stored hash, and only its ID, epoch and lease are refreshed.
            if (attempt.State != "authorized")
            {
                attempt.State = "authorizing";
                attempt.SafeCode = "output_start_recovery_pending";
            }
        }
        attempt.UpdatedAtUtc = nowUtc.UtcDateTime.ToString("O");
        return true;
    }

    /// <summary>A restored local backup must never restore this device's lease without server reconciliation.</summary>
    public static int MarkBackupReconciliationRequired(LocalClientState state, DateTimeOffset nowUtc)
    {
        // Runs in two passes and returns only the number of attempts newly flagged. Example: an
        // unflagged "authorized" row, an already-flagged "unknown" row with a staged choice, and a
        // flagged "submitted" row. The first pass clears the "submitted" row's flag. The second
        // flags the other two but counts only the "authorized" one, returning 1.
        if (state == null) throw new ArgumentNullException(nameof(state));
        // Closed server evidence cannot become active again just because an older local backup was
        // restored. Active intent rows still enter backup reconciliation.
        foreach (PrintAttempt attempt in state.PrintAttempts.Where(item => item != null && item.ProtocolVersion == 2 &&
            (item.State == "unknown" || item.State == "submitted" || item.State == "failed_preflight" || item.State == "expired") &&
            item.PendingResolution == null))
            attempt.ServerReconciliationRequired = false;
        int changed = 0;
        // A terminal operator choice is committed only after the server returns its result, so only
        // not-yet-committed resolution markers may be rewritten into backup reconciliation.
        foreach (PrintAttempt attempt in state.PrintAttempts.Where(item => item != null && item.ProtocolVersion == 2 &&
            (item.State == "claiming" || item.State == "claimed" || item.State == "authorizing" ||
             item.State == "authorized" || item.State == "output_started" || item.PendingResolution != null)))
        {
            if (!attempt.ServerReconciliationRequired) changed++;
            attempt.ServerReconciliationRequired = true;
            attempt.SafeCode = "backup_server_reconciliation_required";
            attempt.UpdatedAtUtc = nowUtc.UtcDateTime.ToString("O");
        }
        // The terminal-wide flag is recomputed from all intent rows, so it stays set while any
        // flagged row remains.
        state.PrintServerReconciliationRequired = state.PrintAttempts.Any(item =>
            item != null && item.ProtocolVersion == 2 && item.ServerReconciliationRequired);
        state.Normalize();
        return changed;
    }

    /// <summary>Applies a read-only authenticated server status while leaving report queueing to the caller.</summary>
    public static string ApplyServerStatus(PrintAttempt attempt, PrintAttemptStatus status, DateTimeOffset nowUtc)
    {
        // The status must match the attempt on ID, intent, order, epoch and purpose, compared
        // exactly, or this throws before anything changes.
        if (attempt == null || attempt.ProtocolVersion != 2 || status == null ||
            status.AttemptId != attempt.AttemptId || status.IntentId != attempt.IntentId ||
            status.OrderId != attempt.OrderId || status.ClaimEpoch != attempt.ClaimEpoch ||
            !string.Equals(status.Purpose, attempt.Purpose, StringComparison.Ordinal))
            throw new InvalidOperationException("A matching server print status is required.");
        // The lease is copied before the branches below, so it is updated even when a later check
        // throws.
        attempt.LeaseExpiresAtUtc = NormalizeUtcTimestamp(status.LeaseExpiresAt);
        // A committed resolution takes priority over the attempt state and clears every queued
        // report, staged choice and reconciliation flag.
        if (status.Resolution != null)
        {
            // The operator may ambiguously retry while this read is running. A retry can create queued
            // result-acknowledgement work even though the server already has its terminal transition.
            // The committed server resolution is authoritative and clears every old pending marker.
            attempt.ServerResultPending = false;
            attempt.PendingServerResult = null;
            attempt.PendingResolution = null;
            attempt.ServerReconciliationRequired = false;
            attempt.ResolutionOutcome = status.ResolutionOutcome;
            if (status.Resolution == "confirmed_printed")
            {
                attempt.State = "confirmed";
                // Both resolutions set the evidence flag, because a resolution is only reached
                // after output was in doubt.
                attempt.OutputStartedEvidence = true;
                attempt.ReplacementIntentId = 0;
                attempt.SafeCode = "server_resolution_confirmed_printed";
            }
            else if (status.Resolution == "confirmed_not_printed")
            {
                attempt.State = "failed";
                attempt.OutputStartedEvidence = true;
                attempt.ReplacementIntentId = status.ReplacementIntentId.GetValueOrDefault();
                // Any not-printed outcome other than replacement_created is coded as closing the
                // cancelled order.
                attempt.SafeCode = status.ResolutionOutcome == "replacement_created"
                    ? "server_resolution_replacement_created"
                    : "server_resolution_closed_cancelled_order";
            }
            else throw new InvalidOperationException("Server print resolution is invalid.");
            attempt.UpdatedAtUtc = nowUtc.UtcDateTime.ToString("O");
            return ServerStatusConverged;
        }
        switch (status.AttemptState)
        {
            // Pulls the attempt back to "claimed" and drops any queued report; the reconciliation
            // flag is left as it was.
            case "claimed":
                // The lease can still exist before the claim response reaches the device.
                // Show it as claimed without leaving a stale result report pending.
                attempt.State = "claimed";
                attempt.OutputStartedEvidence = false;
                attempt.ServerResultPending = false;
                attempt.PendingServerResult = null;
                attempt.SafeCode = "server_claim_reconciliation_pending";
                attempt.UpdatedAtUtc = nowUtc.UtcDateTime.ToString("O");
                return ServerLeaseActive;
            case "output_started":
                // A status GET cannot reclaim ownership or advance the epoch; an explicit recovery call is required.
                attempt.SafeCode = "server_output_recovery_required";
                attempt.UpdatedAtUtc = nowUtc.UtcDateTime.ToString("O");
                return ServerRecoveryRequired;
            case "submitted":
                attempt.State = "submitted";
                attempt.OutputStartedEvidence = true;
                break;
            case "confirmed":
                attempt.State = "confirmed";
                attempt.OutputStartedEvidence = true;
                break;
            case "failed_preflight":
                attempt.State = "failed_preflight";
                // The evidence flag follows whether the server recorded an output start time for
                // this failed preflight.
                attempt.OutputStartedEvidence = status.OutputStartedAt != null;
                break;
            case "expired":
                attempt.State = "expired";
                attempt.OutputStartedEvidence = false;
                break;
            case "unknown":
                attempt.State = "unknown";
                attempt.OutputStartedEvidence = true;
                break;
            // An unrecognized attempt state throws after the lease was already updated above.
            default: throw new InvalidOperationException("Server print status is invalid.");
        }
        // All converged branches clear the queued report and the reconciliation flag.
        attempt.ServerResultPending = false;
        attempt.PendingServerResult = null;
        attempt.ServerReconciliationRequired = false;
        attempt.SafeCode = status.AttemptState == "unknown"
            ? "server_unknown_reconciled"
            : "server_terminal_status_reconciled";
        attempt.UpdatedAtUtc = nowUtc.UtcDateTime.ToString("O");
        return ServerStatusConverged;
    }

    /// <summary>Recomputes the startup sign-in fence from durable v2 server-sync markers.</summary>
    public static void RefreshServerReconciliationFence(LocalClientState state)
    {
        // The fence is rebuilt from scratch, so it is lifted only when no intent row still carries
        // the reconciliation flag.
        if (state == null) throw new ArgumentNullException(nameof(state));
        state.PrintServerReconciliationRequired = state.PrintAttempts.Any(item =>
            item != null && item.ProtocolVersion == 2 && item.ServerReconciliationRequired);
        state.Normalize();
    }

    /// <summary>Applies the exact response from the explicit Start Print recovery operation.</summary>
    public static void ApplyServerRecoveryResult(PrintAttempt attempt, RecoverPrintAttemptResult result, DateTimeOffset nowUtc)
    {
        // Matches on attempt and intent IDs only; unlike ApplyServerStatus, the claim epoch is not
        // compared.
        if (attempt == null || attempt.ProtocolVersion != 2 || result == null ||
            attempt.AttemptId != result.AttemptId || attempt.IntentId != result.IntentId)
            throw new InvalidOperationException("A matching server recovery result is required.");
        // The only accepted shapes are unknown/unknown, and expired with an intent that is
        // pending, failed_preflight or cancelled; anything else throws before any field changes.
        if (result.State == "unknown" && result.IntentState == "unknown")
        {
            attempt.State = "unknown";
            attempt.OutputStartedEvidence = true;
            attempt.SafeCode = "server_output_recovered_unknown";
        }
        else if (result.State == "expired" && (result.IntentState == "pending" ||
            result.IntentState == "failed_preflight" || result.IntentState == "cancelled"))
        {
            attempt.State = "expired";
            attempt.OutputStartedEvidence = false;
            attempt.SafeCode = result.IntentState == "cancelled"
                ? "server_claim_expired_cancelled_order"
                : "server_claim_expired_released";
        }
        else throw new InvalidOperationException("Server recovery result is invalid.");
        // A blank lease in the response keeps the stored lease instead of erasing it.
        attempt.LeaseExpiresAtUtc = NormalizeUtcTimestamp(result.LeaseExpiresAt) ?? attempt.LeaseExpiresAtUtc;
        attempt.ServerResultPending = false;
        attempt.PendingServerResult = null;
        attempt.ServerReconciliationRequired = false;
        attempt.UpdatedAtUtc = nowUtc.UtcDateTime.ToString("O");
    }

    public static void ExpireClaimForReassignment(PrintAttempt attempt, DateTimeOffset nowUtc)
    {
        // Allowed only before output permission: "claiming", "claimed" or "authorizing" with no
        // evidence; no result report is queued.
        if (attempt == null || attempt.ProtocolVersion != 2 || attempt.OutputStartedEvidence ||
            (attempt.State != "claiming" && attempt.State != "claimed" && attempt.State != "authorizing"))
            throw new InvalidOperationException("A pre-output print claim is required.");
        attempt.State = "expired";
        attempt.SafeCode = "server_released_claim";
        attempt.UpdatedAtUtc = nowUtc.UtcDateTime.ToString("O");
    }

    public static void MarkResultAcknowledged(PrintAttempt attempt, ReportPrintAttemptResult result, DateTimeOffset nowUtc)
    {
        // The server's echo must carry the same attempt ID and exactly the state that was queued.
        // Example: after an Accepted submission queues "submitted", an echo of "submitted" clears
        // it, while "unknown" throws.
        if (attempt == null || attempt.ProtocolVersion != 2 || !attempt.ServerResultPending ||
            result == null || result.AttemptId != attempt.AttemptId ||
            !string.Equals(result.State, attempt.PendingServerResult, StringComparison.Ordinal))
            throw new InvalidOperationException("A matching pending print result is required.");
        attempt.ServerResultPending = false;
        attempt.ServerReconciliationRequired = false;
        attempt.PendingServerResult = null;
        // An unknown result keeps a distinct acknowledgement code so it still reads as ambiguous.
        attempt.SafeCode = attempt.State == "unknown" ? "unknown_result_acknowledged" : "result_acknowledged";
        attempt.UpdatedAtUtc = nowUtc.UtcDateTime.ToString("O");
    }

    public static int RecoverInterruptedIntentAttempts(LocalClientState state, DateTimeOffset nowUtc)
    {
        if (state == null) throw new ArgumentNullException(nameof(state));
        int changed = 0;
        // Only "output_started" rows change: output may already be on paper, so they become
        // "unknown" with an unknown report queued. Every other state keeps its lease and the call
        // that was in progress.
        foreach (PrintAttempt attempt in state.PrintAttempts.Where(item => item != null && item.ProtocolVersion == 2))
        {
            // Moving output is the only intent state recovered before a read-only server status poll.
            // Earlier-state crashes retain their exact lease and safely resume an idempotent operation.
            if (attempt.State == "output_started")
            {
                attempt.State = "unknown";
                attempt.ServerReconciliationRequired = false;
                attempt.PendingServerResult = "unknown";
                attempt.ServerResultPending = true;
                attempt.SafeCode = "process_interrupted_after_output_started";
                attempt.UpdatedAtUtc = nowUtc.UtcDateTime.ToString("O");
                changed++;
            }
        }
        // The fence is recomputed even when nothing changed, so it always reflects the current
        // flags.
        RefreshServerReconciliationFence(state);
        return changed;
    }

    /// <summary>
    /// Returns true when any intent attempt for this printer is "unknown". The name is
    /// fingerprinted before comparison, and a null state or blank name gives false.
    /// </summary>
    public static bool HasUnknownForPrinter(LocalClientState state, string printerName)
    {
        if (state == null || string.IsNullOrWhiteSpace(printerName)) return false;
        string printerFingerprint = Redaction.Fingerprint(printerName);
        return state.PrintAttempts.Any(item => item != null && item.ProtocolVersion == 2 &&
                item.State == "unknown" && string.Equals(item.PrinterFingerprint, printerFingerprint, StringComparison.Ordinal));
    }

    /// <summary>
    /// Purposes accepted by BeginIntentClaim; any other value makes the claim identity invalid.
    /// </summary>
    private static bool ValidPurpose(string purpose) =>
        purpose == "front_receipt" || purpose == "kitchen_ticket" || purpose == "pickup_label" || purpose == "manual_reprint";

    /// <summary>
    /// Used for caller-supplied cutover and trigger times. Only null means absent; an empty string
    /// still goes to the strict parser. The result is UtcDateTime in round-trip form, which ends in
    /// "Z".
    /// </summary>
    private static string NormalizeStrictUtcTimestamp(string value)
    {
        if (value == null) return null;
        if (!StrictUtcTimestamp.TryParse(value, out DateTimeOffset parsed))
            throw new ArgumentException("Print protocol timestamp is invalid.");
        return parsed.UtcDateTime.ToString("O");
    }

    /// <summary>
    /// Used for server lease times. Unlike the strict version, blank or whitespace input also
    /// returns null, while malformed text still throws.
    /// </summary>
    private static string NormalizeUtcTimestamp(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        if (!StrictUtcTimestamp.TryParse(value, out DateTimeOffset parsed))
            throw new ArgumentException("Print protocol timestamp is invalid.");
        return parsed.UtcDateTime.ToString("O");
    }
}
