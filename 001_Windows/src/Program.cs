/*
 * Starts the process in one of two roles: when the arguments mark a printer-worker run it serves
 * that worker over standard input and output, otherwise it runs as the single primary terminal
 * window. The window path loads the device identity and token store, builds the API client, and
 * starts a background loop that pushes diagnostics through that client. It then creates the
 * controller, applies the first-run device-mode recommendation and runs the main form. On exit the
 * controller is stopped before the diagnostic loop and API client are torn down. Exit code 0 means
 * normal exit or a secondary instance, 2 unrecoverable local state, and 3 a failed main window.
 */
using System.Net;
using System.Net.Http;
using EvviRa.MerchantTerminal.Networking;
using EvviRa.MerchantTerminal.Persistence;
using EvviRa.MerchantTerminal.Printing;
using EvviRa.MerchantTerminal.Runtime;
using EvviRa.MerchantTerminal.Windows.Diagnostics;
using EvviRa.MerchantTerminal.Windows.Persistence;
using EvviRa.MerchantTerminal.Windows.Printing;
using EvviRa.MerchantTerminal.Windows.Runtime;
using EvviRa.MerchantTerminal.Windows.Security;
using EvviRa.MerchantTerminal.Windows.UI;

namespace EvviRa.MerchantTerminal.Windows;

internal static class Program
{
    /// <summary>
    /// Only the exception's type name goes to the trace, never its message or stack.
    /// </summary>
    private static void TraceDiagnosticFailure(Exception error)
    {
        System.Diagnostics.Trace.TraceError("diagnostic_background_failed: {0}", error.GetType().FullName);
    }

    [STAThread]
    private static int Main(string[] args)
    {
        // The printer client below is given this same executable's path, so this check runs before
        // the single-instance gate; otherwise a worker run would reach the gate, find the primary
        // already running, signal it and exit.
        if (PrinterWorkerHost.IsWorkerInvocation(args))
        {
            return PrinterWorkerHost.Run(Console.OpenStandardInput(), Console.OpenStandardOutput());
        }
        using var gate = new SingleInstanceGate();
        // A second launch only signals the running instance and exits with 0.
        if (!gate.IsPrimary)
        {
            gate.SignalPrimary();
            return 0;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Forces TLS 1.2 for connections that follow the ServicePointManager settings, and sends
        // request bodies without waiting for a 100-continue reply.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        ServicePointManager.Expect100Continue = false;
        var paths = new AppPaths();
        var diagnostics = new DiagnosticStore(paths.DiagnosticLog);
        // FailFast sits in finally so the process ends even if recording throws; it also skips the
        // finally block at the end of Main.
        Application.ThreadException += (_, failure) =>
        {
            try { diagnostics.Record("ui_thread_failure", 0, 0, null, 0, failure.Exception); }
            finally { Environment.FailFast("Unrecoverable merchant terminal UI failure."); }
        };
        AppDomain.CurrentDomain.UnhandledException += (_, failure) =>
        {
            // ExceptionObject need not be an Exception, in which case null is recorded.
            diagnostics.Record("unhandled_runtime_failure", 0, 0, null, 0, failure.ExceptionObject as Exception);
        };
        string deviceId;
        // A StateIntegrityException here means the identity could not be loaded or recovered;
        // startup records it, shows a dialog and exits with 2.
        try { deviceId = paths.LoadOrCreateDeviceId(); }
        catch (StateIntegrityException)
        {
            diagnostics.Record("device_identity_recovery_failed", 0, 0, null, 0, null);
            MessageBox.Show("设备标识及其恢复副本均已损坏或不一致。为避免漏单或重复提醒，程序已停止启动。请保留 EvviRa\\MerchantTerminal 目录并联系技术支持。", "接单终端无法安全启动", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 2;
        }
        // The token store is bound to the device id, so the id must be loaded first.
        var tokenStore = new DpapiTokenStore(paths.TokenFile, deviceId);
        // Redirects are not followed, cookies are not kept, and certificate revocation lists are
        // checked.
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            CheckCertificateRevocationList = true,
            UseCookies = false
        };
        // The EVVIRA_API_BASE_URL environment variable overrides the built-in base address.
        var api = new MerchantApiClient(new Uri(Environment.GetEnvironmentVariable("EVVIRA_API_BASE_URL") ?? "https://api.terminal-service.example"), handler, tokenStore, new EndpointCatalog());
        var diagnosticLifetime = new CancellationTokenSource();
        // Flushes diagnostics and then waits 2 seconds, repeatedly. Any failure is traced and
        // retried after the same wait. Cancellation ends the loop only when it comes from
        // diagnosticLifetime.
        var diagnosticDelivery = Task.Run(async () =>
        {
            while (!diagnosticLifetime.IsCancellationRequested)
            {
                try
                {
                    await diagnostics.FlushAsync(api, diagnosticLifetime.Token).ConfigureAwait(false);
                    await Task.Delay(2000, diagnosticLifetime.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (diagnosticLifetime.IsCancellationRequested) { break; }
                catch (Exception failure)
                {
                    TraceDiagnosticFailure(failure);
                    try { await Task.Delay(2000, diagnosticLifetime.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) when (diagnosticLifetime.IsCancellationRequested) { break; }
                }
            }
        });
        // Declared outside the try so the finally block can stop it; it stays null when
        // construction throws.
        TerminalController? controller = null;
        try
        {
        var stateStore = new AtomicJsonStore<LocalClientState>(paths.StateFile);
        var printer = new PrinterWorkerClient(Application.ExecutablePath, diagnostics);
        var startup = new WindowsStartupRegistration(Application.ExecutablePath);
        // Returning from inside this try still runs the finally block, which cancels the
        // diagnostic loop and disposes the API client.
        try { controller = new TerminalController(api, tokenStore, stateStore, printer, diagnostics, deviceId); }
        catch (StateIntegrityException)
        {
            diagnostics.Record("local_state_recovery_failed", 0, 0, null, 0, null);
            MessageBox.Show("本地接单状态及其恢复副本均已损坏。为避免重复提醒，程序已停止启动。请导出并保留 EvviRa\\MerchantTerminal 目录后联系技术支持。", "接单终端无法安全启动", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 2;
        }
        WindowsDeviceProfile deviceProfile;
        // A failed capture falls back to a default profile, so startup continues with whatever
        // recommendation that profile yields.
        try { deviceProfile = WindowsDeviceProfileCollector.Capture(); }
        catch (Exception)
        {
            diagnostics.Record("device_profile_unavailable", 0, 0, null, 0, null);
            deviceProfile = new WindowsDeviceProfile();
        }
        var deviceRecommendation = DeviceModeRecommendation.Evaluate(deviceProfile);
        var firstRunRecommendationApplied = controller.InitializeLocalDeviceMode(deviceRecommendation);
        // Dedicated mode starts automatically only on the run where the recommendation was just
        // applied.
        var autoStartDedicatedMode = firstRunRecommendationApplied && deviceRecommendation.UseDedicatedMode;
        if (firstRunRecommendationApplied)
        {
            diagnostics.Record("device_mode_initialized_" + deviceRecommendation.ReasonCode, 0, 0, null, 0, null);
        }
        // A failed Windows startup registration is recorded but does not stop startup.
        if (!startup.Apply(controller.StateSnapshot.Settings.StartWithWindows))
        {
            diagnostics.Record("windows_startup_registration_failed", 0, 0, null, 0, null);
        }
        MainForm form;
        try
        {
            form = new MainForm(controller, api, printer, startup, diagnostics, deviceId, autoStartDedicatedMode);
        }
        catch (Exception)
        {
            diagnostics.Record("main_window_startup_failed", 0, 0, null, 0, null);
            MessageBox.Show("接单终端主窗口启动失败，程序已安全退出。请保留 EvviRa\\MerchantTerminal 目录并联系技术支持。", "接单终端启动失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 3;
        }
        using (form)
        {
            Application.Run(form);
        }
        }
        finally
        {
            // The controller is stopped and disposed before the diagnostic loop is cancelled.
            // Diagnostics and its token source are disposed only if the loop ends within 10
            // seconds, because a loop still running may use them. The API client is disposed last,
            // since both the controller and the loop use it.
            if (controller is not null)
            {
                try { controller.StopAsync().GetAwaiter().GetResult(); }
                catch (Exception) { diagnostics.Record("shutdown_wait_failed", 0, 0, null, 0, null); }
                controller.Dispose();
            }
            diagnosticLifetime.Cancel();
            if (diagnosticDelivery.Wait(TimeSpan.FromSeconds(10))) { diagnosticLifetime.Dispose(); diagnostics.Dispose(); }
            else System.Diagnostics.Trace.TraceError("diagnostic_delivery_shutdown_incomplete");
            api.Dispose();
        }
        return 0;
    }
}
