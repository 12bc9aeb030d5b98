using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using EvviRa.MerchantTerminal.Contracts;
using EvviRa.MerchantTerminal.Diagnostics;
using EvviRa.MerchantTerminal.Networking;
using EvviRa.MerchantTerminal.Persistence;
using EvviRa.MerchantTerminal.Printing;
using EvviRa.MerchantTerminal.Runtime;
using EvviRa.MerchantTerminal.Windows.Diagnostics;
using EvviRa.MerchantTerminal.Windows.Security;

namespace EvviRa.MerchantTerminal.Windows.Runtime;

public sealed partial class TerminalController : IDisposable
{
    private const int MaximumAckBatch = 16;
    private readonly MerchantApiClient api;
    private readonly ISessionTokenStore tokenStore;
    private readonly IClientStateStore stateStore;
    private readonly IPrinterClient printerService;
    private readonly DiagnosticStore diagnostics;
    private readonly string deviceId;
    /// <summary>
    /// Built last in the constructor from the same api, token store and diagnostics; merchant
    /// open-status reads and writes and both pending-opening flags are delegated to it.
    /// </summary>
    private readonly MerchantOpeningCoordinator opening;
    /// <summary>
    /// The whole object is replaced by EnsureMerchantScope, so any read or write must hold
    /// stateGate; outside callers get deep copies through StateSnapshot.
    /// </summary>
    private LocalClientState state;
    /// <summary>
    /// The issue strings below are read under ordersGate; PrintProtocolIssueSnapshot reports the
    /// manual-owner issue first, then the merchant-unknown issue, then the protocol issue.
    /// </summary>
    private string? orderListIssue;
    private string? printProtocolIssue;
    private string? merchantUnknownPrintIssue;
    private string? manualPrintOwnerIssue;
    /// <summary>
    /// Both fields are null while no loop is running; they are set and cleared together under
    /// lifecycleGate by Start and StopAsync.
    /// </summary>
    private CancellationTokenSource? lifetime;
    private Task? loopTask;
    /// <summary>
    /// Number of ActionLease objects not yet disposed; actionsIdle is reset on the 0 to 1 step and
    /// set on the 1 to 0 step, always under lifecycleGate.
    /// </summary>
    private int activeActions;
    /// <summary>
    /// Cleared by CancelAndDrainSessionActionsAsync and set by EnableSessionActions, both under
    /// lifecycleGate.
    /// </summary>
    private bool sessionActionsEnabled;
    private bool disposed;
    private readonly object stateGate = new object();
    private readonly object ordersGate = new object();
    private readonly object lifecycleGate = new object();
    private readonly SemaphoreSlim printGate = new SemaphoreSlim(1, 1);
    private readonly SemaphoreSlim printProtocolGate = new SemaphoreSlim(1, 1);
    private readonly SemaphoreSlim merchantUnknownPrintGate = new SemaphoreSlim(1, 1);
    private readonly SemaphoreSlim manualPrintGate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Admits one holder, which keeps two CompleteLoginAsync calls from interleaving their stop,
    /// drain and restart steps.
    /// </summary>
    private readonly SemaphoreSlim sessionTransitionGate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Linked into every action lease and into the login wait, so cancelling it cancels in-flight
    /// work whatever the session is.
    /// </summary>
    private readonly CancellationTokenSource shutdown = new CancellationTokenSource();
    /// <summary>
    /// Starts signalled because no action lease exists yet, so a drain before any action returns at
    /// once.
    /// </summary>
    private readonly ManualResetEventSlim actionsIdle = new ManualResetEventSlim(true);
    private readonly ConnectionStateMachine connection = new ConnectionStateMachine();
    private List<MerchantOrder> orders = new List<MerchantOrder>();
    private List<MerchantOrder> activeOrdersForPrinting = new List<MerchantOrder>();
    /// <summary>
    /// Replaced with a fresh source only by EnableSessionActions and only after it was cancelled,
    /// so leases issued before a login switch stay cancelled.
    /// </summary>
    private CancellationTokenSource sessionActions = new CancellationTokenSource();
    public event Action<ConnectionSnapshot>? ConnectionChanged;
    public event Action<IList<MerchantOrder>>? OrdersChanged;
    public event Action<LocalClientState>? StateChanged;
    public event Action<LocalClientState>? PrintDecisionsChanged;
    public event Action<IList<MerchantOrderEventEnvelope>>? EventsReceived;
    public event Action<string?>? AuthenticationRequired;
    /// <summary>
    /// Reads the token store on every access; a session counts only when its user id is positive
    /// and its staff role is allowed to use the order terminal.
    /// </summary>
    public bool IsLoggedIn
    {
        get
        {
            var session = tokenStore.Load();
            return session is not null && session.UserId > 0 && MerchantTerminalCapabilities.CanUseOrderTerminal(session.StaffRole);
        }
    }
    public SessionTokens? CurrentSession => tokenStore.Load();
    public bool CanManageMerchantSettings
    {
        get
        {
            var session = tokenStore.Load();
            return session is not null && session.UserId > 0 && MerchantTerminalCapabilities.CanManageMerchantSettings(session.StaffRole);
        }
    }
    public bool CanResolveUnknownPrint
    {
        get
        {
            var session = tokenStore.Load();
            return session is not null && session.UserId > 0 && MerchantTerminalCapabilities.CanResolveUnknownPrint(session.StaffRole);
        }
    }
    public ConnectionSnapshot Connection => connection.Snapshot;
    /// <summary>
    /// Returns a deep copy made by a JSON round trip, so callers cannot change shared state outside
    /// stateGate; each call serializes the whole state.
    /// </summary>
    public LocalClientState StateSnapshot { get { lock (stateGate) return Clone(state); } }
    public IList<MerchantOrder> OrdersSnapshot { get { lock (ordersGate) return orders.ToList(); } }
    internal IList<MerchantOrder> ActiveOrdersSnapshot { get { lock (ordersGate) return activeOrdersForPrinting.ToList(); } }
    public string? OrderListIssueSnapshot { get { lock (ordersGate) return orderListIssue; } }
    public string? PrintProtocolIssueSnapshot { get { lock (ordersGate) return manualPrintOwnerIssue ?? merchantUnknownPrintIssue ?? printProtocolIssue; } }
    private const string ManualPrintOwnerMismatchMessage = "本机有其他员工账号发起且尚未完成的补打任务，已暂停恢复；请使用原账号重新登录后继续";

    public TerminalController(
        MerchantApiClient api,
        ISessionTokenStore tokenStore,
        IClientStateStore stateStore,
        IPrinterClient printerService,
        DiagnosticStore diagnostics,
        string deviceId)
    {
        this.api = api ?? throw new ArgumentNullException(nameof(api));
        this.tokenStore = tokenStore ?? throw new ArgumentNullException(nameof(tokenStore));
        this.stateStore = stateStore ?? throw new ArgumentNullException(nameof(stateStore));
        this.printerService = printerService ?? throw new ArgumentNullException(nameof(printerService));
        this.diagnostics = diagnostics ?? throw new ArgumentNullException(nameof(diagnostics));
        this.deviceId = deviceId ?? throw new ArgumentNullException(nameof(deviceId));
        // The out flag reports whether the loaded state was recovered; it decides below whether
        // backup submissions are marked for reconciliation and whether recovered evidence is
        // recorded.
        state = stateStore.LoadOrCreate(out var recoveredState);
        // One timestamp is shared by all recovery passes so expiry and interruption are judged
        // against the same instant.
        var recoveredAt = DateTimeOffset.UtcNow;
        var removedUrges = EventProcessor.RemoveExpiredOrderUrges(state, recoveredAt);
        var interruptedPrints = PrintStateMachine.SettleInterruptedLocalSubmissions(state, recoveredAt);
        var interruptedSubmissions = PrintStateMachine.RecoverInterruptedIntentAttempts(state, recoveredAt);
        var backupSubmissionsRequireReconciliation = recoveredState ? PrintStateMachine.MarkBackupReconciliationRequired(state, recoveredAt) : 0;
        // The state is saved once, and only when at least one pass changed something; the
        // diagnostics are recorded after that save.
        if (removedUrges > 0 || interruptedPrints > 0 || interruptedSubmissions > 0 || backupSubmissionsRequireReconciliation > 0)
        {
            stateStore.Save(state);
            if (interruptedPrints > 0)
            {
                diagnostics.Record("interrupted_local_prints_recorded", 0, 0, null, interruptedPrints);
            }
            if (interruptedSubmissions > 0)
            {
                diagnostics.Record("interrupted_intent_prints_require_review", 0, 0, null, interruptedSubmissions);
            }
            if (backupSubmissionsRequireReconciliation > 0)
            {
                diagnostics.Record("backup_print_status_reconciliation_required", 0, 0, null, backupSubmissionsRequireReconciliation);
            }
        }

        if (recoveredState && state.HasUnresolvedPrintEvidence)
        {
            diagnostics.Record("local_print_evidence_recovered_from_backup", 0, 0, null, state.PrintAttempts.Count(item => item.IsUnresolved));
        }
        var initialSession = tokenStore.Load();
        // Only the user id is checked here, not the role; Start later logs out a session whose
        // role cannot use the terminal.
        sessionActionsEnabled = initialSession is not null && initialSession.UserId > 0;
        // The reader runs each time diagnostics need an owner, so records follow the current
        // login. With no session the user id is 0, and a non-positive id becomes null. The
        // credential revision passes session id and access token through Redaction.Fingerprint and
        // never stores them directly.
        diagnostics.SetOwnerReader(() =>
        {
            var session = tokenStore.Load();
            return new RuntimeDiagnosticOwner
            {
                UserId = session is null ? 0 : session.UserId <= 0 ? null : session.UserId,
                MerchantId = session is null || session.MerchantId <= 0 ? null : session.MerchantId,
                CredentialRevision = session is null ? "anonymous" : Redaction.Fingerprint(session.SessionId + ":" + session.AccessToken)
            };
        });
        opening = new MerchantOpeningCoordinator(api, tokenStore, diagnostics);
    }
    public bool HasPendingMerchantOpening => opening.HasPending;
    public bool RecoveredMerchantOpeningOnLastRead => opening.RecoveredOnLastRead;

    /// <summary>
    /// Ties one counted action to its linked cancellation source; disposing it frees the source and
    /// lowers the owner's action count.
    /// </summary>
    private sealed class ActionLease : IDisposable
    {
        private readonly TerminalController owner;
        private readonly CancellationTokenSource linked;
        private int released;

        internal ActionLease(TerminalController owner, CancellationTokenSource linked)
        {
            this.owner = owner;
            this.linked = linked;
        }

        public CancellationToken Token => linked.Token;

        public void Dispose()
        {
            // Interlocked.Exchange makes a second Dispose return early, so a lease disposed twice
            // cannot lower the count twice.
            if (Interlocked.Exchange(ref released, 1) != 0)
            {
                return;
            }
            linked.Dispose();
            lock (owner.lifecycleGate)
            {
                // Decrementing under lifecycleGate keeps the count and the idle event consistent
                // with EnterAction; reaching zero wakes a waiting drain.
                if (--owner.activeActions == 0)
                {
                    owner.actionsIdle.Set();
                }
            }
        }
    }

    /// <summary>
    /// Refuses new work when disposed, while session actions are cancelled during a login switch,
    /// or when the caller already cancelled. The returned token fires on caller cancel, session
    /// cancel or shutdown. Example: a first lease moves the count from 0 to 1 and resets
    /// actionsIdle, a second moves it to 2 with no event change, and disposing both brings it to 1
    /// and then 0, which sets actionsIdle.
    /// </summary>
    private ActionLease EnterAction(CancellationToken cancellationToken)
    {
        lock (lifecycleGate)
        {
            ThrowIfDisposedLocked();
            if (sessionActions.IsCancellationRequested)
            {
                throw new OperationCanceledException("登录状态正在变化，请稍后重试");
            }
            cancellationToken.ThrowIfCancellationRequested();
            var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, sessionActions.Token, shutdown.Token);
            if (activeActions++ == 0)
            {
                actionsIdle.Reset();
            }
            return new ActionLease(this, linked);
        }
    }

    /// <summary>
    /// Returns true when every lease is released within 30 seconds and false on timeout. A lease
    /// taken after the source is captured but before Cancel runs still counts and still gets a
    /// cancelled token, so the wait covers it. The blocking wait runs on the thread pool so the
    /// awaiting caller is not blocked.
    /// </summary>
    private async Task<bool> CancelAndDrainSessionActionsAsync()
    {
        CancellationTokenSource cancelling;
        lock (lifecycleGate)
        {
            sessionActionsEnabled = false;
            cancelling = sessionActions;
        }
        cancelling.Cancel();
        return await Task.Run(() => actionsIdle.Wait(TimeSpan.FromSeconds(30))).ConfigureAwait(false);
    }

    /// <summary>
    /// After a drain the cancelled source is swapped for a new one, because a cancelled source
    /// cannot be reset and EnterAction keeps refusing work until this runs.
    /// </summary>
    private void EnableSessionActions()
    {
        lock (lifecycleGate)
        {
            ThrowIfDisposedLocked();
            if (sessionActions.IsCancellationRequested)
            {
                sessionActions = new CancellationTokenSource();
            }
            sessionActionsEnabled = true;
        }
    }

    /// <summary>
    /// Deep copy by serializing and deserializing; only members the codec round-trips survive.
    /// </summary>
    private static T Clone<T>(T value) =>
        EvviRa.MerchantTerminal.Serialization.JsonCodec.Deserialize<T>(EvviRa.MerchantTerminal.Serialization.JsonCodec.Serialize(value));

    private static bool TryParseStrictUtc(string value, out DateTimeOffset parsed) => StrictUtcTimestamp.TryParse(value, out parsed);

    /// <summary>
    /// Callers must already hold stateGate.
    /// </summary>
    private void SaveStateLocked() => stateStore.Save(state);

    /// <summary>
    /// The Raise helpers are called after locks are released, so handlers never run while this
    /// object holds stateGate.
    /// </summary>
    private void RaiseState() => SafeRaise(() => StateChanged?.Invoke(StateSnapshot));

    private void RaiseConnection() => SafeRaise(() => ConnectionChanged?.Invoke(connection.Snapshot));

    private void RaiseOrders() => SafeRaise(() => OrdersChanged?.Invoke(OrdersSnapshot));

    private void RaiseAuthenticationRequired(string? recoveryMessage) => SafeRaise(() => AuthenticationRequired?.Invoke(recoveryMessage));

    /// <summary>
    /// A throwing handler is recorded as event_handler_failed and swallowed, so one failing
    /// subscriber cannot abort the state change that raised the event.
    /// </summary>
    private void SafeRaise(Action raise)
    {
        try
        {
            raise();
        }
        catch (Exception error)
        {
            diagnostics.Record("event_handler_failed", 0, 0, null, 0, error);
        }
    }

    private void ThrowIfDisposed()
    {
        lock (lifecycleGate)
        {
            ThrowIfDisposedLocked();
        }
    }

    /// <summary>
    /// Callers must already hold lifecycleGate.
    /// </summary>
    private void ThrowIfDisposedLocked()
    {
        if (disposed)
        {
            throw new ObjectDisposedException(nameof(TerminalController));
        }
    }

    /// <summary>
    /// Throws only when the state belongs to another positive merchant id and still holds
    /// unresolved work. Example: state for merchant 12 with unresolved work fails for 15 but passes
    /// for 12, and a state with merchant 0 passes for any id.
    /// </summary>
    private void ValidateMerchantScopeSwitch(long merchantId)
    {
        lock (stateGate)
        {
            if (state.MerchantId > 0 && state.MerchantId != merchantId && state.HasUnresolvedMerchantWork)
            {
                throw new InvalidOperationException("本机还有其他门店未处理完的订单提醒或打印记录，请先用原门店账号登录处理后再切换门店");
            }
        }
    }

    /// <summary>
    /// Monitor locks are reentrant, so the nested lock taken by the validation call is safe here.
    /// </summary>
    private void EnsureMerchantScope(long merchantId)
    {
        lock (stateGate)
        {
            ValidateMerchantScopeSwitch(merchantId);
            if (state.MerchantId == merchantId)
            {
                return;
            }
            // A state with no merchant is cloned whole and claimed by the new merchant; a state
            // owned by another merchant is replaced by a fresh one that keeps only a copy of the
            // settings.
            var next = state.MerchantId == 0 ? Clone(state) : new LocalClientState { Settings = Clone(state.Settings) };
            next.MerchantId = merchantId;
            // The store is saved before the field is replaced, so if Save throws the in-memory
            // state stays as it was.
            stateStore.Save(next);
            state = next;
        }
        RaiseState();
    }

    /// <summary>
    /// The capability checks read the token store again, so a login switch is seen at once.
    /// </summary>
    private void RequireMerchantSettingsCapability()
    {
        if (!CanManageMerchantSettings)
        {
            throw new InvalidOperationException("当前账号不能修改门店设置；请老板或店长登录后处理");
        }
    }

    private void RequireUnknownPrintResolutionCapability()
    {
        if (!CanResolveUnknownPrint)
        {
            throw new InvalidOperationException("当前账号不能确认打印结果；请老板或店长登录后处理");
        }
    }

    /// <summary>
    /// A missing session asks for login; a session with a non-positive user id or a role without
    /// terminal access is logged out first. Otherwise scope and session actions are set up, and a
    /// loop that is still running is left alone. Each loop gets its own cancellation source held in
    /// a local, so a later Start cannot swap the token under a running loop.
    /// </summary>
    public void Start()
    {
        ThrowIfDisposed();
        var session = tokenStore.Load();
        if (session is null)
        {
            connection.MarkLoginRequired();
            RaiseConnection();
            RaiseAuthenticationRequired(null);
            return;
        }

        if (session.UserId <= 0 || !MerchantTerminalCapabilities.CanUseOrderTerminal(session.StaffRole))
        {
            api.Logout();
            connection.MarkLoginRequired();
            RaiseConnection();
            RaiseAuthenticationRequired(null);
            return;
        }

        EnsureMerchantScope(session.MerchantId);
        EnableSessionActions();
        lock (lifecycleGate)
        {
            ThrowIfDisposedLocked();
            if (loopTask is not null && !loopTask.IsCompleted)
            {
                return;
            }
            var runningLifetime = new CancellationTokenSource();
            lifetime = runningLifetime;
            loopTask = Task.Run(() => RunSessionAsync(runningLifetime.Token));
        }
    }
    /// <summary>
    /// Cancellation is requested under the lock but the loop is awaited outside it. Cancellation
    /// exceptions from the loop are swallowed and others propagate. The fields are cleared and the
    /// source disposed only if lifetime still refers to the stopped source, so a loop started
    /// meanwhile keeps its own.
    /// </summary>
    public async Task StopAsync()
    {
        Task? runningTask;
        CancellationTokenSource? stoppingLifetime;
        lock (lifecycleGate)
        {
            stoppingLifetime = lifetime;
            runningTask = loopTask;
            if (stoppingLifetime is null)
            {
                return;
            }
            stoppingLifetime.Cancel();
        }
        try
        {
            if (runningTask is not null)await runningTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            lock (lifecycleGate)
            {
                if (ReferenceEquals(lifetime, stoppingLifetime))
                {
                    lifetime = null;
                    loopTask = null;
                    stoppingLifetime.Dispose();
                }
            }
        }
    }
    /// <summary>
    /// Tokens are built from the poll result before any state changes, so a bad result fails early.
    /// The order is: wait for the transition gate, stop the loop, drain actions, then check
    /// merchant scope. If the drain times out, actions stay disabled and the switch fails. If scope
    /// or cancellation fails, the previous session is restarted when still valid and the error is
    /// rethrown. The login is saved only after every check passes.
    /// </summary>
    public async Task CompleteLoginAsync(DeviceLoginPollResult result, CancellationToken cancellationToken)
    {
        var candidate = MerchantApiClient.CreateSessionTokens(result);
        ThrowIfDisposed();
        // The linked source is needed only while waiting for the gate and is disposed right after.
        using (var transitionCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, shutdown.Token))
        {
            await sessionTransitionGate.WaitAsync(transitionCancellation.Token).ConfigureAwait(false);
        }
        // The try opens only after WaitAsync succeeded, so the finally releases only a gate this
        // call actually holds.
        try
        {
            ThrowIfDisposed();
            await StopAsync().ConfigureAwait(false);
            if (!await CancelAndDrainSessionActionsAsync().ConfigureAwait(false))
            {
                diagnostics.Record("login_switch_actions_timeout", 0, 0, null, 0);
                throw new InvalidOperationException("仍有订单或打印操作未结束，请关闭程序后重新打开");
            }
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                ValidateMerchantScopeSwitch(candidate.MerchantId);
            }
            catch
            {
                if (IsLoggedIn)
                {
                    Start();
                }
                throw;
            }
            api.SaveLoginResult(result);
            EnsureMerchantScope(candidate.MerchantId);
            EnableSessionActions();
            Start();
        }
        finally
        {
            sessionTransitionGate.Release();
        }
    }
    public async Task<MerchantOrder> GetOrderAsync(long orderId, CancellationToken cancellationToken)
    {
        using var action = EnterAction(cancellationToken);
        return await api.GetOrderAsync(orderId, action.Token).ConfigureAwait(false);
    }
    public async Task<MerchantOrderContactsResult> GetOrderContactsAsync(long orderId, CancellationToken cancellationToken)
    {
        using var action = EnterAction(cancellationToken);
        return await api.GetOrderContactsAsync(orderId, action.Token).ConfigureAwait(false);
    }
    /// <summary>
    /// Runs the server accept, clears the order's attention, refreshes the order list, syncs
    /// automatic local prints, then fetches the order again so the result reflects every step; all
    /// steps share the lease token.
    /// </summary>
    public async Task<MerchantOrder> AcceptOrderAsync(long orderId, CancellationToken cancellationToken)
    {
        using var action = EnterAction(cancellationToken);
        await api.AcceptOrderAsync(orderId, action.Token).ConfigureAwait(false);
        await AcknowledgeOrderCoreAsync(orderId, action.Token).ConfigureAwait(false);
        await RefreshOrdersCoreAsync(action.Token).ConfigureAwait(false);
        await SyncAutomaticLocalPrintsAfterOrderActionAsync(action.Token).ConfigureAwait(false);
        return await api.GetOrderAsync(orderId, action.Token).ConfigureAwait(false);
    }
    /// <summary>
    /// Same sequence as AcceptOrderAsync but without the automatic print sync.
    /// </summary>
    public async Task<MerchantOrder> MarkOrderReadyAsync(long orderId, CancellationToken cancellationToken)
    {
        using var action = EnterAction(cancellationToken);
        await api.MarkOrderReadyAsync(orderId, action.Token).ConfigureAwait(false);
        await AcknowledgeOrderCoreAsync(orderId, action.Token).ConfigureAwait(false);
        await RefreshOrdersCoreAsync(action.Token).ConfigureAwait(false);
        return await api.GetOrderAsync(orderId, action.Token).ConfigureAwait(false);
    }
    public async Task<MerchantOrder> StartOrderPreparationAsync(long orderId, CancellationToken cancellationToken)
    {
        using var action = EnterAction(cancellationToken);
        await api.StartOrderPreparationAsync(orderId, action.Token).ConfigureAwait(false);
        await AcknowledgeOrderCoreAsync(orderId, action.Token).ConfigureAwait(false);
        await RefreshOrdersCoreAsync(action.Token).ConfigureAwait(false);
        await SyncAutomaticLocalPrintsAfterOrderActionAsync(action.Token).ConfigureAwait(false);
        return await api.GetOrderAsync(orderId, action.Token).ConfigureAwait(false);
    }
    /// <summary>
    /// Only refreshes the list after completion; there is no attention acknowledgement and no print
    /// sync.
    /// </summary>
    public async Task<MerchantOrder> CompleteOrderAsync(long orderId, CancellationToken cancellationToken)
    {
        using var action = EnterAction(cancellationToken);
        await api.CompleteOrderAsync(orderId, action.Token).ConfigureAwait(false);
        await RefreshOrdersCoreAsync(action.Token).ConfigureAwait(false);
        return await api.GetOrderAsync(orderId, action.Token).ConfigureAwait(false);
    }

    public async Task AcknowledgeOrderAsync(long orderId, CancellationToken cancellationToken)
    {
        using var action = EnterAction(cancellationToken);
        await AcknowledgeOrderCoreAsync(orderId, action.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// The local acknowledgement is recorded only after the server call succeeds, so a failed
    /// request leaves local state unmarked.
    /// </summary>
    private async Task AcknowledgeOrderCoreAsync(long orderId, CancellationToken cancellationToken)
    {
        await api.AcknowledgeAttentionAsync(orderId, deviceId, cancellationToken).ConfigureAwait(false);
        lock (stateGate)
        {
            EventProcessor.MarkOrderAcknowledged(state, orderId);
            SaveStateLocked();
        }
        RaiseState();
    }

    /// <summary>
    /// Null entries and non-positive ids are dropped and the rest copied once, so the caller's
    /// sequence is enumerated once. An empty result returns before any save. The marks are saved
    /// before the network flush, so a failed flush does not lose them.
    /// </summary>
    public async Task AcknowledgeDisplayedAsync(IEnumerable<MerchantOrderEventEnvelope> events, CancellationToken cancellationToken)
    {
        using var action = EnterAction(cancellationToken);
        var eventSnapshot = (events ?? Enumerable.Empty<MerchantOrderEventEnvelope>())
            .Where(item => item is not null && item.Id > 0)
            .ToList();
        if (eventSnapshot.Count == 0)
        {
            return;
        }
        lock (stateGate)
        {
            EventProcessor.MarkDisplayed(state, eventSnapshot);
            SaveStateLocked();
        }
        await FlushDeliveryAcksAsync(action.Token).ConfigureAwait(false);
    }
    public async Task<MerchantStatus> GetMerchantStatusAsync(CancellationToken cancellationToken)
    {
        using var action = EnterAction(cancellationToken);
        // The lease is taken before the capability check, so a refused call is still counted and
        // released through the using.
        RequireMerchantSettingsCapability();
        return await opening.Read(action.Token).ConfigureAwait(false);
    }
    public async Task<MerchantStatus> SetMerchantStatusAsync(bool isOpen, CancellationToken cancellationToken)
    {
        using var action = EnterAction(cancellationToken);
        RequireMerchantSettingsCapability();
        return await opening.Set(isOpen, action.Token).ConfigureAwait(false);
    }
    public async Task<BusinessHoursResult> GetBusinessHoursAsync(CancellationToken cancellationToken)
    {
        using var action = EnterAction(cancellationToken);
        RequireMerchantSettingsCapability();
        return await api.GetBusinessHoursAsync(action.Token).ConfigureAwait(false);
    }
    public async Task<BusinessHoursResult> SetBusinessHoursAsync(UpdateBusinessHoursRequest request, CancellationToken cancellationToken)
    {
        using var action = EnterAction(cancellationToken);
        RequireMerchantSettingsCapability();
        return await api.SetBusinessHoursAsync(request, action.Token).ConfigureAwait(false);
    }
    public async Task<OrderAutomationConfig> GetOrderAutomationAsync(CancellationToken cancellationToken)
    {
        using var action = EnterAction(cancellationToken);
        RequireMerchantSettingsCapability();
        return await api.GetOrderAutomationAsync(action.Token).ConfigureAwait(false);
    }
    public async Task<OrderAutomationConfig> SetOrderAutomationAsync(UpdateOrderAutomationRequest request, CancellationToken cancellationToken)
    {
        using var action = EnterAction(cancellationToken);
        RequireMerchantSettingsCapability();
        return await api.SetOrderAutomationAsync(request, action.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// The caller's object is normalized in place, but a clone is stored, so later edits by the
    /// caller do not reach shared state. The null check runs after the lease is taken; the using
    /// still releases it.
    /// </summary>
    public void SaveLocalSettings(TerminalSettings settings)
    {
        using var action = EnterAction(CancellationToken.None);
        if (settings is null)
        {
            throw new ArgumentNullException(nameof(settings));
        }
        settings.Normalize();
        lock (stateGate)
        {
            state.Settings = Clone(settings);
            SaveStateLocked();
        }
        RaiseState();
    }

    /// <summary>
    /// Applies the recommendation only the first time; once initialized it returns false and leaves
    /// the stored choice untouched. The result is marked as not user-configured, unlike
    /// SetDedicatedMode. Neither method takes an action lease, so both still work during a login
    /// switch.
    /// </summary>
    public bool InitializeLocalDeviceMode(DeviceModeRecommendation recommendation)
    {
        if (recommendation is null)
            throw new ArgumentNullException(nameof(recommendation));
        lock (stateGate)
        {
            if (state.Settings.DedicatedModeInitialized)
                return false;
            state.Settings.DedicatedMode = recommendation.UseDedicatedMode;
            state.Settings.DedicatedModeInitialized = true;
            state.Settings.DedicatedModeUserConfigured = false;
            SaveStateLocked();
        }
        RaiseState();
        return true;
    }

    public void SetDedicatedMode(bool enabled)
    {
        lock (stateGate)
        {
            state.Settings.DedicatedMode = enabled;
            state.Settings.DedicatedModeInitialized = true;
            state.Settings.DedicatedModeUserConfigured = true;
            SaveStateLocked();
        }
        RaiseState();
    }

    /// <summary>
    /// The result's code and error are recorded whether or not the submission succeeded, then
    /// returned to the caller.
    /// </summary>
    internal async Task<PrintSubmissionResult> SubmitTestPrintAsync(
        string printerName,
        int paperWidthMm,
        CancellationToken cancellationToken)
    {
        using var action = EnterAction(cancellationToken);
        var result = await printerService.SubmitAsync(
            printerName,
            paperWidthMm,
            ReceiptComposer.TestDocument(paperWidthMm),
            "EvviRa Test Print",
            action.Token).ConfigureAwait(false);
        diagnostics.Record(result.SafeCode, 0, 0, null, 0, result.DiagnosticError);
        return result;
    }

    /// <summary>
    /// These overloads pass no selected source and no repeat confirmation to the full overload.
    /// </summary>
    internal Task<ManualPrintSubmission> PrintOrderManuallyAsync(
        MerchantOrder order,
        CancellationToken cancellationToken) => PrintOrderManuallyAsync(order, null, false, cancellationToken);

    internal async Task<ManualPrintSubmission> PrintOrderManuallyAsync(
        MerchantOrder order,
        bool confirmRepeat,
        CancellationToken cancellationToken) => await PrintOrderManuallyAsync(order, null, confirmRepeat, cancellationToken).ConfigureAwait(false);

    internal async Task<ManualPrintSubmission> PrintOrderManuallyAsync(
        MerchantOrder order,
        ManualPrintSource? selectedSource,
        bool confirmRepeat,
        CancellationToken cancellationToken)
    {
        using var action = EnterAction(cancellationToken);
        if (order is null)
        {
            throw new ArgumentNullException(nameof(order));
        }
        // A legacy mode is checked against the server and changed only when the server reports
        // intent_v1; this path never moves back to legacy. The snapshot is read again below so the
        // upgrade takes effect at once.
        if (StateSnapshot.PrintProtocolMode == "legacy")
        {
            var protocol = await api.GetPrintIntentsAsync(deviceId, action.Token).ConfigureAwait(false);
            if (protocol.ProtocolMode == "intent_v1")
            {
                PersistProtocolMode(protocol);
            }
        }
        if (StateSnapshot.PrintProtocolMode == "intent_v1")
        {
            try
            {
                return await CreateManualPrintIntentAsync(order.Id, selectedSource, confirmRepeat, action.Token).ConfigureAwait(false);
            }
            catch (Exception sourceException)
            {
                var apiException = sourceException as ApiException;
                try
                {
                    var request = FindManualPrintRequest(order.Id);
                    diagnostics.Record(
                        apiException?.SafeCode ?? "manual_print_submission_unconfirmed",
                        (int)(apiException?.StatusCode ?? 0),
                        order.Id,
                        request?.IdempotencyKey,
                        0,
                        sourceException);
                }
                catch (Exception diagnosticException)
                {
                    throw new AggregateException("补打失败的诊断尚未保存，原请求已保留，请稍后重试", sourceException, diagnosticException);
                }
                throw;
            }
        }
        // A selected source only makes sense for intent-based printing, so a protocol change
        // between dialog and submit forces the user to start again.
        if (selectedSource is not null)
        {
            throw new InvalidOperationException("打印协议状态已变化，请重新发起补打");
        }
        var settings = StateSnapshot.Settings;
        // A new GUID in "N" format (32 hex digits, no hyphens) makes each manual print a distinct
        // local event key.
        var eventKey = LocalPrintEventKey(order.Id, "manual", Guid.NewGuid().ToString("N"));
        var attempt = await SubmitLocalOrderPrintAsync(
            order,
            settings,
            eventKey,
            "manual",
            null,
            action.Token).ConfigureAwait(false);
        return new ManualPrintSubmission
        {
            LocalAttempt = attempt,
            AvailableSources = new List<ManualPrintSource>(),
            UserMessage = LegacyManualSubmissionMessage(attempt)
        };
    }

    /// <summary>
    /// Maps the attempt state to a user message; any state other than submitted, confirmed or
    /// failed falls through to the message that printing ended with its output unconfirmed. The
    /// failed message depends on whether the current account can manage settings.
    /// </summary>
    private string LegacyManualSubmissionMessage(PrintAttempt attempt)
    {
        if (attempt is null)
        {
            throw new InvalidOperationException("打印任务缺少本机提交结果");
        }
        if (attempt.State == "submitted")
        {
            return "已提交到本机 Windows 打印机队列";
        }
        if (attempt.State == "confirmed")
        {
            return "已确认打印完成";
        }
        if (attempt.State == "failed")
        {
            return CanManageMerchantSettings ? "未提交到打印机，请检查打印机设置后重试" : "未提交到打印机，请联系店长检查打印机设置";
        }
        return "本次打印已结束，出纸结果未确认";
    }

    /// <summary>
    /// The capability is checked before anything is stored. The chosen outcome is passed to
    /// PersistUnknownResolutionChoice before any network call, and ResolvePendingUnknownAsync then
    /// finishes the resolution with the lease token.
    /// </summary>
    public async Task<ResolvePrintAttemptResult> ResolveUnknownPrintAsync(
        long intentId,
        long attemptId,
        bool paperWasPrinted,
        CancellationToken cancellationToken)
    {
        using var action = EnterAction(cancellationToken);
        RequireUnknownPrintResolutionCapability();
        var choice = paperWasPrinted ? "confirmed_printed" : "confirmed_not_printed";
        PersistUnknownResolutionChoice(intentId, attemptId, choice);
        return await ResolvePendingUnknownAsync(intentId, attemptId, action.Token).ConfigureAwait(false);
    }
}
