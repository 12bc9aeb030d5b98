using System.Reflection;
using System.Windows.Forms;
using EvviRa.MerchantTerminal.Networking;
using EvviRa.MerchantTerminal.Persistence;
using EvviRa.MerchantTerminal.Printing;
using EvviRa.MerchantTerminal.Runtime;
using EvviRa.MerchantTerminal.Tests.Core;
using EvviRa.MerchantTerminal.Windows.Printing;
using EvviRa.MerchantTerminal.Windows.Runtime;
using EvviRa.MerchantTerminal.Windows.UI;
using Xunit;

namespace EvviRa.MerchantTerminal.Tests.UI;

public class MainFormTests
{
    static readonly CancellationToken None = CancellationToken.None;
    static readonly string PdfFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");

    /// <summary>
    /// The built Windows program beside the tests, handed to the printer worker client and to
    /// startup registration.
    /// </summary>
    static readonly string Program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EvviRa.MerchantTerminal.Windows.exe");
    static readonly Control UiThread = StartUiThread();

    // Mono's WindowsFormsSynchronizationContext posts to the thread that first used it, so every window lives on one thread.
    static Control StartUiThread()
    {
        var ready = new TaskCompletionSource<Control>();
        new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var host = new Control();
            // Invoke needs a created handle, and that handle ties it to this thread.
            host.CreateControl();
            ready.SetResult(host);
            // A message loop with no form runs for the life of the process; the thread is a
            // background thread, so it does not keep the test run alive.
            Application.Run();
        }) { IsBackground = true }.Start();
        // Blocks until the host control exists, so UiThread is usable as soon as the static field
        // is set.
        return ready.Task.Result;
    }

    static void OnUi(Action test)
    {
        Exception? failure = null;
        // Invoke waits for the body, and the catch keeps the exception so it can be rethrown on
        // the calling thread with its original stack.
        UiThread.Invoke(new Action(() => { try { test(); } catch (Exception error) { failure = error; } }));
        if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }

    static MainForm Open(TerminalHarness h)
    {
        var form = new MainForm(h.Controller, h.Stub.Api, new PrinterWorkerClient(Program, h.Diagnostics), new WindowsStartupRegistration(Program), h.Diagnostics, StubApi.DeviceId, false);
        form.Show();
        return form;
    }

    /// <summary>
    /// Runs on the UI thread, so DoEvents is what lets the form process its posted updates between
    /// checks; without it the condition could never change.
    /// </summary>
    static void Until(Func<bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("condition not reached in " + seconds + " s");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Task.Run starts the call with no synchronization context, so its awaits do not need the
    /// blocked UI thread to continue.
    /// </summary>
    static T Run<T>(Func<Task<T>> call) => Task.Run(call).GetAwaiter().GetResult();

    /// <summary>
    /// Depth-first: each child comes before its own descendants, and the root itself is not
    /// included.
    /// </summary>
    static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(All(child)));

    /// <summary>
    /// Single throws when no button, or more than one, has exactly this text.
    /// </summary>
    static Button Button(Form form, string text) => All(form).OfType<Button>().Single(button => button.Text == text);

    /// <summary>
    /// Matches visible labels whose text contains the given text, so a longer status line still
    /// counts.
    /// </summary>
    static bool Shows(Form form, string text) => All(form).OfType<Label>().Any(label => label.Visible && label.Text.Contains(text));

    static bool Stub(TerminalHarness h, Func<MerchantApiStub.StubState, bool> condition) => condition(Run(h.Stub.StateAsync));

    static long PlaceAndSelect(TerminalHarness h, MainForm form)
    {
        long orderId = Run(() => h.Stub.PlaceOrderAsync());
        // An order counts as listed when some item's Tag, unboxed as a long, equals its id, and
        // the 接单 button must be enabled too.
        Until(() => All(form).OfType<ListView>().Single().Items.Cast<ListViewItem>().Any(item => (long)item.Tag == orderId) && Button(form, "接单").Enabled);
        return orderId;
    }

    [Fact]
    public void LoginScreenThenWorkbenchWhereAPlacedOrderIsAccepted() => OnUi(() =>
    {
        using var h = new TerminalHarness();
        using var form = Open(h);
        Until(() => All(form).OfType<LoginControl>().Single().Visible && Stub(h, s => s.Logins.Any(l => l.DeviceId == StubApi.DeviceId)));
        Assert.False(All(form).OfType<ListView>().Single().Visible);
        // Confirms the most recent recorded login.
        Run(() => h.Stub.ConfirmLoginAsync(Run(h.Stub.StateAsync).Logins.Last().Code));
        Until(() => All(form).OfType<ListView>().Single().Visible);
        long orderId = PlaceAndSelect(h, form);
        Button(form, "接单").PerformClick();
        Until(() => Stub(h, s => s.Orders.Single(o => o.Id == orderId).Status == "accepted") && Button(form, "开始制作").Enabled);
        Run(async () => { await h.Stub.RevokeSessionsAsync(); return 0; });
        Until(() => All(form).OfType<LoginControl>().Single().Visible && !All(form).OfType<ListView>().Single().Visible);
    });

    [Fact]
    public void LoginQrThatCannotBeDrawnOffersANewCode() => OnUi(() =>
    {
        // Sent as qr_code_base64 in the answer below; the test expects LoginControl to show its
        // incomplete-data message and keep its one button enabled for a new code.
        const string undrawableQr = "iVBORw0KGgoAAAANSUhEUgAAABUAAAAVCAAAAACMfPpKAAAAEUlEQVRub3QgYSB6bGliIHN0cmVhbUUA3FEAAAAASUVORK5CYII=";
        // The client talks to no server: it gets a fixed pending-login envelope with a
        // 64-character poll token, a 300 s expiry and a 2 s poll interval.
        using var api = new MerchantApiClient(new Uri("https://api.terminal-service.example"), new MerchantApiClientEnvelopeTests.Answer(
            "{\"code\":0,\"data\":{\"status\":\"pending\",\"code\":\"12345678\",\"poll_token\":\"" + new string('a', 64) +
            "\",\"expires_in_seconds\":300,\"poll_interval_seconds\":2,\"qr_code_base64\":\"" + undrawableQr + "\"}}"),
            new MerchantApiClientEnvelopeTests.NoTokens(), new EndpointCatalog());
        using var login = new LoginControl(api, StubApi.DeviceId);
        // The task is left running, and the result is judged only through the labels and the
        // button it changes.
        _ = login.StartNewSessionAsync();
        Until(() => All(login).OfType<Label>().Any(label => label.Text == "登录二维码数据不完整") && All(login).OfType<Button>().Single().Enabled, 10);
    });

    [Fact]
    public void AttentionIsShownVoicedAndAcknowledged() => OnUi(() =>
    {
        using var h = new TerminalHarness();
        Run(async () => { await h.LoginAsync(); return 0; });
        using var form = Open(h);
        long orderId = PlaceAndSelect(h, form);
        // Both labels must appear: the new-order alert and the voice playback failure message.
        Until(() => Shows(form, "新订单") && Shows(form, "语音提醒播放失败"));
        Until(() => Stub(h, s => s.Events.First(e => e.Event.OrderId == orderId).DisplayedAt.ContainsKey(StubApi.DeviceId)));
        Button(form, "确认提醒").PerformClick();
        Until(() => Stub(h, s => s.Events.First(e => e.Event.OrderId == orderId).AttentionAcked) && !Shows(form, "新订单"));
        Run(async () => { await h.Stub.CustomerActsAsync(orderId, "cancel"); return 0; });
        Until(() => Shows(form, "订单已取消"));
        // Cancelling adds a second event, which this button acknowledges.
        Button(form, "确认第一条提醒").PerformClick();
        Until(() => Stub(h, s => s.Events.Single(e => e.Event.EventType == "order_cancelled").AttentionAcked) && !Shows(form, "订单已取消"));
    });

    [Fact]
    public void StopEndsAnAlertThatANewerAlertFollowed()
    {
        var results = new System.Collections.Concurrent.ConcurrentQueue<AlertPlaybackResult>();
        using var player = new Mp3AlertPlayer(command => 0, alias => "playing");
        // The second Play starts before the first has ended, and the single Stop must report
        // Cancelled for both, so two results are expected.
        player.Play(AlertVoicePrompt.NewOrder, results.Enqueue);
        player.Play(AlertVoicePrompt.OrderUrge, results.Enqueue);
        player.Stop();
        Until(() => results.Count == 2, 10);
        Assert.All(results, result => Assert.Equal(AlertPlaybackResult.Cancelled, result));
    }

    [Fact]
    public void PrintButtonPrintsTheSelectedOrderOnceAPrinterIsSet() => OnUi(() =>
    {
        using var h = new TerminalHarness();
        Run(async () => { await h.LoginAsync(); return 0; });
        using var form = Open(h);
        PlaceAndSelect(h, form);
        // Printing stays disabled until a printer is saved in the local settings.
        Assert.False(Button(form, "打印小票").Enabled);
        h.Controller.SaveLocalSettings(new TerminalSettings { PrinterName = "ReceiptPDF", PaperWidthMm = 80 });
        Until(() => Button(form, "打印小票").Enabled);
        // The PDF count before the click is the baseline, because the folder may already hold
        // files from earlier runs.
        int pdfs = Directory.Exists(PdfFolder) ? Directory.GetFiles(PdfFolder, "*.pdf").Length : 0;
        using var closer = new System.Windows.Forms.Timer { Interval = 100, Enabled = true };
        // If the click opens the feedback window modally, PerformClick does not return until it
        // closes, so the timer closes it from within that window's message loop.
        closer.Tick += (_, _) => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == ManualPrintSubmission.FeedbackTitle)?.Close();
        Button(form, "打印小票").PerformClick();
        Until(() => Shows(form, "已提交到本机 Windows 打印机队列") && Directory.GetFiles(PdfFolder, "*.pdf").Length > pdfs, 60);
    });

    [Fact]
    public void UnknownPrintIsSettledFromTheDecisionBar() => OnUi(() =>
    {
        using var h = new TerminalHarness();
        long attemptId = Run(async () =>
        {
            await h.Stub.SetProtocolAsync("intent_v1");
            await h.LoginAsync();
            // The protocol is set before login, and the placed order is then marked print-unknown
            // for this device; the returned AttemptId is what the final check looks up.
            return (await h.Stub.MarkOrderPrintUnknownAsync(await h.Stub.PlaceOrderAsync())).AttemptId;
        });
        using var form = Open(h);
        Until(() => Shows(form, "出纸结果未知") && Button(form, "已出纸").Enabled, 60);
        Button(form, "已出纸").PerformClick();
        Until(() => Stub(h, s => s.Attempts.Single(a => a.Id == attemptId).Resolution == "confirmed_printed") && !Shows(form, "出纸结果未知"));
    });

    [Fact]
    public void OwnerClosesAndOpensTheShop() => OnUi(() =>
    {
        using var h = new TerminalHarness();
        Run(async () => { await h.LoginAsync(); return 0; });
        using var form = Open(h);
        Until(() => Shows(form, "营业中"));
        Button(form, "暂停营业").PerformClick();
        Until(() => Shows(form, "已打烊") && !Stub(h, s => s.IsOpen));
        Button(form, "开始营业").PerformClick();
        Until(() => Shows(form, "营业中") && Stub(h, s => s.IsOpen));
    });

    [Fact]
    public void SettingsTrayDedicatedModeAndDiagnosticExport() => OnUi(() =>
    {
        using var h = new TerminalHarness();
        Run(async () => { await h.LoginAsync(); return 0; });
        using var form = Open(h);
        using (var settings = new SettingsForm(h.Controller, new PrinterWorkerClient(Program, h.Diagnostics), new WindowsStartupRegistration(Program)))
        {
            settings.Show();
            // Waits for printer discovery to fill the printer list before a choice can be made.
            Until(() => All(settings).OfType<ComboBox>().Single().Items.Contains("ReceiptPDF"));
            All(settings).OfType<CheckBox>().Single(c => c.Text == "关闭窗口时留在任务栏托盘").Checked = true;
            Button(settings, "保存本机设置").PerformClick();
            Assert.True(h.Controller.StateSnapshot.Settings.MinimizeToTray);
        }
        form.Close();
        // With MinimizeToTray saved, closing the form only hides it and leaves it undisposed.
        Assert.False(form.Visible || form.IsDisposed);

        ((ToolStripMenuItem)typeof(MainForm).GetField("dedicatedItem", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!).PerformClick();
        // The line above clicks the private dedicatedItem menu item by reflection; the click must
        // save DedicatedMode and remove the window border.
        Assert.True(h.Controller.StateSnapshot.Settings.DedicatedMode);
        Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);

        string bundle = Path.Combine(h.Folder, "bundle.zip");
        Run(() => form.ExportDiagnosticsAsync(bundle, None));
        // Zip files store entry names as plain bytes, so finding the name in the raw file shows
        // the bundle has that entry.
        Assert.Contains("summary.txt", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(bundle)));
    });

    [Fact]
    public async Task PrinterWorkerClientOfTheBuiltProgramListsAndPrints()
    {
        using var diagnostics = new EvviRa.MerchantTerminal.Windows.Diagnostics.DiagnosticStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "d.log"));
        var client = new PrinterWorkerClient(Program, diagnostics);
        Assert.Contains("ReceiptPDF", (await client.DiscoverInstalledPrintersAsync(None)).Printers);
        // Submits the composer's 58 mm test document to the installed ReceiptPDF printer, which
        // must be accepted, while a printer name that is not installed is rejected before
        // submission.
        var result = await client.SubmitAsync("ReceiptPDF", 58, ReceiptComposer.TestDocument(58), "EvviRa Test Print", None);
        Assert.Equal(PrintSubmissionDisposition.Accepted, result.Disposition);
        Assert.Equal(PrintSubmissionDisposition.PreflightRejected, (await client.SubmitAsync("NoSuchPrinter", 58, ReceiptComposer.TestDocument(58), "EvviRa Test Print", None)).Disposition);
    }
}
