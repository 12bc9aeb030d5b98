/*
 * Builds the terminal's settings dialog with tabs for local run behaviour and local printing, plus
 * order-automation and business-hours tabs only when the controller reports
 * CanManageMerchantSettings. Local values are read from controller.StateSnapshot.Settings at
 * construction and written back through SaveLocalSettings. Remote order rules and hours are
 * fetched once the form is shown and saved through the controller's async calls. All async work
 * shares one token source that is cancelled and disposed on FormClosed, and every continuation
 * checks CanUpdateUi before touching controls. Each save or test handler disables its button and
 * re-enables it through RestoreButton in finally.
 */
using System.Drawing;
using System.Windows.Forms;
using EvviRa.MerchantTerminal.Contracts;
using EvviRa.MerchantTerminal.Networking;
using EvviRa.MerchantTerminal.Persistence;
using EvviRa.MerchantTerminal.Printing;
using EvviRa.MerchantTerminal.Windows.Compatibility;
using EvviRa.MerchantTerminal.Windows.Runtime;

namespace EvviRa.MerchantTerminal.Windows.UI;

public sealed class SettingsForm : Form
{
    private readonly TerminalController controller;
    private readonly IPrinterClient printerService;
    private readonly IWindowsStartupRegistration startupRegistration;
    /// <summary>
    /// Cancelled and disposed when the form closes, so awaited service calls that honour the token
    /// end with OperationCanceledException, which every handler swallows.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Captured once because CancellationTokenSource.Token throws after Dispose, while this copy
    /// can still be read by CanUpdateUi after the form has closed.
    /// </summary>
    private readonly CancellationToken lifetimeToken;

    private readonly ComboBox printerCombo = new();
    private readonly RadioButton width58 = new();
    private readonly RadioButton width80 = new();
    private readonly CheckBox automaticPrint = new();
    private readonly CheckBox sound = new();
    private readonly CheckBox minimizeToTray = new();
    private readonly CheckBox startWithWindows = new();
    private readonly Label localRuntimeResult = ResultLabel();
    private readonly Label printResult = ResultLabel();

    private readonly CheckBox autoAccept = new();
    private readonly CheckBox autoPreparation = new();
    private readonly NumericUpDown preparationDelay = new();
    private readonly Label orderResult = ResultLabel();
    /// <summary>
    /// Stays null until a load or save succeeds; SaveOrderRulesAsync refuses to save while it is
    /// null, so a failed read cannot push the controls' default values to the server.
    /// </summary>
    private OrderAutomationConfig? remoteOrderAutomation;

    private readonly CheckBox automaticBusiness = new();
    private readonly DataGridView hoursGrid = new();
    private readonly Label businessResult = ResultLabel();
    /// <summary>
    /// A day's index here equals its DayOfWeek number (0 is Sunday), which ReadBusinessHours relies
    /// on through Array.IndexOf and (int)date.DayOfWeek. These strings are also the day column's
    /// combo items, so reordering them changes the stored day numbers.
    /// </summary>
    private static readonly string[] DayNames = { "周日", "周一", "周二", "周三", "周四", "周五", "周六" };

    public SettingsForm(TerminalController controller, IPrinterClient printerService, IWindowsStartupRegistration startupRegistration)
    {
        this.controller = controller ?? throw new ArgumentNullException(nameof(controller));
        this.printerService = printerService ?? throw new ArgumentNullException(nameof(printerService));
        this.startupRegistration = startupRegistration ?? throw new ArgumentNullException(nameof(startupRegistration));
        lifetimeToken = lifetime.Token;

        Text = "设置";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(640, 400);
        Size = new Size(720, 430);
        Font = WindowsFontFactory.CreateSansSerif(9.0f);
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScroll = true;

        var tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(16, 6) };
        tabs.TabPages.Add(BuildLocalRuntimeTab());
        tabs.TabPages.Add(BuildPrintingTab());
        // The order and business controls are created as fields either way, but they are only
        // placed on tabs and loaded when merchant settings may be managed; the Shown handler
        // checks the same flag.
        if (controller.CanManageMerchantSettings)
        {
            tabs.TabPages.Add(BuildOrderTab());
            tabs.TabPages.Add(BuildBusinessTab());
        }
        Controls.Add(tabs);
        // Fills the local controls synchronously so they show saved values before any awaited load
        // runs.
        ApplyLocalPrintingSettings();

        // The printer list loads before remote settings, one after the other; ConfigureAwait(true)
        // keeps each continuation on the UI thread, which the control updates require.
        Shown += async (_, _) =>
        {
            await LoadPrinterInventoryAsync().ConfigureAwait(true);
            if (controller.CanManageMerchantSettings)
            {
                await LoadRemoteSettingsAsync().ConfigureAwait(true);
            }
        };
        // Cancelling before disposing lets pending awaits end through their
        // OperationCanceledException branches, and CanUpdateUi then reports false for any
        // continuation that still runs.
        FormClosed += (_, _) =>
        {
            lifetime.Cancel();
            lifetime.Dispose();
        };
    }

    private TabPage BuildLocalRuntimeTab()
    {
        var page = new TabPage("本机运行");
        page.AutoScroll = true;
        // Six rows: five fixed-height rows for the controls and a last row that takes up the
        // remaining space.
        var layout = BaseLayout(6);
        startWithWindows.Text = "登录 Windows 后自动运行";
        startWithWindows.AutoSize = true;
        minimizeToTray.Text = "关闭窗口时留在任务栏托盘";
        minimizeToTray.AutoSize = true;
        layout.Controls.Add(startWithWindows, 1, 0);
        layout.Controls.Add(minimizeToTray, 1, 1);
        var save = CommandButton("保存本机设置");
        // Saving local run settings is synchronous, so this handler is not async.
        save.Click += (_, _) => SaveLocalRuntimeSettings(save);
        layout.Controls.Add(save, 1, 2);
        layout.Controls.Add(new Label
        {
            Text = "专用收银机模式可在主界面的“更多”中直接切换。人工切换后，终端不会再次用设备识别结果覆盖。",
            AutoSize = true,
            ForeColor = Color.FromArgb(100, 105, 112)
        }, 1, 3);
        layout.Controls.Add(localRuntimeResult, 1, 4);
        page.Controls.Add(layout);
        return page;
    }

    private TabPage BuildPrintingTab()
    {
        var page = new TabPage("本机打印");
        page.AutoScroll = true;
        // Rows 0 to 6 hold the controls; the eighth row only absorbs extra height.
        var layout = BaseLayout(8);

        layout.Controls.Add(FieldLabel("Windows 打印机"), 0, 0);
        printerCombo.DropDownStyle = ComboBoxStyle.DropDownList;
        printerCombo.Dock = DockStyle.Fill;
        layout.Controls.Add(printerCombo, 1, 0);

        layout.Controls.Add(FieldLabel("小票纸宽"), 0, 1);
        var widths = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight };
        width58.Text = "58 mm";
        width58.AutoSize = true;
        width80.Text = "80 mm";
        width80.AutoSize = true;
        widths.Controls.Add(width58);
        widths.Controls.Add(width80);
        layout.Controls.Add(widths, 1, 1);

        automaticPrint.Text = "允许本终端处理服务端分配的打印任务";
        automaticPrint.AutoSize = true;
        sound.Text = "新订单持续语音提醒";
        sound.AutoSize = true;
        layout.Controls.Add(automaticPrint, 1, 2);
        layout.Controls.Add(sound, 1, 3);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight };
        var testButton = CommandButton("测试打印");
        // The handlers await their tasks so exceptions stay inside those methods' own catch
        // blocks.
        testButton.Click += async (_, _) => await TestPrintAsync(testButton);
        var saveButton = CommandButton("保存设置");
        saveButton.Click += async (_, _) => await SavePrintingSettingsAsync(saveButton);
        buttons.Controls.Add(testButton);
        buttons.Controls.Add(saveButton);
        layout.Controls.Add(buttons, 1, 4);
        layout.Controls.Add(new Label
        {
            Text = "保存一次后，终端会在后续启动时继续使用这台 Windows 打印机。服务端负责分配和去重，本终端只执行绑定给它的打印任务；蓝牙和云打印机不在此处管理。",
            AutoSize = true,
            ForeColor = Color.FromArgb(100, 105, 112)
        }, 1, 5);
        layout.Controls.Add(printResult, 1, 6);
        page.Controls.Add(layout);
        return page;
    }

    private TabPage BuildOrderTab()
    {
        var page = new TabPage("订单规则");
        page.AutoScroll = true;
        var layout = BaseLayout(7);

        autoAccept.Text = "已支付订单自动接单";
        autoAccept.AutoSize = true;
        autoPreparation.Text = "接单后自动进入制作";
        autoPreparation.AutoSize = true;
        layout.Controls.Add(autoAccept, 1, 0);
        layout.Controls.Add(autoPreparation, 1, 1);

        layout.Controls.Add(FieldLabel("进入制作前等待"), 0, 2);
        var delayPanel = new FlowLayoutPanel { Dock = DockStyle.Fill };
        // The delay is limited to 120–3600 seconds; ApplyOrderAutomation clamps server values into
        // this range because setting Value outside it throws.
        preparationDelay.Minimum = 120;
        preparationDelay.Maximum = 3600;
        preparationDelay.Increment = 30;
        preparationDelay.Width = 120;
        delayPanel.Controls.Add(preparationDelay);
        delayPanel.Controls.Add(new Label { Text = "秒", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
        layout.Controls.Add(delayPanel, 1, 2);

        var save = CommandButton("保存订单规则");
        save.Click += async (_, _) => await SaveOrderRulesAsync(save);
        layout.Controls.Add(save, 1, 3);
        layout.Controls.Add(orderResult, 1, 4);
        page.Controls.Add(layout);
        return page;
    }

    private TabPage BuildBusinessTab()
    {
        var page = new TabPage("营业时间");
        page.AutoScroll = true;
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new Padding(16)
        };
        // Row heights: checkbox, grid taking all remaining height, two button rows, and the result
        // label.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));

        automaticBusiness.Text = "按营业时间自动营业和打烊";
        automaticBusiness.AutoSize = true;
        layout.Controls.Add(automaticBusiness, 0, 0);

        ConfigureHoursGrid();
        layout.Controls.Add(hoursGrid, 0, 1);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill };
        var add = CommandButton("添加时段");
        // New rows start as day index 1 (Monday in DayNames) with default hours and no special
        // date.
        add.Click += (_, _) => AddHourRow(1, "09:00", "21:00", false, string.Empty);
        var delete = CommandButton("删除时段");
        delete.Click += (_, _) =>
        {
            foreach (DataGridViewRow row in hoursGrid.SelectedRows)
            {
                if (!row.IsNewRow)
                {
                    hoursGrid.Rows.Remove(row);
                }
            }
        };
        actions.Controls.Add(add);
        actions.Controls.Add(delete);
        layout.Controls.Add(actions, 0, 2);

        var save = CommandButton("保存营业时间");
        save.Click += async (_, _) => await SaveBusinessHoursAsync(save);
        layout.Controls.Add(save, 0, 3);
        layout.Controls.Add(businessResult, 0, 4);
        page.Controls.Add(layout);
        return page;
    }

    private void ApplyLocalPrintingSettings()
    {
        var settings = controller.StateSnapshot.Settings;
        // Any width other than 58, including 0 or an unset value, selects 80 mm, so exactly one
        // radio is checked; a stored 76 would show as 80 and be saved as 80.
        width58.Checked = settings.PaperWidthMm == 58;
        width80.Checked = settings.PaperWidthMm != 58;
        automaticPrint.Checked = settings.AutomaticPrintingEnabled;
        sound.Checked = settings.SoundEnabled;
        minimizeToTray.Checked = settings.MinimizeToTray;
        startWithWindows.Checked = settings.StartWithWindows;
    }

    private void SaveLocalRuntimeSettings(Button button)
    {
        if (!CanUpdateUi())
        {
            return;
        }

        button.Enabled = false;
        try
        {
            // The properties of the snapshot's settings object are set from the two checkboxes and
            // the object is handed to SaveLocalSettings, so printing fields keep whatever that
            // object already holds.
            var settings = controller.StateSnapshot.Settings;
            settings.StartWithWindows = startWithWindows.Checked;
            settings.MinimizeToTray = minimizeToTray.Checked;
            controller.SaveLocalSettings(settings);
            // Settings are saved before the Windows startup entry is applied, so a false return
            // from Apply still leaves the choice saved and only changes the message; an exception
            // from either call shows the failure text.
            localRuntimeResult.Text = startupRegistration.Apply(settings.StartWithWindows)
                ? "本机运行设置已保存"
                : "设置已保存，但 Windows 启动项更新失败；下次启动会自动重试";
        }
        catch (Exception)
        {
            if (CanUpdateUi())
            {
                localRuntimeResult.Text = "本机运行设置保存失败";
            }
        }
        finally
        {
            RestoreButton(button);
        }
    }

    /// <summary>
    /// Lists installed printers into the combo and preselects the saved one. Cancellation returns
    /// silently, and a failing service shows the spooler message without changing the list.
    /// </summary>
    private async Task LoadPrinterInventoryAsync()
    {
        if (!CanUpdateUi())
        {
            return;
        }

        var settings = controller.StateSnapshot.Settings;
        printResult.Text = "正在读取 Windows 打印机";
        PrinterInventoryResult inventory;
        try
        {
            inventory = await printerService.DiscoverInstalledPrintersAsync(lifetimeToken).ConfigureAwait(true);
            if (!CanUpdateUi())
            {
                return;
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception)
        {
            if (CanUpdateUi())
            {
                printResult.Text = "Windows 打印服务不可用，请检查 Print Spooler 服务";
            }
            return;
        }
        // The combo is refilled even when the inventory reports the service unavailable, and only
        // then does the method stop with the spooler message.
        printerCombo.Items.Clear();
        foreach (var printer in inventory.Printers)
        {
            printerCombo.Items.Add(printer);
        }

        if (!inventory.IsAvailable)
        {
            printResult.Text = "Windows 打印服务不可用，请检查 Print Spooler 服务";
            return;
        }

        // The match ignores case, and First returns the inventory's own spelling so SelectedItem
        // is an actual combo item; a saved "receipt" with an installed "Receipt" selects
        // "Receipt".
        if (!string.IsNullOrWhiteSpace(settings.PrinterName)
            && inventory.Printers.Contains(settings.PrinterName, StringComparer.OrdinalIgnoreCase))
        {
            printerCombo.SelectedItem = inventory.Printers.First(value =>
                string.Equals(value, settings.PrinterName, StringComparison.OrdinalIgnoreCase));
            printResult.Text = string.Empty;
        }
        else if (printerCombo.Items.Count > 0)
        {
            printerCombo.SelectedIndex = 0;
            printResult.Text = string.IsNullOrWhiteSpace(settings.PrinterName)
                ? "请选择打印机并先执行测试打印"
                : "原打印机已不在 Windows 打印机列表中，请重新选择";
        }
        else
        {
            printResult.Text = "Windows 中没有已安装的打印机";
        }
    }

    /// <summary>
    /// Reads order rules, then business hours, as two independent steps: an API or other failure in
    /// the first shows its message and still lets the second run, while cancellation stops both.
    /// </summary>
    private async Task LoadRemoteSettingsAsync()
    {
        if (!CanUpdateUi())
        {
            return;
        }

        orderResult.Text = "正在读取";
        businessResult.Text = "正在读取";
        try
        {
            var automation = await controller.GetOrderAutomationAsync(lifetimeToken).ConfigureAwait(true);
            if (!CanUpdateUi())
            {
                return;
            }
            ApplyOrderAutomation(automation);
            orderResult.Text = string.Empty;
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (ApiException remoteException)
        {
            if (CanUpdateUi())
            {
                orderResult.Text = remoteException.UserMessage;
            }
        }
        catch (Exception)
        {
            if (CanUpdateUi())
            {
                orderResult.Text = "订单规则读取失败，请稍后重试";
            }
        }

        // Checked again because the first step's catch branches may finish after the form began
        // closing.
        if (!CanUpdateUi())
        {
            return;
        }
        try
        {
            var business = await controller.GetBusinessHoursAsync(lifetimeToken).ConfigureAwait(true);
            if (!CanUpdateUi())
            {
                return;
            }
            ApplyBusinessHours(business);
            // StatusSyncPending swaps the empty status for a message saying the open state is
            // still syncing.
            businessResult.Text = business.StatusSyncPending ? "营业状态正在同步" : string.Empty;
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (ApiException remoteException)
        {
            if (CanUpdateUi())
            {
                businessResult.Text = remoteException.UserMessage;
            }
        }
        catch (Exception)
        {
            if (CanUpdateUi())
            {
                businessResult.Text = "营业时间读取失败，请稍后重试";
            }
        }
    }

    /// <summary>
    /// Re-reads the installed printers at save time so the selection is checked against what is
    /// installed now. With automatic printing on, an installed printer is required; with it off, an
    /// empty selection is allowed and saves PrinterName as null.
    /// </summary>
    private async Task SavePrintingSettingsAsync(Button button)
    {
        if (!CanUpdateUi())
        {
            return;
        }

        button.Enabled = false;
        // Read before the await so the value validated and saved is the one shown when the button
        // was clicked.
        var selected = printerCombo.SelectedItem as string;
        try
        {
            var inventory = await printerService.DiscoverInstalledPrintersAsync(lifetimeToken).ConfigureAwait(true);
            if (!CanUpdateUi())
            {
                return;
            }
            if (!inventory.IsAvailable)
            {
                printResult.Text = "Windows 打印服务不可用，请检查 Print Spooler 服务";
                return;
            }
            if (automaticPrint.Checked)
            {
                if (string.IsNullOrWhiteSpace(selected)
                    || !inventory.Printers.Contains(selected, StringComparer.OrdinalIgnoreCase))
                {
                    printResult.Text = "启用自动打印前，请选择当前已安装的打印机";
                    return;
                }
            }
            // Only reachable with a non-empty, missing printer when automatic printing is off,
            // since the block above already rejected that case when it is on.
            if (!string.IsNullOrWhiteSpace(selected)
                && !inventory.Printers.Contains(selected, StringComparer.OrdinalIgnoreCase))
            {
                printResult.Text = "所选打印机已不在 Windows 打印机列表中";
                return;
            }

            var settings = controller.StateSnapshot.Settings;
            settings.PrinterName = selected;
            // Width is derived from the 58 mm radio alone, so anything not 58 is stored as 80.
            settings.PaperWidthMm = width58.Checked ? 58 : 80;
            settings.AutomaticPrintingEnabled = automaticPrint.Checked;
            settings.SoundEnabled = sound.Checked;
            controller.SaveLocalSettings(settings);
            printResult.Text = "本机打印设置已保存";
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            if (CanUpdateUi())
            {
                printResult.Text = "打印设置保存失败，请检查 Windows 打印服务";
            }
        }
        finally
        {
            RestoreButton(button);
        }
    }

    /// <summary>
    /// Sends a test ticket to the printer and width currently chosen on screen without saving them.
    /// </summary>
    private async Task TestPrintAsync(Button button)
    {
        if (!CanUpdateUi())
        {
            return;
        }
        button.Enabled = false;
        try
        {
            var selected = printerCombo.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(selected))
            {
                printResult.Text = "请先选择 Windows 打印机";
                return;
            }
            var result = await controller.SubmitTestPrintAsync(selected, width58.Checked ? 58 : 80, lifetimeToken).ConfigureAwait(true);
            if (!CanUpdateUi())
            {
                return;
            }
            // Only Accepted and PreflightRejected have their own messages; every other disposition
            // shows the "request recorded, check the printer" text.
            if (result.Disposition == PrintSubmissionDisposition.Accepted)
            {
                printResult.Text = "Windows 打印队列已接收测试小票";
            }
            else if (result.Disposition == PrintSubmissionDisposition.PreflightRejected)
            {
                printResult.Text = "打印机不可用，请检查连接、驱动和 Print Spooler 服务";
            }
            else
            {
                printResult.Text = "打印请求已记录；如未出纸，请检查打印机连接";
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            if (CanUpdateUi())
            {
                printResult.Text = "测试打印未完成，请检查打印机";
            }
        }
        finally
        {
            RestoreButton(button);
        }
    }

    private async Task SaveOrderRulesAsync(Button button)
    {
        if (!CanUpdateUi())
        {
            return;
        }
        button.Enabled = false;
        try
        {
            // Prevents saving rules that were never read from the server, for example after a
            // failed load.
            if (remoteOrderAutomation is null)
            {
                orderResult.Text = "订单规则尚未读取";
                return;
            }
            orderResult.Text = "正在保存";
            var request = new UpdateOrderAutomationRequest
            {
                AutoAcceptPaidOrders = autoAccept.Checked,
                AutoStartPreparationEnabled = autoPreparation.Checked,
                AutoStartPreparationDelaySeconds = Convert.ToInt32(preparationDelay.Value)
            };
            var saved = await controller.SetOrderAutomationAsync(request, lifetimeToken).ConfigureAwait(true);
            if (!CanUpdateUi())
            {
                return;
            }
            // The server's response is applied back to the controls, so they show what was stored,
            // clamped into the delay range if needed.
            ApplyOrderAutomation(saved);
            orderResult.Text = "订单规则已保存";
        }
        catch (OperationCanceledException)
        {
        }
        catch (ApiException remoteException)
        {
            if (CanUpdateUi())
            {
                orderResult.Text = remoteException.UserMessage;
            }
        }
        catch (Exception)
        {
            if (CanUpdateUi())
            {
                orderResult.Text = "订单规则保存失败，请稍后重试";
            }
        }
        finally
        {
            RestoreButton(button);
        }
    }

    private async Task SaveBusinessHoursAsync(Button button)
    {
        if (!CanUpdateUi())
        {
            return;
        }
        button.Enabled = false;
        try
        {
            List<BusinessHour> hours;
            // Validation runs in its own try so its FormatException shows the row's message and
            // returns before any request is sent, instead of reaching the generic failure branch.
            try
            {
                hours = ReadBusinessHours();
            }
            catch (FormatException validationError)
            {
                businessResult.Text = validationError.Message;
                return;
            }

            var request = new UpdateBusinessHoursRequest
            {
                AutoOpenByBusinessHours = automaticBusiness.Checked,
                Hours = hours
            };
            businessResult.Text = "正在保存";
            var result = await controller.SetBusinessHoursAsync(request, lifetimeToken).ConfigureAwait(true);
            if (!CanUpdateUi())
            {
                return;
            }
            // The grid is rebuilt from the server's result, so rows appear as returned by the
            // server rather than as typed.
            ApplyBusinessHours(result);
            businessResult.Text = result.StatusSyncPending
                ? "营业时间已保存，营业状态正在同步"
                : "营业时间已保存";
        }
        catch (OperationCanceledException)
        {
        }
        catch (ApiException remoteException)
        {
            if (CanUpdateUi())
            {
                businessResult.Text = remoteException.UserMessage;
            }
        }
        catch (Exception)
        {
            if (CanUpdateUi())
            {
                businessResult.Text = "营业时间保存失败，请稍后重试";
            }
        }
        finally
        {
            RestoreButton(button);
        }
    }

    private void ApplyOrderAutomation(OrderAutomationConfig config)
    {
        // Stores the config as well, which unlocks SaveOrderRulesAsync after the first successful
        // read.
        remoteOrderAutomation = config ?? throw new ArgumentNullException(nameof(config));
        autoAccept.Checked = config.AutoAcceptPaidOrders;
        autoPreparation.Checked = config.AutoStartPreparationEnabled;
        // A delay of zero or less becomes 120, then the value is clamped to 120–3600: 45 becomes
        // 120, 5000 becomes 3600, 300 stays 300.
        preparationDelay.Value = Math.Max(
            preparationDelay.Minimum,
            Math.Min(preparationDelay.Maximum, config.AutoStartPreparationDelaySeconds <= 0 ? 120 : config.AutoStartPreparationDelaySeconds));
    }

    /// <summary>
    /// Replaces the grid with the server's hours; a null list counts as empty, and an empty result
    /// fills seven default rows (Sunday to Saturday, 09:00–21:00), which a save would then send as
    /// real hours.
    /// </summary>
    private void ApplyBusinessHours(BusinessHoursResult business)
    {
        if (business is null) throw new ArgumentNullException(nameof(business));
        automaticBusiness.Checked = business.AutoOpenByBusinessHours;
        hoursGrid.Rows.Clear();
        foreach (var hour in business.Hours ?? new List<BusinessHour>())
        {
            AddHourRow(hour.DayOfWeek, hour.OpenTime, hour.CloseTime, hour.IsClosed, hour.SpecialDate);
        }
        if (hoursGrid.Rows.Count == 0)
        {
            for (var day = 0; day < 7; day++)
            {
                AddHourRow(day, "09:00", "21:00", false, string.Empty);
            }
        }
    }

    /// <summary>
    /// Turns grid rows into BusinessHour entries, throwing a FormatException carrying a user-facing
    /// message at the first invalid row, so nothing is returned for partly valid input.
    /// </summary>
    private List<BusinessHour> ReadBusinessHours()
    {
        var hours = new List<BusinessHour>();
        foreach (DataGridViewRow row in hoursGrid.Rows)
        {
            if (row.IsNewRow) continue;
            // The day cell must match a DayNames entry exactly; an empty or unknown value gives -1
            // and rejects the row.
            var dayName = Convert.ToString(row.Cells[0].Value, System.Globalization.CultureInfo.CurrentCulture);
            var day = Array.IndexOf(DayNames, dayName);
            if (day < 0) throw new FormatException("请选择星期");
            var open = Convert.ToString(row.Cells[1].Value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
            var close = Convert.ToString(row.Cells[2].Value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
            // An untouched checkbox cell holds null and is read as not closed.
            var closed = Convert.ToBoolean(row.Cells[3].Value ?? false, System.Globalization.CultureInfo.InvariantCulture);
            var specialDate = (Convert.ToString(row.Cells[4].Value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty).Trim();
            // Both times must be exact two-digit HH:mm even on closed rows; "9:00" fails while
            // "09:00" passes.
            if (!DateTime.TryParseExact(open, "HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var openTime)
                || !DateTime.TryParseExact(close, "HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var closeTime))
            {
                throw new FormatException("营业时间请使用 HH:mm 格式");
            }
            // Only open rows are compared, and an overnight span such as 22:00–02:00 is rejected
            // because the open time is not earlier than the close time.
            if (!closed && openTime >= closeTime) throw new FormatException("开始时间必须早于结束时间");
            if (!string.IsNullOrEmpty(specialDate))
            {
                if (!DateTime.TryParseExact(specialDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date))
                {
                    throw new FormatException("指定日期请使用 YYYY-MM-DD 格式");
                }
                // A valid special date overrides the chosen day: a date that falls on a Wednesday
                // stores 3 whatever the day column says.
                day = (int)date.DayOfWeek;
            }
            hours.Add(new BusinessHour
            {
                DayOfWeek = day,
                OpenTime = open,
                CloseTime = close,
                IsClosed = closed,
                SpecialDate = string.IsNullOrEmpty(specialDate) ? null : specialDate
            });
        }
        return hours;
    }

    private void ConfigureHoursGrid()
    {
        hoursGrid.Dock = DockStyle.Fill;
        // Users cannot add rows directly; rows come only from the add button, ApplyBusinessHours
        // and the default week.
        hoursGrid.AllowUserToAddRows = false;
        hoursGrid.AllowUserToResizeRows = false;
        hoursGrid.AutoGenerateColumns = false;
        hoursGrid.RowHeadersVisible = false;
        hoursGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        hoursGrid.MultiSelect = true;

        var dayColumn = new DataGridViewComboBoxColumn { HeaderText = "星期", Width = 100, FlatStyle = FlatStyle.Flat };
        // The day column's items are the DayNames strings, so its values are what
        // ReadBusinessHours matches against.
        dayColumn.Items.AddRange(DayNames.Cast<object>().ToArray());
        hoursGrid.Columns.Add(dayColumn);
        hoursGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "开始", Width = 90 });
        hoursGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "结束", Width = 90 });
        hoursGrid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "休息", Width = 70 });
        hoursGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "指定日期（可空）", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
    }

    private void AddHourRow(int day, string open, string close, bool closed, string? specialDate)
    {
        // Clamps the day into 0–6 so an out-of-range server value cannot index past DayNames: 7
        // becomes Saturday and -1 becomes Sunday.
        day = Math.Max(0, Math.Min(6, day));
        // Blank times are replaced with 09:00 and 21:00, and a null special date shows as an empty
        // cell.
        hoursGrid.Rows.Add(DayNames[day], string.IsNullOrWhiteSpace(open) ? "09:00" : open, string.IsNullOrWhiteSpace(close) ? "21:00" : close, closed, specialDate ?? string.Empty);
    }

    /// <summary>
    /// Two columns: a fixed 170-pixel label column and a value column taking the rest; rows - 1
    /// rows of 42 pixels and a last row that fills the remaining height.
    /// </summary>
    private static TableLayoutPanel BaseLayout(int rows)
    {
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = rows,
            Padding = new Padding(24)
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170f));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        for (var i = 0; i < rows - 1; i++)
        {
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
        }
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        return layout;
    }

    private static Label FieldLabel(string text) => new()
    {
        Text = text,
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleLeft
    };

    private static Label ResultLabel() => new()
    {
        Dock = DockStyle.Fill,
        TextAlign = ContentAlignment.MiddleLeft,
        ForeColor = Color.FromArgb(70, 90, 78)
    };

    private static Button CommandButton(string text) => new()
    {
        Text = text,
        AutoSize = true,
        MinimumSize = new Size(116, 34)
    };

    /// <summary>
    /// Becomes false as soon as the form closes, because the token is cancelled then, even before
    /// the form is disposed; every method checks it after each await.
    /// </summary>
    private bool CanUpdateUi()
    {
        return !IsDisposed && !Disposing && !lifetimeToken.IsCancellationRequested;
    }

    private void RestoreButton(Button button)
    {
        // The button is left disabled when the form has closed or the button itself has been
        // disposed.
        if (CanUpdateUi() && button is not null && !button.IsDisposed && !button.Disposing)
        {
            button.Enabled = true;
        }
    }
}
