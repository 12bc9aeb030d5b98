using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EvviRa.MerchantTerminal.Contracts;
using EvviRa.MerchantTerminal.Diagnostics;
using EvviRa.MerchantTerminal.Networking;
using EvviRa.MerchantTerminal.Persistence;
using EvviRa.MerchantTerminal.Printing;
using EvviRa.MerchantTerminal.Runtime;
using EvviRa.MerchantTerminal.Windows.Diagnostics;

namespace EvviRa.MerchantTerminal.Windows.Runtime;

public sealed partial class TerminalController : IDisposable
{
    /// <summary>
    /// Newest local v2 attempt for the same intent, order and purpose, with the same attempt id or
    /// still unbound (id 0) and awaiting reconciliation. CreatedAtUtc is compared ordinally, which
    /// orders correctly only for same-format "O" UTC strings.
    /// </summary>
    private PrintAttempt MatchingRecoveryAttempt(RecoverablePrintAttempt recovery) =>
        StateSnapshot.PrintAttempts
            .Where(item => item is not null && item.ProtocolVersion == 2 &&
                item.IntentId == recovery.IntentId && item.OrderId == recovery.OrderId &&
                string.Equals(item.Purpose, recovery.Purpose, StringComparison.Ordinal) &&
                (item.AttemptId == recovery.AttemptId ||
                 // 首次错误/过期回执可以发生在 claimed 耐久化之前或连接进程重启之后。
                 // claim_token、intent/order/purpose 和服务端单调 epoch 已共同绑定回执，
                 // 因此过渡期的未绑定回执必须同样被 predicate 接纳并由 reducer 完成就地升级。
                 (item.AttemptId == 0 && item.ServerReconciliationRequired)))
            .OrderByDescending(item => item.CreatedAtUtc, StringComparer.Ordinal)
            .FirstOrDefault();

    /// <summary>
    /// An unbound local claim (id 0, still claiming) whose intent the server still lists as pending
    /// was never bound on the server, so it is expired and the intent becomes claimable again.
    /// </summary>
    private void ReleaseUnboundBackupClaims(TerminalPrintIntentPage page)
    {
        // Keys join id and intent key with "\n", e.g. "42\nabc", so both must match.
        var serverPendingKeys = new HashSet<string>(
            page.Items.Where(item => item.State == "pending")
                .Select(item => item.Id.ToString(CultureInfo.InvariantCulture) + "\n" + item.IntentKey),
            StringComparer.Ordinal);
        var changed = false;
        lock (stateGate)
        {
            // The change is made on a clone, and state is replaced only after Save succeeds; a
            // failed save leaves memory untouched. The other persisting methods follow the same
            // rule.
            var candidate = Clone(state);
            foreach (var attempt in candidate.PrintAttempts.Where(item =>
                         item is not null && item.ProtocolVersion == 2 &&
                         item.ServerReconciliationRequired && item.AttemptId == 0 &&
                         item.State == "claiming"))
            {
                var localKey = attempt.IntentId.ToString(CultureInfo.InvariantCulture) + "\n" + attempt.IntentKey;
                if (!serverPendingKeys.Contains(localKey))
                {
                    continue;
                }

                attempt.State = "expired";
                attempt.ServerReconciliationRequired = false;
                attempt.SafeCode = "backup_unbound_claim_released";
                attempt.UpdatedAtUtc = DateTimeOffset.UtcNow.UtcDateTime.ToString("O");
                changed = true;
            }

            if (changed)
            {
                // The fence is recomputed because reconciliation flags were just cleared.
                PrintStateMachine.RefreshServerReconciliationFence(candidate);
                stateStore.Save(candidate);
                state = candidate;
            }
        }
        // Raised outside the lock so handlers do not run while stateGate is held.
        if (changed)
        {
            RaiseState();
        }
    }

    private static bool LeaseExpired(PrintAttempt attempt) => attempt is null || LeaseExpired(attempt.LeaseExpiresAtUtc);

    /// <summary>
    /// A missing or unparseable expiry counts as expired.
    /// </summary>
    private static bool LeaseExpired(string value) => !TryParseStrictUtc(value, out var expires) || expires <= DateTimeOffset.UtcNow;

    /// <summary>
    /// Applies a server recovery to the matching local attempt. Unbound matches here use
    /// IsUnresolved, which is broader than in MatchingRecoveryAttempt. Returns null, and saves
    /// nothing, when no attempt matched or ApplyRecovery refused.
    /// </summary>
    private PrintAttempt TryPersistRecovery(RecoverablePrintAttempt recovery)
    {
        PrintAttempt? result = null;
        lock (stateGate)
        {
            var candidate = Clone(state);
            var attempt = candidate.PrintAttempts
                .Where(item => item is not null && item.ProtocolVersion == 2 &&
                    item.IntentId == recovery.IntentId && item.OrderId == recovery.OrderId &&
                    string.Equals(item.Purpose, recovery.Purpose, StringComparison.Ordinal) &&
                    (item.AttemptId == recovery.AttemptId ||
                     (item.AttemptId == 0 && item.IsUnresolved)))
                .OrderByDescending(item => item.CreatedAtUtc, StringComparer.Ordinal)
                .FirstOrDefault();
            if (attempt is null || !PrintStateMachine.ApplyRecovery(attempt, recovery, DateTimeOffset.UtcNow))
            {
                return null;
            }
            // 错误/设备过期回执在升级成功后立即退出待定未知列表。若继续保留旧未知记录，
            // 后续 resolved outcome 将命中同一 attempt 并被拒绝，打印只能在本次真实
            // 错误中永久停滞。
            candidate.ServerUnknownPrintAttempts.RemoveAll(item => item.AttemptId == recovery.AttemptId);
            PrintStateMachine.RefreshServerReconciliationFence(candidate);
            stateStore.Save(candidate);
            state = candidate;
            result = Clone(attempt);
        }
        RaiseState();
        return result;
    }

    /// <summary>
    /// Records a server attempt that has no local evidence. It throws if a local v2 attempt has the
    /// same id, or if an existing record differs in identity or epoch or is already resolved. Only
    /// the first sighting saves.
    /// </summary>
    private void PersistServerUnknownRecovery(RecoverablePrintAttempt recovery)
    {
        var changed = false;
        lock (stateGate)
        {
            if (state.PrintAttempts.FirstOrDefault(item => item is not null && item.ProtocolVersion == 2 && item.AttemptId == recovery.AttemptId) is not null)
            {
                throw new StateIntegrityException("Server unknown print conflicts with local evidence.");
            }
            var candidate = Clone(state);
            var current = candidate.ServerUnknownPrintAttempts.FirstOrDefault(item => item.AttemptId == recovery.AttemptId);
            if (current is null)
            {
                current = new ServerUnknownPrintAttempt
                {
                    IntentId = recovery.IntentId,
                    AttemptId = recovery.AttemptId,
                    OrderId = recovery.OrderId,
                    Purpose = recovery.Purpose,
                    ClaimEpoch = recovery.ClaimEpoch,
                    OutputStartedAt = TryParseStrictUtc(recovery.OutputStartedAt, out var output) ?
                        output.UtcDateTime.ToString("O") :
                        null
                };
                candidate.ServerUnknownPrintAttempts.Add(current);
                changed = true;
            }
            else
            {
                // 协调下界通常通过只含 attempt_id 的状态查询到达。这里必须在未知/
                // 已解决所有路径上重复执行身份与 epoch 校验；否则远端可用不同订单或
                // purpose 复用同一 attempt，诱导客户端将“处理方式已知”误报为授权。
                if (current.IntentId != recovery.IntentId || current.OrderId != recovery.OrderId ||
                    current.ClaimEpoch != recovery.ClaimEpoch ||
                    !string.Equals(current.Purpose, recovery.Purpose, StringComparison.Ordinal))
                {
                    throw new StateIntegrityException("Server unknown print fence changed.");
                }
                if (current.IsResolved)
                {
                    // 已解决未知记录不能被后续明确终态覆盖或重新打开，
                    // 否则损坏/无效服务端响应会被伪装成本地未知记录。
                    throw new StateIntegrityException("Resolved server print returned to unknown recovery.");
                }
            }
            if (changed)
            {
                candidate.Normalize();
                stateStore.Save(candidate);
                state = candidate;
            }
        }
        if (changed)
        {
            diagnostics.Record("server_unknown_print_recovered", 0, recovery.OrderId, null, 0, null);
            RaiseState();
        }
    }

    /// <summary>
    /// The user's choice is saved before anything is sent. A server-only record accepts the same
    /// choice again but never a different one.
    /// </summary>
    private void PersistUnknownResolutionChoice(long intentId, long attemptId, string resolution)
    {
        lock (stateGate)
        {
            var candidate = Clone(state);
            var localAttempt = candidate.PrintAttempts.FirstOrDefault(item =>
                item is not null && item.ProtocolVersion == 2 &&
                item.IntentId == intentId && item.AttemptId == attemptId);
            if (localAttempt is not null)
            {
                PrintStateMachine.BeginUnknownResolution(localAttempt, resolution, DateTimeOffset.UtcNow);
            }
            else
            {
                var serverUnknown = candidate.ServerUnknownPrintAttempts.FirstOrDefault(item =>
                    !item.IsResolved && item.IntentId == intentId && item.AttemptId == attemptId);
                if (serverUnknown is null)
                {
                    throw new InvalidOperationException("待确认的打印记录已不存在");
                }

                if (serverUnknown.PendingResolution is not null && serverUnknown.PendingResolution != resolution)
                {
                    throw new InvalidOperationException("该打印记录已选择不同的确认结果");
                }

                serverUnknown.PendingResolution = resolution;
            }
            candidate.Normalize();
            stateStore.Save(candidate);
            state = candidate;
        }
        RaiseState();
    }

    /// <summary>
    /// Stores the server's answer. For server-only records the ids must match and the answer must
    /// be authoritative for the staged choice; otherwise it throws and the staged choice is kept.
    /// </summary>
    private void PersistUnknownResolutionResponse(long intentId, long attemptId, ResolvePrintAttemptResult response)
    {
        lock (stateGate)
        {
            var candidate = Clone(state);
            var localAttempt = candidate.PrintAttempts.FirstOrDefault(item =>
                item is not null && item.ProtocolVersion == 2 &&
                item.IntentId == intentId && item.AttemptId == attemptId);
            if (localAttempt is not null)
            {
                PrintStateMachine.ApplyUnknownResolution(localAttempt, response, DateTimeOffset.UtcNow);
            }
            else
            {
                var serverUnknown = candidate.ServerUnknownPrintAttempts.FirstOrDefault(item =>
                    !item.IsResolved && item.IntentId == intentId && item.AttemptId == attemptId);
                if (serverUnknown is null || serverUnknown.PendingResolution is null || response is null ||
                    response.IntentId != serverUnknown.IntentId || response.AttemptId != serverUnknown.AttemptId ||
                    !PrintStateMachine.IsAuthoritativeLocalUnknownResolutionResult(
                        response, serverUnknown.PendingResolution))
                {
                    throw new InvalidOperationException("待确认的服务端打印记录已变化");
                }
                serverUnknown.PendingResolution = null;
                serverUnknown.Resolution = response.Resolution;
                serverUnknown.ResolutionOutcome = response.ResolutionOutcome;
                serverUnknown.ReplacementIntentId = response.ReplacementIntentId ?? 0;
                serverUnknown.ResolvedAtUtc = DateTimeOffset.UtcNow.UtcDateTime.ToString("O");
                serverUnknown.LastStatusCheckedAtUtc = serverUnknown.ResolvedAtUtc;
            }
            candidate.Normalize();
            stateStore.Save(candidate);
            state = candidate;
        }
        RaiseState();
    }

    /// <summary>
    /// The claim is saved before any network call, so after a crash there is a local attempt to
    /// reconcile.
    /// </summary>
    private PrintAttempt PersistNewIntentAttempt(TerminalPrintIntent intent, TerminalSettings settings, string claimToken)
    {
        PrintAttempt attempt;
        lock (stateGate)
        {
            var candidate = Clone(state);
            attempt = PrintStateMachine.BeginIntentClaim(candidate, intent.Id, intent.IntentKey, intent.OrderId, intent.Purpose, claimToken, deviceId, settings.PrinterName, settings.PaperWidthMm, null, DateTimeOffset.UtcNow);
            candidate.Normalize();
            stateStore.Save(candidate);
            state = candidate;
            attempt = Clone(attempt);
        }
        RaiseState();
        return attempt;
    }

    /// <summary>
    /// Finds the attempt by claim token and throws if it is gone. After the mutation,
    /// PrintServerReconciliationRequired is recomputed over all v2 attempts. Returns a clone.
    /// </summary>
    private PrintAttempt PersistIntentMutation(string claimToken, Action<PrintAttempt> mutation)
    {
        if (mutation is null)
        {
            throw new ArgumentNullException(nameof(mutation));
        }
        PrintAttempt updated;
        lock (stateGate)
        {
            var candidate = Clone(state);
            var attempt = candidate.PrintAttempts.FirstOrDefault(item => item is not null && item.ProtocolVersion == 2 &&
                string.Equals(item.ClaimToken, claimToken, StringComparison.Ordinal))
                ?? throw new InvalidOperationException("本地打印尝试已不存在");
            mutation(attempt);
            candidate.PrintServerReconciliationRequired = candidate.PrintAttempts.Any(item =>
                item is not null && item.ProtocolVersion == 2 && item.ServerReconciliationRequired);
            candidate.Normalize();
            stateStore.Save(candidate);
            state = candidate;
            updated = Clone(attempt);
        }
        RaiseState();
        return updated;
    }

    /// <summary>
    /// Returns a clone so callers cannot change state outside the lock.
    /// </summary>
    private PrintAttempt IntentAttemptByToken(string claimToken)
    {
        lock (stateGate)
        {
            var attempt = state.PrintAttempts.FirstOrDefault(item => item is not null && item.ProtocolVersion == 2 &&
                string.Equals(item.ClaimToken, claimToken, StringComparison.Ordinal));
            return attempt is null ? null : Clone(attempt);
        }
    }

    private PrintAttempt LatestIntentAttempt(long intentId)
    {
        lock (stateGate)
        {
            var attempt = state.PrintAttempts
                .Where(item => item is not null && item.ProtocolVersion == 2 && item.IntentId == intentId)
                .OrderByDescending(item => item.CreatedAtUtc, StringComparer.Ordinal)
                .FirstOrDefault();
            return attempt is null ? null : Clone(attempt);
        }
    }

    /// <summary>
    /// Requires a logged-in account with a positive user id.
    /// </summary>
    private long RequireCurrentUserId()
    {
        var tokens = tokenStore.Load();
        if (tokens is null || tokens.UserId <= 0)
        {
            throw new InvalidOperationException("登录账号身份不可用，请重新登录");
        }
        return tokens.UserId;
    }

    /// <summary>
    /// A conflict exists while any unfinished manual request belongs to a different user.
    /// </summary>
    private bool HasManualPrintOwnershipConflict(long ownerUserId)
    {
        lock (stateGate)
        {
            return state.PendingManualPrintRequests.Any(item => item is not null && item.OwnerUserId != ownerUserId && !item.IsDurablyTerminal);
        }
    }

    private PendingManualPrintRequest FindManualPrintRequest(long orderId)
    {
        lock (stateGate)
        {
            var request = state.PendingManualPrintRequests
                .Where(item => item.OrderId == orderId)
                .OrderBy(item => item.CreatedAtUtc, StringComparer.Ordinal)
                .FirstOrDefault();
            return request is null ? null : Clone(request);
        }
    }

    /// <summary>
    /// Only in intent_v1 mode. If a request for the order exists it is returned unchanged and
    /// nothing is saved. When the list is full, the oldest finished request is dropped; with none
    /// finished the call refuses, so no unfinished request is ever lost.
    /// </summary>
    private PendingManualPrintRequest PersistManualPrintRequest(long orderId, long ownerUserId, ManualPrintSource source)
    {
        PendingManualPrintRequest request;
        lock (stateGate)
        {
            var candidate = Clone(state);
            if (candidate.PrintProtocolMode != "intent_v1")
            {
                throw new InvalidOperationException("当前打印协议不接受服务端手动打印请求");
            }

            request = candidate.PendingManualPrintRequests
                .Where(item => item.OrderId == orderId)
                .OrderBy(item => item.CreatedAtUtc, StringComparer.Ordinal)
                .FirstOrDefault();
            if (request is not null && request.OwnerUserId != ownerUserId && !request.IsDurablyTerminal)
            {
                throw new InvalidOperationException(ManualPrintOwnerMismatchMessage);
            }

            if (request is null)
            {
                if (candidate.PendingManualPrintRequests.Count >= LocalClientState.MaximumPendingManualPrintRequests)
                {
                    var removable = candidate.PendingManualPrintRequests
                        .Where(item => item.IsDurablyTerminal)
                        .OrderBy(item => item.CreatedAtUtc, StringComparer.Ordinal)
                        .FirstOrDefault();
                    if (removable is null)
                    {
                        throw new InvalidOperationException("待恢复的手动打印请求过多，请先保持终端联网");
                    }
                    candidate.PendingManualPrintRequests.Remove(removable);
                }

                request = NewManualPrintRequest(orderId, ownerUserId, source);
                candidate.PendingManualPrintRequests.Add(request);
                candidate.Normalize();
                stateStore.Save(candidate);
                state = candidate;
            }
            request = Clone(request);
        }
        RaiseState();
        return request;
    }

    /// <summary>
    /// Replaces the finished request in place with a new idempotency key, so the repeat becomes a
    /// new server request. Throws if the request changed or is no longer finished.
    /// </summary>
    private PendingManualPrintRequest ReplaceCompletedManualPrintRequest(PendingManualPrintRequest completed, long ownerUserId, ManualPrintSource source)
    {
        PendingManualPrintRequest request;
        lock (stateGate)
        {
            var candidate = Clone(state);
            var index = candidate.PendingManualPrintRequests.FindIndex(item => item.OrderId == completed.OrderId && string.Equals(item.IdempotencyKey, completed.IdempotencyKey, StringComparison.Ordinal));
            if (index < 0 || !candidate.PendingManualPrintRequests[index].IsDurablyTerminal)
            {
                throw new InvalidOperationException("补打任务状态已变化，请重新确认");
            }

            request = NewManualPrintRequest(completed.OrderId, ownerUserId, source);
            candidate.PendingManualPrintRequests[index] = request;
            candidate.Normalize();
            stateStore.Save(candidate);
            state = candidate;
            request = Clone(request);
        }
        RaiseState();
        return request;
    }

    /// <summary>
    /// Each request gets a fresh idempotency key; RequestId stays 0 until the server answers.
    /// </summary>
    private PendingManualPrintRequest NewManualPrintRequest(long orderId, long ownerUserId, ManualPrintSource source) => new PendingManualPrintRequest
    {
        OrderId = orderId,
        OwnerUserId = ownerUserId,
        OriginalIntentId = source.OriginalIntentId,
        OriginalPurpose = source.Purpose,
        OriginalTargetRoute = source.TargetRoute,
        OriginalTargetName = source.TargetName,
        IdempotencyKey = Guid.NewGuid().ToString(),
        CreatedAtUtc = DateTimeOffset.UtcNow.UtcDateTime.ToString("O")
    };

    /// <summary>
    /// Manual reprint, serialized by manualPrintGate. An unfinished request is settled before any
    /// new one, and the UI is asked for a source or a repeat confirmation before anything is
    /// persisted.
    /// </summary>
    private async Task<ManualPrintSubmission> CreateManualPrintIntentAsync(long orderId, ManualPrintSource? selectedSource, bool confirmRepeat, CancellationToken cancellationToken)
    {
        await manualPrintGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var ownerUserId = RequireCurrentUserId();
            var conflict = HasManualPrintOwnershipConflict(ownerUserId);
            SetPrintIssue(ref manualPrintOwnerIssue, conflict ? ManualPrintOwnerMismatchMessage : null);
            if (conflict)
            {
                throw new InvalidOperationException(ManualPrintOwnerMismatchMessage);
            }
            var request = FindManualPrintRequest(orderId);
            if (request is not null && !request.IsDurablyTerminal)
            {
                // If it is still unfinished after settling, the caller is told it is queued and no
                // new request is made.
                request = await SettleManualPrintRequestAsync(request, cancellationToken).ConfigureAwait(false);
                if (!request.IsDurablyTerminal)
                {
                    return new ManualPrintSubmission { RequestId = request.RequestId, IntentId = request.Intents.FirstOrDefault()?.IntentId ?? 0, AlreadyQueued = true, AvailableSources = new List<ManualPrintSource>(), UserMessage = "该订单的补打任务仍在处理中" };
                }
            }
            var sources = (await api.GetManualPrintSourcesAsync(orderId, cancellationToken).ConfigureAwait(false)).Items;
            // Without a selection, a source is picked automatically only when the server offers
            // exactly one. A selection must still be among the offered sources.
            var source = selectedSource is null
                ? sources.Count == 1 ? sources[0] : null
                : sources.FirstOrDefault(item => item.OriginalIntentId == selectedSource.OriginalIntentId);
            if (source is null && (selectedSource is not null || sources.Count == 0))
            {
                throw new InvalidOperationException(sources.Count == 0 ? "该订单暂无可补打的小票" : "补打来源已变化，请重新选择");
            }
            if (source is null || (request is not null && !confirmRepeat))
            {
                return new ManualPrintSubmission { RequiresSourceSelection = source is null, RequiresRepeatConfirmation = source is not null, AvailableSources = sources, UserMessage = source is null ? "请选择要补打的小票" : "该订单已补打过，确认再打印一次？" };
            }
            // Persisted before the create call, so a retry after a failure reuses the same
            // idempotency key.
            request = request is null ? PersistManualPrintRequest(orderId, ownerUserId, source) : ReplaceCompletedManualPrintRequest(request, ownerUserId, source);
            request = await SettleManualPrintRequestAsync(request, cancellationToken).ConfigureAwait(false);
            return new ManualPrintSubmission { RequestId = request.RequestId, IntentId = request.Intents[0].IntentId, AvailableSources = sources, UserMessage = request.TargetRoute == "cloud" ? "补打任务已发送到云打印机" : "补打任务已加入本机打印队列" };
        }
        finally
        {
            manualPrintGate.Release();
        }
    }

    /// <summary>
    /// With RequestId 0 the request is created under its idempotency key, which makes retries safe;
    /// otherwise it is read back. StatusReadbackCompleted is true only after a read-back.
    /// </summary>
    private async Task<PendingManualPrintRequest> SettleManualPrintRequestAsync(PendingManualPrintRequest request, CancellationToken cancellationToken)
    {
        var source = new ManualPrintSource { OriginalIntentId = request.OriginalIntentId, Purpose = request.OriginalPurpose, TargetRoute = request.OriginalTargetRoute, TargetName = request.OriginalTargetName };
        var result = request.RequestId == 0
            ? await api.CreateManualPrintIntentAsync(request.OrderId, source, deviceId, request.IdempotencyKey, cancellationToken).ConfigureAwait(false)
            : await api.GetManualPrintRequestAsync(request.RequestId, source, deviceId, cancellationToken).ConfigureAwait(false);
        lock (stateGate)
        {
            var candidate = Clone(state);
            // Matched by idempotency key because RequestId may still be 0.
            var stored = candidate.PendingManualPrintRequests.FirstOrDefault(item => string.Equals(item.IdempotencyKey, request.IdempotencyKey, StringComparison.Ordinal))
                ?? throw new InvalidOperationException("补打任务状态已变化，请重新确认");
            stored.RequestId = result.RequestId;
            stored.TargetRoute = result.TargetRoute;
            stored.Intents = result.Intents.Select(item => new PendingManualPrintIntent { IntentId = item.IntentId, State = item.State }).ToList();
            stored.StatusReadbackCompleted = request.RequestId > 0;
            candidate.Normalize();
            stateStore.Save(candidate);
            state = candidate;
            request = Clone(stored);
        }
        RaiseState();
        return request;
    }

    private void PersistProtocolMode(TerminalPrintIntentPage page)
    {
        lock (stateGate)
        {
            var candidate = Clone(state);
            // false means the mode did not change, so nothing is saved or raised.
            if (!PrintStateMachine.ApplyProtocolMode(candidate, page.ProtocolMode, page.CutoverAt, DateTimeOffset.UtcNow))
            {
                return;
            }
            stateStore.Save(candidate);
            state = candidate;
        }
        RaiseState();
    }

    /// <summary>
    /// Order: protocol mode, release unbound claims, server recoveries, server-only unknown
    /// statuses, local unresolved attempts, new pending intents, manual requests. Staged
    /// resolutions are sent after the gate is released because ResolvePendingUnknownAsync may take
    /// printProtocolGate itself.
    /// </summary>
    private async Task SyncPrintProtocolAsync(CancellationToken cancellationToken)
    {
        List<PrintAttempt> pendingResolutions;
        await printProtocolGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var page = await api.GetPrintIntentsAsync(deviceId, cancellationToken).ConfigureAwait(false);
            PersistProtocolMode(page);
            var settings = StateSnapshot.Settings;
            var printerReady = !string.IsNullOrWhiteSpace(settings.PrinterName);
            string? issue = settings.AutomaticPrintingEnabled && !printerReady ? "未选择打印机，自动打印已暂停；请在设置中选择打印机" : null;
            if (StateSnapshot.PrintProtocolMode != "intent_v1")
            {
                SetPrintIssue(ref printProtocolIssue, issue);
                return;
            }
            ReleaseUnboundBackupClaims(page);
            var recoveries = (await api.GetRecoverablePrintAttemptsAsync(deviceId, cancellationToken).ConfigureAwait(false)).Items;
            foreach (var recovery in recoveries)
            {
                if (TryPersistRecovery(recovery) is not null || MatchingRecoveryAttempt(recovery) is not null)
                {
                    continue;
                }
                // Unknown recoveries are recorded directly. A non-unknown one with a live lease is
                // left alone; one with an expired lease is recovered on the server and recorded
                // only if the result is unknown.
                if (recovery.State != "unknown" && (!LeaseExpired(recovery.LeaseExpiresAt) ||
                    (await api.RecoverPrintAttemptAsync(recovery.AttemptId, deviceId, cancellationToken).ConfigureAwait(false)).State != "unknown"))
                {
                    continue;
                }
                PersistServerUnknownRecovery(recovery);
            }
            // Server-only unknowns missing from this page are polled one by one. ToList copies
            // them because the loop replaces state. Identity and epoch are checked again before a
            // resolution is stored.
            foreach (var unknown in StateSnapshot.ServerUnknownPrintAttempts.Where(item => !item.IsResolved && item.PendingResolution is null && recoveries.All(listed => listed.AttemptId != item.AttemptId)).ToList())
            {
                var status = await api.GetPrintAttemptStatusAsync(unknown.AttemptId, deviceId, cancellationToken).ConfigureAwait(false);
                PersistServerUnknownRecovery(new RecoverablePrintAttempt { IntentId = status.IntentId, AttemptId = status.AttemptId, OrderId = status.OrderId, Purpose = status.Purpose, ClaimEpoch = status.ClaimEpoch, State = status.AttemptState });
                if (status.Resolution is null)
                {
                    continue;
                }
                lock (stateGate)
                {
                    var candidate = Clone(state);
                    var resolved = candidate.ServerUnknownPrintAttempts.First(item => item.AttemptId == unknown.AttemptId);
                    resolved.Resolution = status.Resolution;
                    resolved.ResolutionOutcome = status.ResolutionOutcome;
                    resolved.ReplacementIntentId = status.ReplacementIntentId ?? 0;
                    resolved.ResolvedAtUtc = resolved.LastStatusCheckedAtUtc = DateTimeOffset.UtcNow.UtcDateTime.ToString("O");
                    candidate.Normalize();
                    stateStore.Save(candidate);
                    state = candidate;
                }
                RaiseState();
            }
            foreach (var attempt in StateSnapshot.PrintAttempts.Where(item => item.ProtocolVersion == 2 && (item.IsUnresolved || item.State == "unknown")).ToList())
            {
                await AdvanceIntentAttemptAsync(attempt, settings, cancellationToken).ConfigureAwait(false);
            }
            // A pending intent is claimed only with automatic printing on, or when it is a
            // reprint. It waits while no printer is set, an unknown result exists for this
            // printer, the device fence is up, or the intent already has a local attempt; once an
            // issue is set, later intents wait too.
            foreach (var intent in page.Items.Where(item => item.State == "pending" && (settings.AutomaticPrintingEnabled || item.OriginalIntentId is not null)))
            {
                if (printerReady && PrintStateMachine.HasUnknownForPrinter(StateSnapshot, settings.PrinterName))
                {
                    issue = "本机有待确认的打印结果，请先确认是否出纸";
                }
                if (!printerReady || issue is not null || StateSnapshot.HasPrintDeviceFence || LatestIntentAttempt(intent.Id) is not null)
                {
                    continue;
                }
                var attempt = PersistNewIntentAttempt(intent, settings, Guid.NewGuid().ToString());
                await AdvanceIntentAttemptAsync(attempt, settings, cancellationToken).ConfigureAwait(false);
            }
            SetPrintIssue(ref printProtocolIssue, issue);
            var ownerUserId = tokenStore.Load()?.UserId ?? 0;
            // Only requests owned by the current user are settled.
            foreach (var request in StateSnapshot.PendingManualPrintRequests.Where(item => !item.IsDurablyTerminal && item.OwnerUserId == ownerUserId).ToList())
            {
                await SettleManualPrintRequestAsync(request, cancellationToken).ConfigureAwait(false);
            }
            SetPrintIssue(ref manualPrintOwnerIssue, HasManualPrintOwnershipConflict(ownerUserId) ? ManualPrintOwnerMismatchMessage : null);
            pendingResolutions = StateSnapshot.PrintAttempts.Where(item => item.ProtocolVersion == 2 && item.PendingResolution is not null).ToList();
        }
        catch (Exception error) when (error is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            SetPrintIssue(ref printProtocolIssue, (error as ApiException)?.UserMessage ?? "自动打印暂未同步，终端正在重试");
            throw;
        }
        finally
        {
            printProtocolGate.Release();
        }
        foreach (var attempt in pendingResolutions)
        {
            await ResolvePendingUnknownAsync(attempt.IntentId, attempt.AttemptId, cancellationToken).ConfigureAwait(false);
        }
        foreach (var unknown in StateSnapshot.ServerUnknownPrintAttempts.Where(item => !item.IsResolved && item.PendingResolution is not null).ToList())
        {
            await ResolvePendingUnknownAsync(unknown.IntentId, unknown.AttemptId, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Moves one attempt as far as it can in one pass. Each step is persisted before the next
    /// network call, and steps fall through.
    /// </summary>
    private async Task AdvanceIntentAttemptAsync(PrintAttempt attempt, TerminalSettings settings, CancellationToken cancellationToken)
    {
        var token = attempt.ClaimToken;
        var reconciling = attempt.ServerReconciliationRequired;
        // The server status is checked first. An unbound attempt (id 0) cannot be queried and
        // waits for ReleaseUnboundBackupClaims or a recovery.
        if (reconciling || (attempt.State == "unknown" && !attempt.ServerResultPending && attempt.PendingResolution is null))
        {
            if (attempt.AttemptId == 0)
            {
                return;
            }
            var status = await api.GetPrintAttemptStatusAsync(attempt.AttemptId, deviceId, cancellationToken).ConfigureAwait(false);
            var outcome = PrintStateMachine.ServerStatusConverged;
            // The outcome is captured inside the mutation so it reflects the persisted attempt.
            attempt = PersistIntentMutation(token, item => outcome = PrintStateMachine.ApplyServerStatus(item, status, DateTimeOffset.UtcNow));
            if (outcome == PrintStateMachine.ServerStatusConverged)
            {
                return;
            }
        }
        if (reconciling || attempt.State is "claimed" or "authorizing" or "authorized")
        {
            // An expired lease is handed back to the server for recovery, and the pass stops. A
            // reconciling attempt with a live lease just waits.
            if (LeaseExpired(attempt))
            {
                var recovered = await api.RecoverPrintAttemptAsync(attempt.AttemptId, deviceId, cancellationToken).ConfigureAwait(false);
                PersistIntentMutation(token, item => PrintStateMachine.ApplyServerRecoveryResult(item, recovered, DateTimeOffset.UtcNow));
                return;
            }
            if (reconciling)
            {
                return;
            }
        }
        if (attempt.State == "claiming")
        {
            ClaimPrintIntentResult claim;
            try
            {
                claim = await api.ClaimPrintIntentAsync(attempt.IntentId, new ClaimPrintIntentRequest { ClaimToken = token, ExecutorKind = TerminalPrintExecutorKinds.WindowsSpooler, DeviceId = deviceId }, cancellationToken).ConfigureAwait(false);
            }
            catch (ApiException error) when (error.IsStoppedAutomaticPrintIntent(attempt.IntentId))
            {
                PersistIntentMutation(token, item => PrintStateMachine.ApplyStoppedAutomaticIntent(item, error, DateTimeOffset.UtcNow));
                return;
            }
            attempt = PersistIntentMutation(token, item => PrintStateMachine.ApplyClaim(item, claim, DateTimeOffset.UtcNow));
        }
        if (attempt.State == "claimed")
        {
            // Marked before the start call, so a restart knows the start may already have been
            // requested.
            attempt = PersistIntentMutation(token, item => PrintStateMachine.MarkStartRequestPending(item, DateTimeOffset.UtcNow));
        }
        if (attempt.State is "authorizing" or "authorized")
        {
            // If the printer changed since the claim, preflight fails instead of printing on a
            // different printer.
            if (!string.Equals(Redaction.Fingerprint(settings.PrinterName), attempt.PrinterFingerprint, StringComparison.Ordinal))
            {
                attempt = PersistIntentMutation(token, item => PrintStateMachine.FailIntentPreflight(item, "printer_changed_before_output", DateTimeOffset.UtcNow));
            }
            else
            {
                StartPrintAttemptResult start;
                try
                {
                    start = await api.StartPrintAttemptAsync(attempt.IntentId, attempt.AttemptId, new StartPrintAttemptRequest { ClaimToken = token, ClaimEpoch = attempt.ClaimEpoch }, cancellationToken).ConfigureAwait(false);
                }
                catch (ApiException error) when (error.ApiCode == 40923 && attempt.State == "authorizing")
                {
                    PersistIntentMutation(token, item => PrintStateMachine.ExpireClaimForReassignment(item, DateTimeOffset.UtcNow));
                    return;
                }
                // Server-confirmed start and local start are both saved before spooler submission,
                // so a restart after this point treats output as possibly started.
                // CancellationToken.None keeps a started submission from being abandoned.
                PersistIntentMutation(token, item => PrintStateMachine.ApplyOutputStarted(item, start, DateTimeOffset.UtcNow));
                attempt = PersistIntentMutation(token, item => PrintStateMachine.MarkLocalOutputStarted(item, DateTimeOffset.UtcNow));
                var result = await printerService.SubmitAsync(settings.PrinterName, attempt.PaperWidthMm, start.Receipt, "EvviRa Order " + attempt.OrderId, CancellationToken.None).ConfigureAwait(false);
                attempt = PersistIntentMutation(token, item => PrintStateMachine.CompleteIntentSubmission(item, result, DateTimeOffset.UtcNow));
                diagnostics.Record(attempt.SafeCode, 0, attempt.OrderId, attempt.LocalIdentity, 0, result.DiagnosticError);
            }
        }
        if (attempt.ServerResultPending)
        {
            // Reported with the claim token and epoch; ErrorCode is sent only when the result is
            // not "submitted".
            var report = await api.ReportPrintAttemptAsync(attempt.IntentId, attempt.AttemptId, new ReportPrintAttemptRequest
            {
                ClaimToken = token,
                ClaimEpoch = attempt.ClaimEpoch,
                Result = attempt.PendingServerResult,
                ErrorCode = attempt.PendingServerResult == "submitted" ? null : attempt.SafeCode
            }, cancellationToken).ConfigureAwait(false);
            PersistIntentMutation(token, item => PrintStateMachine.MarkResultAcknowledged(item, report, DateTimeOffset.UtcNow));
        }
    }

    /// <summary>
    /// Legacy mode only. Accepted or preparing orders with no non-manual legacy attempt are printed
    /// once, keyed by order, status and fact time.
    /// </summary>
    private async Task SyncAutomaticLocalPrintsAfterOrderActionAsync(CancellationToken cancellationToken)
    {
        var snapshot = StateSnapshot;
        var settings = snapshot.Settings;
        if (snapshot.PrintProtocolMode != "legacy" || !settings.AutomaticPrintingEnabled || string.IsNullOrWhiteSpace(settings.PrinterName))
        {
            return;
        }
        await printGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            foreach (var order in ActiveOrdersSnapshot.Where(item => item.Status is "accepted" or "preparing"))
            {
                var factAt = order.Status == "accepted" ? order.AcceptedAt : order.PrepStartAt;
                if (factAt is null || StateSnapshot.PrintAttempts.Any(item => item.ProtocolVersion != 2 && item.OrderId == order.Id && item.Trigger != "manual"))
                {
                    continue;
                }
                var triggerFactAtUtc = BusinessTime.ParseInstant(factAt).UtcDateTime.ToString("O");
                await SubmitLocalOrderPrintAsync(order, settings, LocalPrintEventKey(order.Id, order.Status, triggerFactAtUtc), order.Status, triggerFactAtUtc, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            printGate.Release();
        }
    }

    /// <summary>
    /// e.g. order 42, "accepted", fact time T gives "42:accepted:T".
    /// </summary>
    private static string LocalPrintEventKey(long orderId, string trigger, string nonce) =>
        orderId.ToString(CultureInfo.InvariantCulture) + ":" + trigger + ":" + nonce;

    /// <summary>
    /// Two checkpoints surround spooler submission. The attempt is saved as driver-started before
    /// submitting and the result is saved afterwards; if the first save fails, nothing is sent to
    /// the printer.
    /// </summary>
    private async Task<PrintAttempt> SubmitLocalOrderPrintAsync(MerchantOrder order, TerminalSettings settings, string eventKey, string trigger, string? triggerFactAtUtc, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(settings.PrinterName))
        {
            throw new InvalidOperationException("请先在设置中选择打印机");
        }
        var document = ReceiptComposer.OrderDocument(order);
        PrintAttempt Checkpoint(Func<LocalClientState, PrintAttempt> change, string failureSafeCode)
        {
            lock (stateGate)
            {
                var next = Clone(state);
                var attempt = change(next);
                PersistLocalPrintStateLocked(next, order.Id, attempt.LocalIdentity, failureSafeCode);
                return Clone(attempt);
            }
        }
        var started = Checkpoint(next =>
        {
            var attempt = PrintStateMachine.BeginLocalSubmission(next, order.Id, eventKey, trigger, settings.PrinterName, settings.PaperWidthMm, ReceiptDocumentHash.Compute(document), triggerFactAtUtc, DateTimeOffset.UtcNow);
            PrintStateMachine.MarkLocalDriverSubmissionStarted(attempt, DateTimeOffset.UtcNow);
            return attempt;
        }, "local_print_checkpoint_failed");
        RaiseState();
        var result = await printerService.SubmitAsync(settings.PrinterName, settings.PaperWidthMm, document, "EvviRa Order " + order.Id, cancellationToken).ConfigureAwait(false);
        var completed = Checkpoint(next =>
        {
            var attempt = next.PrintAttempts.First(item => item.LocalIdentity == started.LocalIdentity);
            PrintStateMachine.CompleteLocalSubmission(attempt, result, DateTimeOffset.UtcNow);
            return attempt;
        }, "local_print_result_checkpoint_failed");
        diagnostics.Record(completed.SafeCode, 0, order.Id, completed.LocalIdentity, 0, result.DiagnosticError);
        RaiseState();
        return completed;
    }

    /// <summary>
    /// The caller holds stateGate. A failed save is recorded under the given safe code and
    /// rethrown, leaving state unchanged.
    /// </summary>
    private void PersistLocalPrintStateLocked(LocalClientState next, long orderId, string localIdentity, string failureSafeCode)
    {
        try
        {
            next.Normalize();
            stateStore.Save(next);
        }
        catch (Exception error)
        {
            diagnostics.Record(failureSafeCode, 0, orderId, localIdentity, 0, error);
            throw;
        }
        state = next;
    }

    /// <summary>
    /// Sends the staged resolution. A pending local result report is sent first, under
    /// printProtocolGate, so the server has the report before the resolution.
    /// </summary>
    private async Task<ResolvePrintAttemptResult> ResolvePendingUnknownAsync(long intentId, long attemptId, CancellationToken cancellationToken)
    {
        var snapshot = StateSnapshot;
        var local = snapshot.PrintAttempts.FirstOrDefault(item => item.ProtocolVersion == 2 && item.IntentId == intentId && item.AttemptId == attemptId);
        var resolution = local is not null
            ? local.PendingResolution
            : snapshot.ServerUnknownPrintAttempts.FirstOrDefault(item => !item.IsResolved && item.IntentId == intentId && item.AttemptId == attemptId)?.PendingResolution;
        if (resolution is null)
        {
            throw new InvalidOperationException("待确认的打印记录已不存在");
        }
        if (local?.ServerResultPending == true)
        {
            await printProtocolGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await AdvanceIntentAttemptAsync(local, snapshot.Settings, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                printProtocolGate.Release();
            }
        }
        var response = await api.ResolvePrintAttemptAsync(intentId, attemptId, new ResolvePrintAttemptRequest
        {
            Resolution = resolution,
            ExecutorKind = TerminalPrintExecutorKinds.WindowsSpooler,
            DeviceId = deviceId
        }, cancellationToken).ConfigureAwait(false);
        PersistUnknownResolutionResponse(intentId, attemptId, response);
        SafeRaise(() => PrintDecisionsChanged?.Invoke(StateSnapshot));
        return response;
    }

    /// <summary>
    /// The staged resolution is read under the lock; the response is applied only after it arrives.
    /// </summary>
    private async Task<ResolvePrintAttemptResult> ResolvePendingMerchantUnknownAsync(long attemptId, CancellationToken cancellationToken)
    {
        string resolution;
        lock (stateGate)
        {
            resolution = state.MerchantUnknownPrintAttempts.FirstOrDefault(item => item.AttemptId == attemptId && !item.IsResolved)?.PendingResolution
                ?? throw new InvalidOperationException("待确认的打印记录已不存在");
        }
        var response = await api.ResolveMerchantUnknownPrintAttemptAsync(attemptId, resolution, cancellationToken).ConfigureAwait(false);
        ChangeMerchantUnknownPrints(candidate => MerchantUnknownPrintStateMachine.ApplyResolution(candidate, attemptId, response, DateTimeOffset.UtcNow));
        return response;
    }

    private void DiscardMissingMerchantUnknown(long attemptId) =>
        ChangeMerchantUnknownPrints(candidate => MerchantUnknownPrintStateMachine.DiscardMissingAttempt(candidate, attemptId));

    private void PersistMerchantUnknownResolutionChoice(long attemptId, string resolution) =>
        ChangeMerchantUnknownPrints(candidate => MerchantUnknownPrintStateMachine.StageResolution(candidate, attemptId, resolution, DateTimeOffset.UtcNow));

    private async Task RefreshMerchantUnknownPrintsAsync(CancellationToken cancellationToken)
    {
        // Fetches at most 50 records.
        var page = await api.GetMerchantUnknownPrintAttemptsAsync(50, cancellationToken).ConfigureAwait(false);
        ChangeMerchantUnknownPrints(candidate => MerchantUnknownPrintStateMachine.ApplyAuthoritativePage(candidate, page, DateTimeOffset.UtcNow));
    }

    private async Task FlushPendingMerchantUnknownResolutionsAsync(CancellationToken cancellationToken)
    {
        // API code 40464 discards the local record. Other errors propagate and stop the remaining
        // resolutions.
        foreach (var item in StateSnapshot.MerchantUnknownPrintAttempts.Where(item => !item.IsResolved && item.PendingResolution is not null).ToList())
        {
            try
            {
                await ResolvePendingMerchantUnknownAsync(item.AttemptId, cancellationToken).ConfigureAwait(false);
            }
            catch (ApiException error) when (error.ApiCode == 40464)
            {
                DiscardMissingMerchantUnknown(item.AttemptId);
            }
        }
    }

    private void ChangeMerchantUnknownPrints(Action<LocalClientState> change)
    {
        lock (stateGate)
        {
            var candidate = Clone(state);
            change(candidate);
            // A change that leaves the serialized JSON identical is a no-op: no save and no
            // events.
            if (Serialization.JsonCodec.SerializeToString(candidate) == Serialization.JsonCodec.SerializeToString(state))
            {
                return;
            }
            stateStore.Save(candidate);
            state = candidate;
        }
        RaiseState();
        SafeRaise(() => PrintDecisionsChanged?.Invoke(StateSnapshot));
    }

    private void SetMerchantUnknownPrintIssue(string? message) => SetPrintIssue(ref merchantUnknownPrintIssue, message);

    /// <summary>
    /// Issue fields are guarded by ordersGate, and the state event fires only on an actual change.
    /// </summary>
    private void SetPrintIssue(ref string? issue, string? message)
    {
        lock (ordersGate)
        {
            if (issue == message)
            {
                return;
            }
            issue = message;
        }
        RaiseState();
    }
}
