using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EvviRa.MerchantTerminal.Contracts;
using EvviRa.MerchantTerminal.Networking;
using EvviRa.MerchantTerminal.Persistence;
using EvviRa.MerchantTerminal.Printing;
using EvviRa.MerchantTerminal.Windows.Diagnostics;

namespace EvviRa.MerchantTerminal.Windows.Runtime;

public sealed partial class TerminalController : IDisposable
{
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

    private void ReleaseUnboundBackupClaims(TerminalPrintIntentPage page)
    {
        var serverPendingKeys = new HashSet<string>(
            page.Items.Where(item => item.State == "pending")
                .Select(item => item.Id.ToString(CultureInfo.InvariantCulture) + "\n" + item.IntentKey),
            StringComparer.Ordinal);
        var changed = false;
        lock (stateGate)
        {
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
                PrintStateMachine.RefreshServerReconciliationFence(candidate);
                stateStore.Save(candidate);
                state = candidate;
            }
        }
        if (changed)
        {
            RaiseState();
        }
    }

    private static bool LeaseExpired(PrintAttempt attempt) => attempt is null || LeaseExpired(attempt.LeaseExpiresAtUtc);

    private static bool LeaseExpired(string value) => !TryParseStrictUtc(value, out var expires) || expires <= DateTimeOffset.UtcNow;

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
            // 错误/设备过期回执在升级成功后立即退出待未知战场。若继续保留旧未知记录，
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

    private long RequireCurrentUserId()
    {
        var tokens = tokenStore.Load();
        if (tokens is null || tokens.UserId <= 0)
        {
            throw new InvalidOperationException("登录账号身份不可用，请重新登录");
        }
        return tokens.UserId;
    }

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
                if (candidate.PendingManualPrintRequests.Count >= 100)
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
}
