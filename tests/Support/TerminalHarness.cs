/*
 * Builds a TerminalController wired to a StubApi, a DPAPI token store, an atomic JSON state store,
 * a printer worker client and a diagnostics log, all under one fresh temporary folder. Tests log
 * in through LoginAsync, which ends in the controller's CompleteLoginAsync, and then poll with
 * WaitUntilAsync. Dispose stops the controller before disposing it and the other parts, then
 * deletes the folder.
 */
using EvviRa.MerchantTerminal.Persistence;
using EvviRa.MerchantTerminal.Windows.Diagnostics;
using EvviRa.MerchantTerminal.Windows.Printing;
using EvviRa.MerchantTerminal.Windows.Runtime;
using EvviRa.MerchantTerminal.Windows.Security;

namespace EvviRa.MerchantTerminal.Tests;

/// <summary>TerminalController joined as Program.cs joins it, with its stores in a temporary folder, against the stand-in.</summary>
internal sealed class TerminalHarness : IDisposable
{
    public TerminalHarness()
    {
        // Folder is already set here, because property initializers run before the constructor
        // body.
        Directory.CreateDirectory(Folder);
        Diagnostics = new DiagnosticStore(Path.Combine(Folder, "diagnostics.log"));
        Stub = new StubApi(new DpapiTokenStore(Path.Combine(Folder, "session.dat"), StubApi.DeviceId));
        // The worker path is the local file path of the assembly that defines PrinterWorkerClient.
        Printer = new PrinterWorkerClient(new Uri(typeof(PrinterWorkerClient).Assembly.CodeBase).LocalPath, Diagnostics);
        Controller = new TerminalController(Stub.Api, Stub.Tokens, new AtomicJsonStore<LocalClientState>(Path.Combine(Folder, "state.json")), Printer, Diagnostics, StubApi.DeviceId);
    }

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "terminal-" + Guid.NewGuid().ToString("N"));
    public StubApi Stub { get; }
    public DiagnosticStore Diagnostics { get; }
    public PrinterWorkerClient Printer { get; }
    public TerminalController Controller { get; }

    /// <summary>QR login as LoginControl completes it: create, confirm on the stand-in, poll, CompleteLoginAsync.</summary>
    public async Task LoginAsync(string role = "owner")
    {
        var login = await Stub.Api.CreateDeviceLoginAsync(StubApi.DeviceId, "测试终端", CancellationToken.None);
        await Stub.ConfirmLoginAsync(login.Code!, role);
        var result = await Stub.Api.PollDeviceLoginAsync(login.PollToken!, StubApi.DeviceId, CancellationToken.None);
        // Unlike StubApi.LoginAsync, the poll result goes to the controller, which saves it and
        // starts its session work.
        await Controller.CompleteLoginAsync(result, CancellationToken.None);
    }

    /// <summary>Waits until the condition holds (the session loops run every few seconds).</summary>
    public static async Task WaitUntilAsync(Func<Task<bool>> condition, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        // The condition is checked before the deadline, so one that already holds returns at once,
        // and each miss waits 100 ms.
        while (!await condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("condition not reached in " + seconds + " s");
            await Task.Delay(100);
        }
    }

    public void Dispose()
    {
        // The controller is stopped before it is disposed, while the stub server it talks to is
        // still running.
        Controller.StopAsync().GetAwaiter().GetResult();
        Controller.Dispose();
        Diagnostics.Dispose();
        Stub.Dispose();
        // An IOException, such as from a file that is still open, leaves the folder in place and
        // does not fail the test.
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
