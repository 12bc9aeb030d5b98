/*
 * Drives a signed-in terminal session: it resolves print attempts whose outcome is "unknown",
 * refreshes the order lists, ends sessions, disposes the controller and runs the background loops.
 * RunSessionAsync starts five loops on one linked token, and a terminal access failure in any of
 * them cancels all five and then clears the session locally. Changes to `state` are built on a
 * clone or under `stateGate` and saved through `stateStore` before `state` is replaced. The order
 * lists and their issue text live under `ordersGate`. `merchantUnknownPrintGate` makes syncing and
 * resolving merchant-side unknown prints run one at a time.
 */
using System.Collections.Generic;
using System.Linq;
using EvviRa.MerchantTerminal.Contracts;
using EvviRa.MerchantTerminal.Networking;
using EvviRa.MerchantTerminal.Persistence;
using EvviRa.MerchantTerminal.Printing;
using EvviRa.MerchantTerminal.Runtime;

namespace EvviRa.MerchantTerminal.Windows.Runtime;

public sealed partial class TerminalController : IDisposable {
    /// <summary>
    /// Records the operator's answer for a local print attempt that is not protocol 2 and is in the
    /// "unknown" state, then returns a copy of the updated attempt. Asking again with the same
    /// answer returns the stored result and records nothing.
    /// </summary>
    public async Task<PrintAttempt> ResolveLegacyUnknownPrintAsync(
        PrintAttempt observedAttempt, long merchantId, long sessionId,
        bool paperWasPrinted, CancellationToken cancellationToken) {
        using ActionLease action = EnterAction(cancellationToken);
        RequireUnknownPrintResolutionCapability();
        // Protocol 2 attempts are resolved through the merchant-side path, so only older attempts
        // are accepted here.
        if (observedAttempt is null || observedAttempt.ProtocolVersion == 2)
            throw new InvalidOperationException("历史小票身份无效，请重新打开待确认记录");
        // Copies the caller's snapshot so that changes the caller makes later cannot affect the
        // identity checks below.
        var observed = Clone(observedAttempt);
        var replayed = false;
        // The check and write run on the thread pool under `stateGate`, so the load, compare and
        // persist steps form one unit against other writers of `state`.
        var resolved = await Task.Run(() => {
            lock (stateGate) {
                action.Token.ThrowIfCancellationRequested();
                var tokens = tokenStore.Load();
                // The caller's merchant and session must still match both the in-memory state and
                // the stored tokens. Non-positive ids are rejected.
                if (merchantId <= 0 || sessionId <= 0 || state.MerchantId != merchantId ||
                    tokens is null || tokens.MerchantId != merchantId || tokens.SessionId != sessionId)
                    throw new InvalidOperationException("登录门店已变化，请重新打开这张历史小票");
                if (!MerchantTerminalCapabilities.CanResolveUnknownPrint(tokens.StaffRole))
                    throw new InvalidOperationException("当前账号不能确认打印结果；请老板或店长登录后处理");
                // Works on a clone, so any throw below leaves `state` as it was. Only
                // PersistLocalPrintStateLocked commits `next`.
                var next = Clone(state);
                var attempt = next.PrintAttempts.FirstOrDefault(item =>
                    item is not null && item.ProtocolVersion != 2 &&
                    string.Equals(item.LocalIdentity, observed.LocalIdentity, StringComparison.Ordinal));
                if (attempt is null)
                    throw new InvalidOperationException("待确认的历史小票已不存在");
                // Every identity field must equal the snapshot the operator saw. A rebuilt attempt
                // that reuses the same LocalIdentity is refused instead of being resolved blindly.
                if (attempt.OrderId != observed.OrderId ||
                    attempt.Trigger != observed.Trigger ||
                    attempt.PrinterFingerprint != observed.PrinterFingerprint ||
                    attempt.DocumentHash != observed.DocumentHash ||
                    attempt.PaperWidthMm != observed.PaperWidthMm ||
                    attempt.CreatedAtUtc != observed.CreatedAtUtc ||
                    attempt.TriggerFactAtUtc != observed.TriggerFactAtUtc)
                    throw new InvalidOperationException("历史小票身份已变化，请重新打开待确认记录");
                var expectedCode = paperWasPrinted
                    ? "operator_confirmed_output"
                    : "operator_confirmed_no_output";
                // An attempt that is already settled is accepted only as an exact replay. For
                // example, paperWasPrinted=true requires State "confirmed" with SafeCode
                // "operator_confirmed_output", and any other stored result throws.
                if (attempt.State != "unknown") {
                    if (attempt.SafeCode != expectedCode ||
                        attempt.State != (paperWasPrinted ? "confirmed" : "failed"))
                        throw new InvalidOperationException("这张历史小票已记录其他结果，不能覆盖");
                    replayed = true;
                    return Clone(attempt);
                }
                // The new outcome is applied to the attempt inside `next` and is then persisted
                // together with the whole cloned state.
                PrintStateMachine.ConfirmOutput(attempt, paperWasPrinted, DateTimeOffset.UtcNow);
                PersistLocalPrintStateLocked(
                    next, attempt.OrderId, attempt.LocalIdentity,
                    "legacy_print_resolution_checkpoint_failed");
                return Clone(attempt);
            }
        }, action.Token).ConfigureAwait(false);
        // Diagnostics and the change event fire outside the lock, and only for a new decision, not
        // for a replay.
        if (!replayed) {
            diagnostics.Record(resolved.SafeCode, 0, resolved.OrderId, resolved.LocalIdentity, 0, null);
            SafeRaise(() => PrintDecisionsChanged?.Invoke(StateSnapshot));
        }
        return resolved;
    }

    /// <summary>
    /// Sends operator choices saved locally for merchant-side unknown prints, then reloads the
    /// pending list. Returns at once if the current login cannot resolve unknown prints.
    /// </summary>
    internal async Task SyncMerchantUnknownPrintsAsync(CancellationToken cancellationToken) {
        if (!CanResolveUnknownPrint)
            return;
        await merchantUnknownPrintGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            // The capability is checked again after the wait, because the session may have changed
            // while this call was queued behind the gate.
            if (!CanResolveUnknownPrint)
                return;
            // Pending choices are flushed before the refresh, so the reloaded list already
            // reflects them.
            await FlushPendingMerchantUnknownResolutionsAsync(cancellationToken).ConfigureAwait(false);
            await RefreshMerchantUnknownPrintsAsync(cancellationToken).ConfigureAwait(false);
            SetMerchantUnknownPrintIssue(null);
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            throw;
        } catch {
            SetMerchantUnknownPrintIssue(
                "门店待确认打印结果暂未同步；已保留本地选择，终端将自动重试");
            throw;
        } finally {
            merchantUnknownPrintGate.Release();
        }
    }

    /// <summary>
    /// Resolves one merchant-side unknown print by its server attempt id. The choice is saved
    /// locally first, so a failed request can be retried later by the sync loop.
    /// </summary>
    public async Task<ResolvePrintAttemptResult> ResolveMerchantUnknownPrintAsync(
        long attemptId, bool paperWasPrinted, CancellationToken cancellationToken) {
        using ActionLease action = EnterAction(cancellationToken);
        RequireUnknownPrintResolutionCapability();
        await merchantUnknownPrintGate.WaitAsync(action.Token).ConfigureAwait(false);
        try {
            RequireUnknownPrintResolutionCapability();
            var status = paperWasPrinted
                ? "confirmed_printed"
                : "confirmed_not_printed";
            // The choice is persisted before any network call. If the request fails or the process
            // exits, FlushPendingMerchantUnknownResolutionsAsync can still send it.
            PersistMerchantUnknownResolutionChoice(attemptId, status);
            ResolvePrintAttemptResult response;
            try {
                response = await ResolvePendingMerchantUnknownAsync(attemptId, action.Token)
                    .ConfigureAwait(false);
            } catch (ApiException error) when (error.ApiCode == 40464) {
                DiscardMissingMerchantUnknown(attemptId);
                try {
                    await RefreshMerchantUnknownPrintsAsync(action.Token).ConfigureAwait(false);
                } catch (OperationCanceledException) when (action.Token.IsCancellationRequested) {
                    throw;
                } catch (ApiException staleError) {
                    diagnostics.Record(staleError.SafeCode, (int)staleError.StatusCode, 0, null, 0, null);
                } catch (Exception staleError) {
                    diagnostics.Record("merchant_unknown_print_refresh_deferred", 0, 0, null, 0, staleError);
                }
                SetMerchantUnknownPrintIssue("打印状态已变化，待确认列表正在刷新");
                throw;
            } catch (ApiException error) when (error.ApiCode == 50396) {
                diagnostics.Record(error.SafeCode, (int)error.StatusCode, 0, null, 0, error);
                SetMerchantUnknownPrintIssue(error.UserMessage);
                throw;
            } catch {
                SetMerchantUnknownPrintIssue(
                    "打印结果选择已安全保存，但服务端最终结果尚未确认；终端将自动重试");
                throw;
            }
            // By this point the server has answered. A failed list reload is recorded and shown as
            // deferred, and the response is still returned.
            try {
                await RefreshMerchantUnknownPrintsAsync(action.Token).ConfigureAwait(false);
                SetMerchantUnknownPrintIssue(null);
            } catch (OperationCanceledException) when (action.Token.IsCancellationRequested) {
                throw;
            } catch (ApiException error) {
                diagnostics.Record(error.SafeCode, (int)error.StatusCode, 0, null, 0, null);
                SetMerchantUnknownPrintIssue("打印结果已确认，待确认列表刷新暂缓；终端将自动重试");
            } catch (Exception error) {
                diagnostics.Record("merchant_unknown_print_refresh_deferred", 0, 0, null, 0, error);
                SetMerchantUnknownPrintIssue("打印结果已确认，待确认列表刷新暂缓；终端将自动重试");
            }
            return response;
        } finally {
            merchantUnknownPrintGate.Release();
        }
    }

    /// <summary>
    /// Public entry point. The refresh runs under an action lease, so session end waits for it or
    /// cancels it.
    /// </summary>
    public async Task RefreshOrdersAsync(CancellationToken cancellationToken) {
        using ActionLease action = EnterAction(cancellationToken);
        await RefreshOrdersCoreAsync(action.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Loads active orders, which are required, and recent orders, which are optional. It merges
    /// them, reconciles pending urge events, publishes the sorted list and then feeds active orders
    /// to the older paid-order intake.
    /// </summary>
    private async Task RefreshOrdersCoreAsync(CancellationToken cancellationToken) {
        HashSet<string> attentionBeforeRefresh;
        // Takes the attention event ids before the network calls, so urge reconciliation can tell
        // which events arrived during the refresh.
        lock (stateGate)
            attentionBeforeRefresh = new HashSet<string>(
                state.PendingAttention.Select(item => item.EventId),
                StringComparer.Ordinal);
        IList<MerchantOrder> activeOrders;
        try {
            activeOrders = await api.GetTerminalActiveOrdersAsync(cancellationToken)
                .ConfigureAwait(false);
        } catch (ApiException error) when (error.IsTerminalAccessFailure) {
            throw;
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            throw;
        } catch (ApiException error) {
            SetOrderListIssue(error.UserMessage);
            throw;
        } catch (OperationCanceledException) {
            SetOrderListIssue("进行中订单加载超时，终端正在重试");
            throw;
        } catch (Exception) {
            SetOrderListIssue("进行中订单加载失败，终端正在重试");
            throw;
        }
        // Recent orders default to an empty list, so a failure here still lets the active orders
        // be published, with a note.
        IList<MerchantOrder> recentOrders = new List<MerchantOrder>();
        string? recentIssue = null;
        try {
            recentOrders = await api.GetTerminalRecentOrdersAsync(cancellationToken)
                .ConfigureAwait(false);
        } catch (ApiException error) when (error.IsTerminalAccessFailure) {
            throw;
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            throw;
        } catch (ApiException error) {
            recentIssue = "全部进行中订单已更新；最近订单暂未加载，正在重试";
            diagnostics.Record(error.SafeCode, (int)error.StatusCode, 0, null, 0, error);
        } catch (OperationCanceledException) {
            recentIssue = "全部进行中订单已更新；最近订单加载超时，正在重试";
        } catch (Exception) {
            recentIssue = "全部进行中订单已更新；最近订单暂未加载，正在重试";
        }
        // When both lists hold the same Id, the entry from recent orders overwrites the active
        // one.
        var byId = new Dictionary<long, MerchantOrder>();
        foreach (var order in activeOrders)
            byId[order.Id] = order;
        foreach (var order in recentOrders)
            byId[order.Id] = order;
        // Urges are reconciled only when one is pending. State is saved before `state` is
        // replaced, and only when at least one urge changed.
        lock (stateGate)
            if (state.PendingAttention.Any(item => item.EventType == "order_urge")) {
                var next = Clone(state);
                if (EventProcessor.ReconcileOrderUrges(
                    next, byId, attentionBeforeRefresh, DateTimeOffset.UtcNow) > 0) {
                    stateStore.Save(next);
                    state = next;
                }
            }
        // The list used for printing keeps every active order unfiltered. The displayed list is
        // filtered and sorted newest first, with equal times ordered by higher Id.
        lock (ordersGate) {
            activeOrdersForPrinting = activeOrders.ToList();
            orders = byId.Values
                .Where(MerchantOrderWorkbenchPolicy.ShouldDisplay)
                .OrderByDescending(item => ParseSortTime(item.CreatedAt))
                .ThenByDescending(item => item.Id)
                .ToList();
        }
        // Raising first publishes the new list. SetOrderListIssue then raises again only if the
        // issue text changed.
        RaiseOrders();
        SetOrderListIssue(recentIssue);
        IngestLegacyPaidOrders(activeOrders);
    }

    /// <summary>
    /// Stores the order-list issue and raises the orders event only when the text actually changes.
    /// The event is raised outside `ordersGate`.
    /// </summary>
    private void SetOrderListIssue(string? message) {
        lock (ordersGate) {
            if (orderListIssue == message)
                return;
            orderListIssue = message;
        }
        RaiseOrders();
    }

    /// <summary>
    /// A creation time that cannot be parsed becomes MinValue, so that order sorts last instead of
    /// breaking the sort.
    /// </summary>
    private static DateTimeOffset ParseSortTime(string createdAt) {
        try {
            return BusinessTime.ParseInstant(createdAt);
        } catch (FormatException) {
            return DateTimeOffset.MinValue;
        }
    }

    public async Task LogoutAsync(CancellationToken cancellationToken) {
        await EndInteractiveSessionAsync(cancellationToken).ConfigureAwait(false);
    }

    internal async Task ClearInvalidSessionAsync(CancellationToken cancellationToken) {
        await EndInteractiveSessionAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Stops the loops, waits for session actions to drain, then clears the local session.
    /// `sessionTransitionGate` makes this run one at a time with other session ends and with
    /// Dispose.
    /// </summary>
    private async Task EndInteractiveSessionAsync(CancellationToken cancellationToken) {
        ThrowIfDisposed();
        // The wait is linked to `shutdown`, so disposing the controller also ends a logout that is
        // still queued.
        using (var transitionCancellation = CancellationTokenSource
            .CreateLinkedTokenSource(cancellationToken, shutdown.Token)) {
            await sessionTransitionGate.WaitAsync(transitionCancellation.Token)
                .ConfigureAwait(false);
        }
        try {
            // Disposal may have happened while this call waited for the gate.
            ThrowIfDisposed();
            await StopAsync().ConfigureAwait(false);
            // If actions do not drain, the call throws and the local session stays signed in, so
            // the operator can try again.
            if (!await CancelAndDrainSessionActionsAsync().ConfigureAwait(false)) {
                diagnostics.Record("logout_actions_timeout", 0, 0, null, 0, null);
                throw new InvalidOperationException("仍有订单或打印操作未结束，请稍后重试退出登录");
            }
            CompleteLocalSessionEnd(null);
        } finally {
            sessionTransitionGate.Release();
        }
    }

    /// <summary>
    /// Signs the API client out, empties both order lists and every issue message, marks that login
    /// is required, and raises the change events. An access failure supplies the recovery message
    /// that is shown.
    /// </summary>
    private void CompleteLocalSessionEnd(ApiException? accessFailure) {
        api.Logout();
        lock (ordersGate) {
            orders = new List<MerchantOrder>();
            activeOrdersForPrinting = new List<MerchantOrder>();
            orderListIssue = printProtocolIssue = merchantUnknownPrintIssue = manualPrintOwnerIssue = null;
        }
        connection.MarkLoginRequired();
        RaiseOrders();
        RaiseConnection();
        RaiseAuthenticationRequired(accessFailure?.AuthenticationRecoveryMessage);
    }

    /// <summary>
    /// Runs once only, guarded by `disposed` under `lifecycleGate`. It cancels shutdown and the
    /// loop's lifetime, then blocks until the loop task ends.
    /// </summary>
    public void Dispose() {
        CancellationTokenSource? stopping;
        Task? runner;
        lock (lifecycleGate) {
            if (disposed)
                return;
            disposed = true;
            shutdown.Cancel();
            stopping = lifetime;
            runner = loopTask;
            stopping?.Cancel();
        }
        try {
            runner?.GetAwaiter().GetResult();
        } catch (OperationCanceledException) {
        } finally {
            lock (lifecycleGate) {
                // The lifetime source is cleared and disposed only if no other code replaced it
                // while this method waited.
                if (ReferenceEquals(lifetime, stopping)) {
                    lifetime = null;
                    loopTask = null;
                    stopping?.Dispose();
                }
            }
        }
        // If actions or a session transition are still running after the timeouts, the method
        // returns without disposing the synchronization objects they may still be using.
        if (!actionsIdle.Wait(TimeSpan.FromSeconds(30))) {
            diagnostics.Record("shutdown_actions_timeout", 0, 0, null, 0, null);
            return;
        }
        if (!sessionTransitionGate.Wait(TimeSpan.FromSeconds(60))) {
            diagnostics.Record("shutdown_session_transition_timeout", 0, 0, null, 0, null);
            return;
        }
        shutdown.Dispose();
        actionsIdle.Dispose();
        sessionActions.Dispose();
        printGate.Dispose();
        printProtocolGate.Dispose();
        manualPrintGate.Dispose();
        merchantUnknownPrintGate.Dispose();
        sessionTransitionGate.Dispose();
    }

    /// <summary>
    /// Runs the five session loops on one linked token. The first terminal access failure is kept
    /// and cancels the rest, and after all loops finish the session is ended locally.
    /// </summary>
    private async Task RunSessionAsync(CancellationToken cancellationToken) {
        using var operationOwner = diagnostics.CaptureOperationOwner();
        using var sessionCancellation = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken);
        ApiException? terminalAccessFailure = null;
        void StopForAccessFailure(ApiException error) {
            // Only the first access failure is kept. Later ones still cancel the token, but their
            // error is discarded.
            Interlocked.CompareExchange(ref terminalAccessFailure, error, null);
            sessionCancellation.Cancel();
        }
        var sessionToken = sessionCancellation.Token;
        await Task.WhenAll(
            RunSessionComponentAsync(RunEventIngestLoopAsync, sessionToken, StopForAccessFailure),
            RunSessionComponentAsync(RunOrderRefreshLoopAsync, sessionToken, StopForAccessFailure),
            RunSessionComponentAsync(RunMaintenanceLoopAsync, sessionToken, StopForAccessFailure),
            RunSessionComponentAsync(
                RunMerchantUnknownPrintLoopAsync, sessionToken, StopForAccessFailure),
            RunSessionComponentAsync(
                RunAutomaticPrintLoopAsync, sessionToken, StopForAccessFailure))
            .ConfigureAwait(false);
        // The session is ended locally only for an access failure, not when the outer token was
        // cancelled. The session end goes ahead even if the actions do not drain in time.
        if (terminalAccessFailure is not null && !cancellationToken.IsCancellationRequested) {
            diagnostics.Record(terminalAccessFailure.SafeCode, (int)terminalAccessFailure.StatusCode);
            if (!await CancelAndDrainSessionActionsAsync().ConfigureAwait(false))
                diagnostics.Record("session_expiry_actions_timeout", 0);
            CompleteLocalSessionEnd(terminalAccessFailure);
        }
    }

    /// <summary>
    /// Hands terminal access failures to the callback and swallows cancellation caused by the
    /// token. Any other exception propagates to Task.WhenAll.
    /// </summary>
    private static async Task RunSessionComponentAsync(
        Func<CancellationToken, Task> component, CancellationToken cancellationToken,
        Action<ApiException> stopForAccessFailure) {
        try {
            await component(cancellationToken).ConfigureAwait(false);
        } catch (ApiException error) when (error.IsTerminalAccessFailure) {
            stopForAccessFailure(error);
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
        }
    }

    /// <summary>
    /// Pulls pages from the event feed. After a failure it switches to fallback mode, in which each
    /// pass also polls active paid orders, until the retry time is reached.
    /// </summary>
    private async Task RunEventIngestLoopAsync(CancellationToken cancellationToken) {
        var eventFallback = false;
        var eventRetryAt = DateTimeOffset.MinValue;
        while (!cancellationToken.IsCancellationRequested) {
            var receivedAny = false;
            try {
                if (!eventFallback || DateTimeOffset.UtcNow >= eventRetryAt) {
                    try {
                        receivedAny = await SyncEventPageAsync(cancellationToken).ConfigureAwait(false);
                        eventFallback = false;
                    } catch (ApiException error) when (error.IsTerminalAccessFailure) {
                        throw;
                    } catch (ApiException error) {
                        eventFallback = true;
                        var now = DateTimeOffset.UtcNow;
                        // For example, an unavailable endpoint delays the next feed attempt by 1
                        // minute, and other API errors delay it by 15 s. Fallback polling
                        // continues in the meantime.
                        eventRetryAt = now.Add(error.IsEndpointUnavailable
                            ? TimeSpan.FromMinutes(1) : TimeSpan.FromSeconds(15));
                        diagnostics.Record(
                            error.IsEndpointUnavailable ? "event_endpoint_fallback" : error.SafeCode,
                            (int)error.StatusCode);
                    } catch (InvalidEventException) {
                        eventFallback = true;
                        var now = DateTimeOffset.UtcNow;
                        eventRetryAt = now.AddSeconds(15);
                        diagnostics.Record("event_contract_fallback");
                    } catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) {
                        eventFallback = true;
                        var now = DateTimeOffset.UtcNow;
                        eventRetryAt = now.AddSeconds(15);
                        diagnostics.Record("event_sync_timeout");
                    }
                }
                // In fallback mode the older order poll runs on every pass, including the pass in
                // which the feed has just failed.
                if (eventFallback) {
                    receivedAny |= await SyncLegacyPaidOrdersAsync(
                        cancellationToken).ConfigureAwait(false);
                }
                // The connection is reported online even in fallback, and the fallback flag is
                // passed along with it.
                connection.MarkOnline(DateTimeOffset.UtcNow, eventFallback);
                RaiseConnection();
                // Data received gives a 100 ms pause. Otherwise the pause is 5 s in fallback and 1
                // s on the feed.
                await Task.Delay(receivedAny ? 100 : eventFallback ? 5000 : 1000,
                    cancellationToken).ConfigureAwait(false);
            } catch (ApiException error) when (error.IsTerminalAccessFailure) {
                throw;
            } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
                break;
            } catch (OperationCanceledException) {
                await DelayAfterEventFailureAsync("event_request_timeout", 0, cancellationToken)
                    .ConfigureAwait(false);
            } catch (ApiException error) {
                await DelayAfterEventFailureAsync(error.SafeCode, (int)error.StatusCode, cancellationToken)
                    .ConfigureAwait(false);
            } catch (Exception) {
                await DelayAfterEventFailureAsync("event_runtime_failure", 0, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Fetches the event page after the stored cursor. The cursor is null until the feed is
    /// initialized. The page is ingested and saved under the lock before `state` is replaced.
    /// </summary>
    private async Task<bool> SyncEventPageAsync(CancellationToken cancellationToken) {
        long? afterId;
        lock (stateGate)
            afterId = state.EventFeedInitialized ? state.EventCursor : null;
        var page = await api.GetOrderEventsAsync(afterId, cancellationToken).ConfigureAwait(false);
        EventIngestResult result;
        lock (stateGate) {
            result = EventProcessor.IngestPage(state, page, DateTimeOffset.UtcNow);
            stateStore.Save(result.State);
            state = result.State;
        }
        if (result.SessionEvents.Count > 0) {
            RaiseState();
            SafeRaise(() => EventsReceived?.Invoke(result.SessionEvents));
        }
        // Returns true when events arrived or more pages remain, so the loop asks again after 100
        // ms.
        return result.SessionEvents.Count > 0 || page.HasMore;
    }

    /// <summary>
    /// The connection tracker decides the backoff for this failure code.
    /// </summary>
    private async Task DelayAfterEventFailureAsync(
        string safeCode, int statusCode, CancellationToken cancellationToken) {
        TimeSpan delay = connection.MarkFailure(safeCode);
        diagnostics.Record(safeCode, statusCode);
        RaiseConnection();
        await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Refreshes orders every 5 s. Only cancellation by the token and access failures leave the
    /// loop.
    /// </summary>
    private async Task RunOrderRefreshLoopAsync(CancellationToken cancellationToken) {
        while (!cancellationToken.IsCancellationRequested) {
            try {
                await RefreshOrdersCoreAsync(cancellationToken).ConfigureAwait(false);
            } catch (ApiException error) when (error.IsTerminalAccessFailure) {
                throw;
            } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
                break;
            } catch (OperationCanceledException) {
                diagnostics.Record("order_refresh_timeout");
            } catch (ApiException error) {
                diagnostics.Record(error.SafeCode, (int)error.StatusCode, 0, null, 0, error);
            } catch (Exception error) {
                diagnostics.Record("order_refresh_deferred", 0, 0, null, 0, error);
            }
            await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Flushes delivery acks every 2 s. Errors are recorded and the loop continues.
    /// </summary>
    private async Task RunMaintenanceLoopAsync(CancellationToken cancellationToken) {
        while (!cancellationToken.IsCancellationRequested) {
            try {
                await FlushDeliveryAcksAsync(cancellationToken).ConfigureAwait(false);
            } catch (ApiException error) when (error.IsTerminalAccessFailure) {
                throw;
            } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
                break;
            } catch (OperationCanceledException) {
                diagnostics.Record("maintenance_timeout");
            } catch (ApiException error) {
                diagnostics.Record(error.SafeCode, (int)error.StatusCode, 0, null, 0, error);
            } catch (Exception error) {
                diagnostics.Record("maintenance_deferred", 0, 0, null, 0, error);
            }
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Sends pending acks in batches of at most MaximumAckBatch, one request at a time, until none
    /// remain.
    /// </summary>
    private async Task FlushDeliveryAcksAsync(CancellationToken cancellationToken) {
        while (true) {
            List<PendingDeliveryAck> batch;
            lock (stateGate)
                batch = state.PendingDeliveryAcks.Take(MaximumAckBatch).ToList();
            if (batch.Count == 0)
                return;
            var sent = new List<PendingDeliveryAck>();
            try {
                foreach (var ack in batch) {
                    await api.AcknowledgeEventAsync(ack.EventId, deviceId, ack.Status, cancellationToken)
                        .ConfigureAwait(false);
                    sent.Add(ack);
                }
            } finally {
                if (sent.Count > 0)
                    lock (stateGate) {
                        foreach (var ack in sent)
                            EventProcessor.CompleteDeliveryAck(state, ack.EventRowId, ack.Status);
                        SaveStateLocked();
                    }
            }
        }
    }

    /// <summary>
    /// Syncs the automatic print protocol every 5 s. Errors are recorded and the loop continues.
    /// </summary>
    private async Task RunAutomaticPrintLoopAsync(CancellationToken cancellationToken) {
        while (!cancellationToken.IsCancellationRequested) {
            try {
                await SyncPrintProtocolAsync(cancellationToken).ConfigureAwait(false);
            } catch (ApiException error) when (error.IsTerminalAccessFailure) {
                throw;
            } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
                break;
            } catch (OperationCanceledException) {
                diagnostics.Record("automatic_print_sync_timeout");
            } catch (ApiException error) {
                diagnostics.Record(error.SafeCode, (int)error.StatusCode, 0, null, 0, error);
            } catch (Exception error) {
                diagnostics.Record("automatic_print_sync_deferred", 0, 0, null, 0, error);
            }
            await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Runs SyncMerchantUnknownPrintsAsync every 5 s, which retries choices that were saved but not
    /// yet accepted by the server.
    /// </summary>
    private async Task RunMerchantUnknownPrintLoopAsync(CancellationToken cancellationToken) {
        while (!cancellationToken.IsCancellationRequested) {
            try {
                await SyncMerchantUnknownPrintsAsync(cancellationToken).ConfigureAwait(false);
            } catch (ApiException error) when (error.IsTerminalAccessFailure) {
                throw;
            } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
                break;
            } catch (OperationCanceledException) {
                diagnostics.Record("merchant_unknown_print_sync_timeout");
            } catch (ApiException error) {
                diagnostics.Record(error.SafeCode, (int)error.StatusCode, 0, null, 0, error);
            } catch (Exception error) {
                diagnostics.Record(
                    "merchant_unknown_print_sync_deferred", 0, 0, null, 0, error);
            }
            await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Polling used in fallback mode. Returns true when at least one new paid order was taken in.
    /// </summary>
    private async Task<bool> SyncLegacyPaidOrdersAsync(CancellationToken cancellationToken) {
        var active = await api.GetTerminalActiveOrdersAsync(cancellationToken).ConfigureAwait(false);
        return IngestLegacyPaidOrders(active) > 0;
    }

    /// <summary>
    /// Applies each active order to a cloned state and counts how many were added. When nothing was
    /// added and the seen event ids did not change, it returns 0 without saving or raising.
    /// </summary>
    private int IngestLegacyPaidOrders(IList<MerchantOrder> activeOrders) {
        int added;
        lock (stateGate) {
            var next = Clone(state);
            var now = DateTimeOffset.UtcNow;
            added = activeOrders.Count(order => EventProcessor.IngestLegacyPaidOrder(next, order, now));
            // A pass that only changes SeenEventIds is still saved and raised, but it returns 0.
            if (added == 0 && next.SeenEventIds.SequenceEqual(state.SeenEventIds))
                return 0;
            stateStore.Save(next);
            state = next;
        }
        RaiseState();
        return added;
    }
}
