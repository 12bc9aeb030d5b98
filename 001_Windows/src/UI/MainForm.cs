/*
 * Hosts the terminal's main window, switching between a login view and a workbench of orders,
 * order detail, attention reminders and an unknown-print decision bar. Controller events go
 * through Ui, which posts them to the form's thread with BeginInvoke, and most end in RenderAll,
 * which redraws from the controller's state and order snapshots. Button handlers hand controller
 * calls to RunAsync, which writes a success text or a failure message onto a label and stops
 * quietly once lifetime is cancelled in Dispose. Voice prompts play when attention events arrive
 * and on each 30-second reminder tick while the workbench is shown.
 */
using System.Globalization;
using EvviRa.MerchantTerminal.Contracts;
using EvviRa.MerchantTerminal.Networking;
using EvviRa.MerchantTerminal.Persistence;
using EvviRa.MerchantTerminal.Printing;
using EvviRa.MerchantTerminal.Runtime;
using EvviRa.MerchantTerminal.Windows.Compatibility;
using EvviRa.MerchantTerminal.Windows.Diagnostics;
using EvviRa.MerchantTerminal.Windows.Runtime;

namespace EvviRa.MerchantTerminal.Windows.UI;

public sealed class MainForm : Form
{
    private readonly TerminalController controller;
    private readonly IPrinterClient printer;
    private readonly IWindowsStartupRegistration startup;
    private readonly DiagnosticStore diagnostics;
    private readonly string deviceId;
    private readonly bool autoStartDedicatedMode;
    /// <summary>
    /// Cancelled in Dispose; its token goes to every RunAsync call, to login completion and to the
    /// displayed acknowledgement, so work still in flight ends with the form.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly LoginControl login;
    private readonly Panel workbench = new() { Dock = DockStyle.Fill, Visible = false };
    private readonly Label shopLabel = BarLabel(true);
    private readonly Label openLabel = BarLabel(false);
    private readonly Button openButton = CommandButton("开始营业");
    private readonly Panel attentionBar = Bar(Color.FromArgb(255, 243, 224));
    private readonly Label attentionLabel = BarLabel(false);
    private readonly Button attentionFirstButton = CommandButton("确认第一条提醒");
    private readonly Panel decisionBar = Bar(Color.FromArgb(255, 235, 235));
    private readonly Label decisionLabel = BarLabel(false);
    private readonly Button printedButton = CommandButton("已出纸");
    private readonly Button notPrintedButton = CommandButton("未出纸");
    private readonly SplitContainer split = new() { Dock = DockStyle.Fill };
    private readonly ListView orderList = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
    private readonly TextBox detail = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White };
    private readonly Label notice = new() { Dock = DockStyle.Bottom, Height = 28, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(70, 90, 78) };
    private readonly Button acceptButton = CommandButton("接单");
    private readonly Button prepareButton = CommandButton("开始制作");
    private readonly Button readyButton = CommandButton("出餐完成");
    private readonly Button completeButton = CommandButton("完成订单");
    private readonly Button attentionButton = CommandButton("确认提醒");
    private readonly Button printButton = CommandButton("打印小票");
    private readonly Label statusLine = new() { Dock = DockStyle.Bottom, Height = 26, TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.FromArgb(236, 238, 241), Padding = new Padding(8, 0, 0, 0) };
    private readonly ContextMenuStrip moreMenu = new();
    private readonly ToolStripMenuItem dedicatedItem = new("专用收银机模式");
    private readonly NotifyIcon tray = new() { Icon = SystemIcons.Application, Text = "示例商户接单终端" };
    private readonly Mp3AlertPlayer alerts = new();
    private readonly System.Windows.Forms.Timer reminder = new() { Interval = 30000 };
    /// <summary>
    /// The order whose detail is on screen; it decides which order action buttons are enabled and
    /// is what the action and print handlers act on.
    /// </summary>
    private MerchantOrder? selectedOrder;
    private MerchantOrderContactsResult? contacts;
    /// <summary>
    /// Id the list selection points at, or 0 for none; it is set as soon as a detail load starts,
    /// so it can lead selectedOrder until that detail arrives.
    /// </summary>
    private long selectedOrderId;
    /// <summary>
    /// Incremented by each detail load; a load whose number is no longer current discards its
    /// result.
    /// </summary>
    private int detailVersion;
    /// <summary>
    /// The item shown in the decision bar: a PrintAttempt, a ServerUnknownPrintAttempt, a
    /// MerchantUnknownPrintWorkItem, or null when the bar is hidden.
    /// </summary>
    private object? decision;
    /// <summary>
    /// While true, RenderAll and Announce do nothing and a repeated ShowLogin skips its reset.
    /// </summary>
    private bool showingLogin;
    /// <summary>
    /// Set from Play until the player's callback, so a second prompt never starts over the first.
    /// </summary>
    private bool alertPlaying;
    private bool alertFailed;
    /// <summary>
    /// Set by the tray's exit item so FormClosing lets the window close instead of hiding it in the
    /// tray.
    /// </summary>
    private bool exiting;
    /// <summary>
    /// True while RenderOrders edits the list, so the SelectedIndexChanged events it causes do not
    /// start a detail load.
    /// </summary>
    private bool rendering;

    public MainForm(TerminalController controller, MerchantApiClient api, IPrinterClient printer, IWindowsStartupRegistration startup, DiagnosticStore diagnostics, string deviceId, bool autoStartDedicatedMode)
    {
        this.controller = controller ?? throw new ArgumentNullException(nameof(controller));
        this.printer = printer ?? throw new ArgumentNullException(nameof(printer));
        this.startup = startup ?? throw new ArgumentNullException(nameof(startup));
        this.diagnostics = diagnostics ?? throw new ArgumentNullException(nameof(diagnostics));
        this.deviceId = deviceId ?? throw new ArgumentNullException(nameof(deviceId));
        this.autoStartDedicatedMode = autoStartDedicatedMode;
        login = new LoginControl(api, deviceId) { Visible = false };
        Text = "示例商户接单终端";
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(800, 560);
        Size = new Size(1100, 720);
        Font = WindowsFontFactory.CreateSansSerif(9.0f);
        AutoScaleMode = AutoScaleMode.Dpi;

        var top = Bar(Color.White);
        var settingsButton = CommandButton("设置");
        var moreButton = CommandButton("更多");
        top.Controls.AddRange(new Control[] { shopLabel, openLabel, openButton, settingsButton, moreButton });
        attentionBar.Controls.AddRange(new Control[] { attentionFirstButton, attentionLabel });
        decisionBar.Controls.AddRange(new Control[] { decisionLabel, printedButton, notPrintedButton });
        // Six columns, in the same order as the six cells RenderOrders builds for each row.
        foreach (var (header, width) in new[] { ("取餐号", 70), ("订单号", 170), ("状态", 90), ("金额", 80), ("下单时间", 80), ("提醒", 90) })
        {
            orderList.Columns.Add(header, width);
        }
        detail.Font = WindowsFontFactory.CreateMonospace(10.5f);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 88, Padding = new Padding(4) };
        actions.Controls.AddRange(new Control[] { acceptButton, prepareButton, readyButton, completeButton, attentionButton, printButton });
        // Docking is laid out from the last added control back to the first, so the fill control
        // is added first and the strips added after it claim their edges: in the detail pane the
        // action strip sits at the very bottom with the notice above it, and on the workbench the
        // top bar sits above the attention bar, then the decision bar.
        split.Panel1.Controls.Add(orderList);
        split.Panel2.Controls.Add(detail);
        split.Panel2.Controls.Add(notice);
        split.Panel2.Controls.Add(actions);
        workbench.Controls.Add(split);
        workbench.Controls.Add(decisionBar);
        workbench.Controls.Add(attentionBar);
        workbench.Controls.Add(top);
        Controls.Add(workbench);
        Controls.Add(login);
        Controls.Add(statusLine);

        // Flips the saved dedicated-mode setting and then applies the new border and window state
        // at once.
        dedicatedItem.Click += (_, _) => { controller.SetDedicatedMode(!controller.StateSnapshot.Settings.DedicatedMode); ApplyWindowMode(); };
        moreMenu.Items.Add(dedicatedItem);
        moreMenu.Items.Add("导出诊断包…", null, async (_, _) => await ExportDiagnosticsAsync());
        // Returns null so a successful logout leaves the notice text as it was; failures still
        // show there.
        moreMenu.Items.Add("退出登录", null, async (_, _) => await RunAsync(notice, async token =>
        {
            await controller.LogoutAsync(token);
            return null;
        }));
        moreButton.Click += (_, _) => moreMenu.Show(moreButton, new Point(0, moreButton.Height));
        settingsButton.Click += (_, _) =>
        {
            // The dialog is modal; once it closes the workbench is redrawn to reflect whatever it
            // changed.
            using (var settings = new SettingsForm(controller, printer, startup)) settings.ShowDialog(this);
            RenderAll();
        };
        // The button's label doubles as its state: while it shows the opening label a click
        // requests open, otherwise a pause; LoadOpeningAsync then sets the label from the returned
        // status.
        openButton.Click += async (_, _) => await LoadOpeningAsync(openButton.Text == "开始营业");
        acceptButton.Click += async (_, _) => await RunOrderActionAsync(controller.AcceptOrderAsync);
        prepareButton.Click += async (_, _) => await RunOrderActionAsync(controller.StartOrderPreparationAsync);
        readyButton.Click += async (_, _) => await RunOrderActionAsync(controller.MarkOrderReadyAsync);
        completeButton.Click += async (_, _) => await RunOrderActionAsync(controller.CompleteOrderAsync);
        // Acknowledging yields no order, so the order is fetched again to give RunOrderActionAsync
        // something to show.
        attentionButton.Click += async (_, _) => await RunOrderActionAsync(async (id, token) =>
        {
            await controller.AcknowledgeOrderAsync(id, token);
            return await controller.GetOrderAsync(id, token);
        });
        attentionFirstButton.Click += async (_, _) => await AcknowledgeFirstAttentionAsync();
        printButton.Click += async (_, _) => await PrintSelectedAsync();
        printedButton.Click += async (_, _) => await ResolveDecisionAsync(true);
        notPrintedButton.Click += async (_, _) => await ResolveDecisionAsync(false);
        orderList.SelectedIndexChanged += async (_, _) =>
        {
            // Tag holds the order id; selection changes made by RenderOrders itself are skipped
            // through the rendering flag.
            if (!rendering && orderList.SelectedItems.Count == 1) await LoadDetailAsync((long)orderList.SelectedItems[0].Tag);
        };
        split.SizeChanged += (_, _) =>
        {
            // When the policy cannot produce a layout for this width the split keeps its current
            // sizes.
            if (!SplitContainerLayoutPolicy.TryCalculate(split.Width, split.SplitterWidth, out var layout)) return;
            split.Panel1MinSize = layout.Panel1MinSize;
            split.Panel2MinSize = layout.Panel2MinSize;
            split.SplitterDistance = layout.SplitterDistance;
        };
        // Fires every 30 seconds; Announce(true) still needs sound enabled and at least one order
        // due a voice reminder.
        reminder.Tick += (_, _) => Announce(true);
        tray.DoubleClick += (_, _) => RestoreWindow();
        tray.ContextMenuStrip = new ContextMenuStrip();
        tray.ContextMenuStrip.Items.Add("打开接单终端", null, (_, _) => RestoreWindow());
        tray.ContextMenuStrip.Items.Add("退出", null, (_, _) => { exiting = true; Close(); });

        login.LoginConfirmed += async result =>
        {
            // The workbench is shown only after the controller has finished completing the login.
            await controller.CompleteLoginAsync(result, lifetime.Token);
            ShowWorkbench();
        };
        controller.AuthenticationRequired += OnAuthenticationRequired;
        controller.OrdersChanged += OnOrdersChanged;
        controller.StateChanged += OnStateChanged;
        // A change in print decisions needs the same full redraw as a state change.
        controller.PrintDecisionsChanged += OnStateChanged;
        controller.EventsReceived += OnEventsReceived;
        controller.ConnectionChanged += OnConnectionChanged;
        Load += (_, _) =>
        {
            ApplyWindowMode();
            if (controller.IsLoggedIn) ShowWorkbench();
            else ShowLogin(null);
            // The controller starts only after the first view is chosen, and Ui drops any callback
            // that arrives before the window handle exists.
            controller.Start();
            if (autoStartDedicatedMode) notice.Text = "已按本机设备自动开启专用收银机模式，可在“更多”中切换";
        };
        FormClosing += (_, e) =>
        {
            // Only a user close with minimize-to-tray set becomes a hide; the tray's exit item and
            // other close reasons, such as a system shutdown, go through.
            if (exiting || e.CloseReason != CloseReason.UserClosing || !controller.StateSnapshot.Settings.MinimizeToTray) return;
            e.Cancel = true;
            Hide();
            tray.Visible = true;
        };
    }

    protected override void WndProc(ref Message m)
    {
        // A zero ActivationMessage means none is registered, so nothing is matched; a match
        // restores the window and is not passed to the base handler.
        if (SingleInstanceGate.ActivationMessage != 0 && m.Msg == SingleInstanceGate.ActivationMessage)
        {
            RestoreWindow();
            return;
        }
        base.WndProc(ref m);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Detaches every controller handler attached in the constructor so the controller
            // stops calling into this form, and cancels lifetime so pending calls end.
            controller.AuthenticationRequired -= OnAuthenticationRequired;
            controller.OrdersChanged -= OnOrdersChanged;
            controller.StateChanged -= OnStateChanged;
            controller.PrintDecisionsChanged -= OnStateChanged;
            controller.EventsReceived -= OnEventsReceived;
            controller.ConnectionChanged -= OnConnectionChanged;
            lifetime.Cancel();
            reminder.Dispose();
            alerts.Dispose();
            tray.Dispose();
            moreMenu.Dispose();
        }
        base.Dispose(disposing);
    }

    private void OnAuthenticationRequired(string? message) => Ui(() => ShowLogin(message));

    private void OnOrdersChanged(IList<MerchantOrder> orders) => Ui(RenderAll);

    private void OnStateChanged(LocalClientState state) => Ui(RenderAll);

    private void OnConnectionChanged(ConnectionSnapshot connection) => Ui(UpdateStatus);

    /// <summary>
    /// Redraws first, plays a prompt only when at least one event needs attention, and then reports
    /// the events as displayed; a failed report is recorded as deferred unless the form is closing.
    /// </summary>
    private void OnEventsReceived(IList<MerchantOrderEventEnvelope> events) => Ui(async () =>
    {
        RenderAll();
        if (events.Any(item => item.RequiresAttention)) Announce(false);
        try { await controller.AcknowledgeDisplayedAsync(events, lifetime.Token); }
        catch (Exception error) { if (!lifetime.IsCancellationRequested) diagnostics.Record("displayed_ack_deferred", 0, 0, null, 0, error); }
    });

    private void Ui(Action action)
    {
        // Callbacks before the handle exists or after disposal are dropped; BeginInvoke can still
        // throw if the handle is destroyed after the check, and that callback is dropped too.
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(action); }
        catch (InvalidOperationException) { }
    }

    private void ShowLogin(string? recoveryMessage)
    {
        // The recovery message is updated on every call, but the reset below runs only when
        // switching away from the workbench.
        login.SetAuthenticationRecoveryMessage(recoveryMessage);
        if (showingLogin) return;
        showingLogin = true;
        reminder.Stop();
        alerts.Stop();
        workbench.Visible = false;
        login.Visible = true;
        selectedOrder = null;
        selectedOrderId = 0;
        orderList.Items.Clear();
        detail.Text = string.Empty;
        UpdateStatus();
        // The new login session is started without being awaited.
        _ = login.StartNewSessionAsync();
    }

    private void ShowWorkbench()
    {
        showingLogin = false;
        login.CancelCycle();
        login.Visible = false;
        workbench.Visible = true;
        // The shop name comes from the current session and is blank when there is none.
        shopLabel.Text = controller.CurrentSession?.MerchantName ?? string.Empty;
        openLabel.Text = string.Empty;
        openButton.Visible = controller.CanManageMerchantSettings;
        RenderAll();
        reminder.Start();
        // Opening status is read only for sessions allowed to manage merchant settings, the same
        // condition that shows the open button.
        if (controller.CanManageMerchantSettings) _ = LoadOpeningAsync(null);
    }

    private void ApplyWindowMode()
    {
        var dedicated = controller.StateSnapshot.Settings.DedicatedMode;
        dedicatedItem.Checked = dedicated;
        // Dedicated mode is a borderless maximized window; otherwise a normal sizable one.
        FormBorderStyle = dedicated ? FormBorderStyle.None : FormBorderStyle.Sizable;
        WindowState = dedicated ? FormWindowState.Maximized : FormWindowState.Normal;
    }

    private void RestoreWindow()
    {
        Show();
        tray.Visible = false;
        // Restoring from minimized reapplies the mode so the window returns to maximized or normal
        // rather than staying minimized.
        if (WindowState == FormWindowState.Minimized) ApplyWindowMode();
        Activate();
    }

    private void RenderAll()
    {
        if (showingLogin) return;
        var state = controller.StateSnapshot;
        RenderOrders(controller.OrdersSnapshot);
        var pending = state.PendingAttention ?? new List<PendingAttentionItem>();
        attentionBar.Visible = pending.Count > 0;
        // The text holds the total count but names only the first six pending items.
        attentionLabel.Text = "待处理提醒 " + pending.Count + " 条：" + string.Join("，", pending.Take(6).Select(item => OrderName(item.OrderId) + " " + AttentionText(item.EventType)));
        RenderDecision(state);
        UpdateActions(state);
        UpdateStatus();
    }

    private void RenderOrders(IList<MerchantOrder> orders)
    {
        // Builds the wanted rows, compares them with the rows on screen and applies the planned
        // removals, inserts, moves and updates in place instead of clearing the list, then selects
        // one order again.
        var pending = controller.StateSnapshot.PendingAttention ?? new List<PendingAttentionItem>();
        // Orders with id 0 or below are not listed; the remaining ids must be unique, since
        // ToDictionary throws on a repeated key.
        var rows = orders.Where(order => order.Id > 0).ToList();
        var cells = rows.ToDictionary(order => order.Id, order => new[]
        {
            order.PickupCode ?? string.Empty,
            order.OrderNo ?? order.Id.ToString(CultureInfo.InvariantCulture),
            StatusText(order.Status),
            Money(order.TotalAmount),
            BusinessTime.FormatInstant(order.CreatedAt, "HH:mm"),
            pending.Where(item => item.OrderId == order.Id).Select(item => AttentionText(item.EventType)).FirstOrDefault() ?? string.Empty
        });
        // A row is compared as its id plus its cells joined with "|", so a change in any single
        // cell, such as the status or the attention text, makes the row differ and plans an
        // update.
        var target = rows.Select(order => new OrderListRenderEntry(order.Id, string.Join("|", cells[order.Id]))).ToList();
        var current = orderList.Items.Cast<ListViewItem>()
            .Select(item => new OrderListRenderEntry((long)item.Tag, string.Join("|", item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(cell => cell.Text))))
            .ToList();
        // The old selected index goes with the old id to ResolveSelection to decide what stays
        // selected.
        var previousIndex = orderList.SelectedIndices.Count > 0 ? orderList.SelectedIndices[0] : -1;
        var selectedChanged = false;
        // Set before BeginUpdate and cleared in finally, so every selection event raised by the
        // edits below is ignored, even if one of them throws.
        rendering = true;
        orderList.BeginUpdate();
        try
        {
            foreach (var mutation in OrderListRenderPolicy.Plan(current, target))
            {
                switch (mutation.Kind)
                {
                    case OrderListRenderMutationKind.Remove:
                        orderList.Items.RemoveAt(mutation.FromIndex);
                        break;
                    case OrderListRenderMutationKind.Insert:
                        orderList.Items.Insert(mutation.ToIndex, new ListViewItem(cells[mutation.OrderId]) { Tag = mutation.OrderId });
                        break;
                    case OrderListRenderMutationKind.Move:
                        // A move removes and re-inserts the same item, keeping its Tag and cell
                        // texts.
                        var moved = orderList.Items[mutation.FromIndex];
                        orderList.Items.RemoveAt(mutation.FromIndex);
                        orderList.Items.Insert(mutation.ToIndex, moved);
                        break;
                    case OrderListRenderMutationKind.Update:
                        var row = orderList.Items[mutation.ToIndex];
                        for (var index = 0; index < cells[mutation.OrderId].Length; index++) row.SubItems[index].Text = cells[mutation.OrderId][index];
                        // If the selected row's cells changed, its detail is reloaded after the
                        // edits.
                        selectedChanged |= mutation.OrderId == selectedOrderId;
                        break;
                }
            }
            var next = OrderListRenderPolicy.ResolveSelection(selectedOrderId, previousIndex, target);
            // Selects the item whose Tag equals the resolved id and clears all others; with 0 or
            // an id not in the list nothing stays selected.
            foreach (ListViewItem item in orderList.Items) item.Selected = (long)item.Tag == next;
            selectedChanged |= next != selectedOrderId;
            selectedOrderId = next;
        }
        finally
        {
            orderList.EndUpdate();
            rendering = false;
        }
        // With no selection the detail pane and actions are cleared; otherwise the detail reloads
        // only when the selected id changed or its row was updated.
        if (selectedOrderId == 0)
        {
            selectedOrder = null;
            detail.Text = string.Empty;
            UpdateActions(controller.StateSnapshot);
        }
        else if (selectedChanged) _ = LoadDetailAsync(selectedOrderId);
    }

    private async Task LoadDetailAsync(long orderId)
    {
        // Example: clicking order 5 starts load 1 and clicking order 7 starts load 2; if order 5's
        // reply arrives last, 1 no longer equals 2 and that reply is dropped.
        var version = ++detailVersion;
        // Set before the await so a redraw during the load keeps this order selected.
        selectedOrderId = orderId;
        await RunAsync(notice, async token =>
        {
            var order = await controller.GetOrderAsync(orderId, token);
            MerchantOrderContactsResult? found = null;
            // A contacts request failing with ApiException still lets the order show, using the
            // contact details carried on the order.
            try { found = await controller.GetOrderContactsAsync(orderId, token); }
            catch (ApiException) { }
            if (version != detailVersion) return null;
            contacts = found;
            ShowDetail(order);
            return null;
        });
    }

    private void ShowDetail(MerchantOrder order)
    {
        selectedOrder = order;
        var lines = new List<string>
        {
            "订单号：" + order.OrderNo,
            "取餐号：" + order.PickupCode,
            "状态：" + StatusText(order.Status),
            "下单时间：" + BusinessTime.FormatInstant(order.CreatedAt, "yyyy-MM-dd HH:mm"),
            "----------------------------------------"
        };
        foreach (var item in order.Items ?? new List<MerchantOrderItem>())
        {
            lines.Add(item.Name + " x" + item.Quantity + "  " + Money(item.Subtotal) + (string.IsNullOrWhiteSpace(item.SpecsText) ? string.Empty : "\r\n  " + item.SpecsText));
        }
        lines.Add("----------------------------------------");
        if (!string.IsNullOrWhiteSpace(order.Notes)) lines.Add("备注：" + order.Notes);
        lines.Add("合计：" + Money(order.TotalAmount));
        // Only takeout orders show an address, passed through the display policy together with its
        // verified flag.
        if (order.OrderType == "takeout") lines.Add("地址：" + LocalAddressDisplayPolicy.ForDisplay(order.DeliveryAddressDisplay, order.DeliveryAddressDisplayVerified));
        // Fetched contacts are used only when they belong to this order; otherwise the contacts
        // carried on the order are shown.
        var shown = contacts is not null && contacts.OrderId == order.Id;
        var customer = shown ? contacts!.Customer : order.CustomerContact;
        if (!string.IsNullOrWhiteSpace(customer?.Name) || !string.IsNullOrWhiteSpace(customer?.Phone)) lines.Add("顾客：" + customer!.Name + " " + customer.Phone);
        var rider = shown ? contacts!.Rider : order.Contacts?.Rider;
        // A rider line appears whenever a rider object exists, even with empty name and phone.
        if (rider is not null) lines.Add("骑手：" + rider.Name + " " + rider.Phone);
        detail.Text = string.Join("\r\n", lines);
        UpdateActions(controller.StateSnapshot);
    }

    private void UpdateActions(LocalClientState state)
    {
        var order = selectedOrder;
        // Each order action is enabled from the order's own flag, and all are off when no order is
        // shown.
        acceptButton.Enabled = order?.CanAccept == true;
        prepareButton.Enabled = order?.CanStartPreparation == true;
        readyButton.Enabled = order?.CanMarkReady == true;
        completeButton.Enabled = order?.CanComplete == true;
        attentionButton.Enabled = order is not null && (state.PendingAttention ?? new List<PendingAttentionItem>()).Any(item => item.OrderId == order.Id);
        // Printing depends on an order being shown, the print protocol mode and the configured
        // printer name, as judged by the workbench policy.
        printButton.Enabled = MerchantOrderWorkbenchPolicy.CanPrepareManualPrint(order is not null, state.PrintProtocolMode, state.Settings.PrinterName);
    }

    private async Task RunOrderActionAsync(Func<long, CancellationToken, Task<MerchantOrder>> action)
    {
        // The order is captured before awaiting so the action targets the order shown at click
        // time even if the selection moves.
        var order = selectedOrder;
        if (order is null) return;
        // Buttons are disabled to block repeat clicks; the closing RenderAll re-enables them
        // through UpdateActions whether the call succeeded or failed.
        foreach (var button in new[] { acceptButton, prepareButton, readyButton, completeButton, attentionButton }) button.Enabled = false;
        await RunAsync(notice, async token =>
        {
            var updated = await action(order.Id, token);
            // The detail is replaced only if the user is still on the same order.
            if (selectedOrderId == order.Id) ShowDetail(updated);
            return "已更新";
        });
        RenderAll();
    }

    private async Task AcknowledgeFirstAttentionAsync()
    {
        // Acknowledges the first pending item in the state's list order; with none the click does
        // nothing.
        var first = controller.StateSnapshot.PendingAttention?.FirstOrDefault();
        if (first is null) return;
        attentionFirstButton.Enabled = false;
        await RunAsync(notice, async token =>
        {
            await controller.AcknowledgeOrderAsync(first.OrderId, token);
            return "已确认提醒";
        });
        attentionFirstButton.Enabled = true;
        RenderAll();
    }

    private async Task PrintSelectedAsync()
    {
        var order = selectedOrder;
        if (order is null) return;
        printButton.Enabled = false;
        await RunAsync(notice, async token =>
        {
            ManualPrintSource? source = null;
            var confirmRepeat = false;
            // Each question is asked at most once: once a source is chosen or a repeat confirmed,
            // a submission that still asks the same thing falls to the final branch and its
            // message is shown. Example: the first call asks for a source, the second with a
            // source asks to confirm a repeat, and the third with confirmRepeat true reports its
            // result.
            while (true)
            {
                var submission = await controller.PrintOrderManuallyAsync(order, source, confirmRepeat, token);
                if (submission.RequiresSourceSelection && source is null)
                {
                    source = ChooseSource(submission.AvailableSources);
                    // Closing the source dialog, or declining the repeat below, returns null,
                    // which leaves the notice unchanged.
                    if (source is null) return null;
                }
                else if (submission.RequiresRepeatConfirmation && !confirmRepeat)
                {
                    if (MessageBox.Show(this, submission.UserMessage, ManualPrintSubmission.FeedbackTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return null;
                    confirmRepeat = true;
                }
                else
                {
                    MessageBox.Show(this, submission.UserMessage, ManualPrintSubmission.FeedbackTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return submission.UserMessage;
                }
            }
        });
        // The print button is re-enabled from the current state afterwards, whatever the outcome.
        UpdateActions(controller.StateSnapshot);
    }

    /// <summary>
    /// Lists the offered sources with the first preselected; returns null if the dialog is not
    /// confirmed with OK or nothing is selected, including when no sources are offered.
    /// </summary>
    private ManualPrintSource? ChooseSource(IList<ManualPrintSource>? sources)
    {
        using var dialog = new Form { Text = "选择打印内容", StartPosition = FormStartPosition.CenterParent, Size = new Size(420, 300), Font = Font, MinimizeBox = false, MaximizeBox = false };
        var list = new ListBox { Dock = DockStyle.Fill };
        foreach (var source in sources ?? new List<ManualPrintSource>()) list.Items.Add(new SourceChoice(source));
        var ok = new Button { Text = "打印", Dock = DockStyle.Bottom, Height = 36, DialogResult = DialogResult.OK };
        dialog.Controls.Add(list);
        dialog.Controls.Add(ok);
        dialog.AcceptButton = ok;
        if (list.Items.Count > 0) list.SelectedIndex = 0;
        return dialog.ShowDialog(this) == DialogResult.OK ? (list.SelectedItem as SourceChoice)?.Source : null;
    }

    private void RenderDecision(LocalClientState state)
    {
        // One decision at a time, by priority: the print attempt chosen by PrintDecisionQueue,
        // then the first server unknown attempt, then the first merchant unknown item, each of the
        // latter two still unresolved and without a pending resolution.
        decision = (object?)PrintDecisionQueue.SelectNext(state.PrintAttempts)
            ?? (object?)state.ServerUnknownPrintAttempts?.FirstOrDefault(item => !item.IsResolved && item.PendingResolution is null)
            ?? state.MerchantUnknownPrintAttempts?.FirstOrDefault(item => !item.IsResolved && item.PendingResolution is null);
        decisionBar.Visible = decision is not null;
        var orderName = decision switch
        {
            PrintAttempt attempt => OrderName(attempt.OrderId),
            ServerUnknownPrintAttempt attempt => OrderName(attempt.OrderId),
            MerchantUnknownPrintWorkItem item => item.OrderNo,
            _ => string.Empty
        };
        // Without the right to resolve, the bar still shows but its buttons are disabled and the
        // text carries an added note.
        decisionLabel.Text = "订单 " + orderName + " 的小票出纸结果未知，请确认是否已打印出来" + (controller.CanResolveUnknownPrint ? string.Empty : "（请老板或店长登录后确认）");
        printedButton.Enabled = notPrintedButton.Enabled = controller.CanResolveUnknownPrint;
    }

    private async Task ResolveDecisionAsync(bool paperWasPrinted)
    {
        // Captures the decision shown at click time, since a redraw during the await can replace
        // the field.
        var current = decision;
        if (current is null) return;
        printedButton.Enabled = notPrintedButton.Enabled = false;
        await RunAsync(notice, async token =>
        {
            switch (current)
            {
                // Protocol-2 attempts resolve by intent and attempt id; any other PrintAttempt
                // goes through the legacy call with the session's merchant and session ids, 0 when
                // no session is present.
                case PrintAttempt attempt when attempt.ProtocolVersion == 2:
                    await controller.ResolveUnknownPrintAsync(attempt.IntentId, attempt.AttemptId, paperWasPrinted, token);
                    break;
                case PrintAttempt attempt:
                    var session = controller.CurrentSession;
                    await controller.ResolveLegacyUnknownPrintAsync(attempt, session?.MerchantId ?? 0, session?.SessionId ?? 0, paperWasPrinted, token);
                    break;
                case ServerUnknownPrintAttempt attempt:
                    await controller.ResolveUnknownPrintAsync(attempt.IntentId, attempt.AttemptId, paperWasPrinted, token);
                    break;
                case MerchantUnknownPrintWorkItem item:
                    await controller.ResolveMerchantUnknownPrintAsync(item.AttemptId, paperWasPrinted, token);
                    break;
            }
            return null;
        });
        // Redrawing picks the next decision and re-enables its buttons.
        RenderAll();
    }

    /// <summary>
    /// A null argument only reads the current status; true or false sets it. The resulting status
    /// text goes to openLabel, not to the notice.
    /// </summary>
    private async Task LoadOpeningAsync(bool? open)
    {
        openButton.Enabled = false;
        await RunAsync(openLabel, async token =>
        {
            var status = open is null ? await controller.GetMerchantStatusAsync(token) : await controller.SetMerchantStatusAsync(open.Value, token);
            openButton.Text = status.IsOpen ? "暂停营业" : "开始营业";
            // The status text gets a note while the status is still syncing or an opening change
            // is pending, and another when the last read recovered an unfinished change.
            return (status.IsOpen ? "营业中" : "已打烊")
                + (status.StatusSyncPending || controller.HasPendingMerchantOpening ? "（营业状态正在同步）" : string.Empty)
                + (controller.RecoveredMerchantOpeningOnLastRead ? "（已恢复上次未完成的营业状态切换）" : string.Empty);
        });
        // Re-enabled after any outcome, since RunAsync catches failures.
        openButton.Enabled = true;
    }

    private void Announce(bool reminderOnly)
    {
        if (alertPlaying || showingLogin) return;
        var state = controller.StateSnapshot;
        var orders = controller.OrdersSnapshot;
        var pending = state.PendingAttention ?? new List<PendingAttentionItem>();
        // Reminder calls also need sound enabled and at least one order counted for voice
        // reminders; event-triggered calls skip this check.
        if (reminderOnly && (!state.Settings.SoundEnabled || MerchantOrderWorkbenchPolicy.CountVoiceReminderOrders(pending, orders) == 0)) return;
        // Plays the prompt for the first pending item the catalog maps to one, passing that
        // order's status, or null when the order is not in the list.
        var prompt = pending
            .Select(item => AlertVoicePromptCatalog.ForPending(item, orders.FirstOrDefault(order => order.Id == item.OrderId)?.Status))
            .FirstOrDefault(item => item is not null);
        if (prompt is null) return;
        alertPlaying = true;
        // The player's callback is posted back to the form's thread; each finished playback resets
        // alertFailed, so a later success clears the warning in the status line.
        alerts.Play(prompt, result => Ui(() =>
        {
            alertPlaying = false;
            alertFailed = result == AlertPlaybackResult.Failed;
            UpdateStatus();
        }));
    }

    private async Task ExportDiagnosticsAsync()
    {
        using var dialog = new SaveFileDialog
        {
            Filter = "诊断包 (*.zip)|*.zip",
            FileName = "EvviRa-诊断-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".zip"
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        await RunAsync(notice, token => ExportDiagnosticsAsync(dialog.FileName, token));
    }

    internal async Task<string?> ExportDiagnosticsAsync(string path, CancellationToken token)
    {
        // The printer count in the bundle is 0 when the inventory is unavailable.
        var inventory = await printer.DiscoverInstalledPrintersAsync(token);
        var state = controller.StateSnapshot;
        var connection = controller.Connection;
        // The export runs on a thread pool thread; the token only stops it from starting.
        await Task.Run(() => DiagnosticBundleExporter.Export(path, diagnostics, state, connection, deviceId, inventory.IsAvailable ? inventory.Printers.Count : 0), token);
        return "诊断包已导出：" + path;
    }

    /// <summary>
    /// Cancellation caused by lifetime ends silently; any other OperationCanceledException falls to
    /// the last catch. A null message, from success or a declined dialog, leaves the label as it
    /// is.
    /// </summary>
    private async Task RunAsync(Label target, Func<CancellationToken, Task<string?>> action)
    {
        string? message;
        try { message = await action(lifetime.Token); }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
        catch (ApiException error) { message = error.UserMessage; }
        catch (InvalidOperationException error) { message = error.Message; }
        catch (Exception) { message = "操作未完成，请稍后重试"; }
        if (message is not null && !IsDisposed) target.Text = message;
    }

    private void UpdateStatus()
    {
        var parts = new List<string?>
        {
            controller.Connection.Health switch
            {
                ConnectionHealth.Online => "已连接",
                ConnectionHealth.Degraded => "网络不稳定，正在重试",
                ConnectionHealth.Offline => "网络已断开，正在重连",
                ConnectionHealth.LoginRequired => "请登录",
                _ => "正在连接"
            },
            controller.OrderListIssueSnapshot,
            controller.PrintProtocolIssueSnapshot,
            alertFailed ? "语音提醒播放失败，请检查电脑声音设备" : null
        };
        // Blank parts, such as no current issue, are skipped, and the rest are joined with four
        // spaces.
        statusLine.Text = string.Join("    ", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    private string OrderName(long orderId)
    {
        var order = controller.OrdersSnapshot.FirstOrDefault(item => item.Id == orderId);
        // Unknown ids show as "#" plus the id; known orders show the pickup code with a suffix, or
        // the order number when there is no pickup code.
        return order is null ? "#" + orderId : string.IsNullOrWhiteSpace(order.PickupCode) ? order.OrderNo : order.PickupCode + "号";
    }

    /// <summary>
    /// Unlisted event types get a generic label.
    /// </summary>
    private static string AttentionText(string eventType) => eventType switch
    {
        "new_order" or "order.paid.legacy_fallback" => "新订单",
        "order_urge" => "顾客催单",
        "order_cancel_requested" => "申请取消",
        "order_cancelled" => "订单已取消",
        "order_update" => "订单有变化",
        _ => "待处理"
    };

    /// <summary>
    /// Unlisted statuses show as the raw status text.
    /// </summary>
    private static string StatusText(string status) => status switch
    {
        "paid" => "待接单",
        "accepted" => "已接单",
        "preparing" => "制作中",
        "ready" => "待取餐",
        "courier_accepted" => "骑手已接单",
        "completed" => "已完成",
        "cancelled" => "已取消",
        _ => status ?? string.Empty
    };

    /// <summary>
    /// Amounts are integer fen; for example 1250 becomes "¥12.50" and 5 becomes "¥0.05".
    /// </summary>
    private static string Money(long fen) => "¥" + (fen / 100m).ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Contents stay on one row because wrapping is off.
    /// </summary>
    private static Panel Bar(Color color) => new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46, Padding = new Padding(8, 6, 8, 0), BackColor = color, WrapContents = false };

    private static Label BarLabel(bool bold) => new()
    {
        AutoSize = true,
        Padding = new Padding(0, 8, 16, 0),
        Font = WindowsFontFactory.CreateSansSerif(bold ? 11f : 9.5f, bold ? FontStyle.Bold : FontStyle.Regular)
    };

    private static Button CommandButton(string text) => new()
    {
        Text = text,
        AutoSize = true,
        MinimumSize = new Size(96, 34)
    };

    private sealed class SourceChoice
    {
        public SourceChoice(ManualPrintSource source) => Source = source;

        public ManualPrintSource Source { get; }

        /// <summary>
        /// The ListBox shows ToString: the target name plus a purpose label, with unlisted purposes
        /// shown raw.
        /// </summary>
        public override string ToString() => Source.TargetName + "（" + (Source.Purpose switch
        {
            "front_receipt" => "前台小票",
            "kitchen_ticket" => "后厨单",
            "pickup_label" => "取餐标签",
            _ => Source.Purpose
        }) + "）";
    }
}
