/*
 * Runs printer work in a separate copy of the executable, started with the worker argument, by
 * sending one framed request on standard input and reading one framed response from standard
 * output. Inventory and print calls each build a request with a fresh id, pass it through
 * RunWorkerAsync, and map the worker's status string back to a result. Start failures, I/O faults,
 * timeouts and unreadable replies become an "unknown" response with code printer_worker_timeout,
 * while caller cancellation is rethrown. Each call owns its process and kills it if it is still
 * running.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using EvviRa.MerchantTerminal.Diagnostics;
using EvviRa.MerchantTerminal.Printing;
using EvviRa.MerchantTerminal.Windows.Diagnostics;

namespace EvviRa.MerchantTerminal.Windows.Printing;

internal sealed class PrinterWorkerClient : IPrinterClient
{
    /// <summary>
    /// Limits on the whole worker round trip, counted from when the request write and response read
    /// start: 15 seconds for inventory, 45 for printing.
    /// </summary>
    private static readonly TimeSpan InventoryTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan PrintTimeout = TimeSpan.FromSeconds(45);

    private readonly string executablePath;
    private readonly DiagnosticStore diagnostics;

    public PrinterWorkerClient(string executablePath, DiagnosticStore diagnostics)
    {
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            throw new ArgumentException("Executable path is required.", nameof(executablePath));
        }

        // The path is resolved once, against the working directory at construction, so every later
        // worker start uses the same absolute executable.
        this.executablePath = Path.GetFullPath(executablePath);
        this.diagnostics = diagnostics ?? throw new ArgumentNullException(nameof(diagnostics));
    }

    public async Task<PrinterInventoryResult> DiscoverInstalledPrintersAsync(CancellationToken cancellationToken)
    {
        var response = await RunWorkerAsync(
            new PrinterWorkerRequest
            {
                RequestId = Guid.NewGuid().ToString("N"),
                Operation = "enumerate",
            },
            InventoryTimeout,
            cancellationToken).ConfigureAwait(false);
        // Only an "inventory_available" status yields a printer list. Any other status gives an
        // unavailable result that carries the worker's safe code and whatever exception
        // OutcomeError can build.
        return response is not null && response.Status == "inventory_available"
            ? PrinterInventory.Discover(() => response.Printers)
            : new(false, new List<string>(), response?.SafeCode ?? "printer_worker_timeout") { DiagnosticError = OutcomeError(response) };
    }

    public async Task<PrintSubmissionResult> SubmitAsync(string printerName, int paperWidthMm, OrderReceiptDocument document, string documentName, CancellationToken cancellationToken)
    {
        PrinterWorkerResponse? response;
        try
        {
            response = await RunWorkerAsync(
                new PrinterWorkerRequest
                {
                    RequestId = Guid.NewGuid().ToString("N"),
                    Operation = "print",
                    PrinterName = printerName,
                    PaperWidthMm = paperWidthMm,
                    Document = document,
                    DocumentName = documentName,
                },
                PrintTimeout,
                cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidDataException error)
        {
            // An InvalidDataException that escapes RunWorkerAsync comes from the steps outside its
            // own catches, such as serializing the request. It is reported as a rejected request,
            // not as an unknown outcome.
            return new() { Disposition = PrintSubmissionDisposition.PreflightRejected, SafeCode = "printer_request_invalid", DiagnosticError = error };
        }

        if (response is null)
        {
            return new() { Disposition = PrintSubmissionDisposition.Unknown, SafeCode = "printer_worker_timeout" };
        }
        // These statuses mirror the ones the worker host produces from a disposition. Anything
        // else, including "unknown", is reported as Unknown, so the caller cannot assume the job
        // either printed or failed.
        if (response.Status == "accepted")
        {
            return new() { Disposition = PrintSubmissionDisposition.Accepted, SafeCode = response.SafeCode, DiagnosticError = OutcomeError(response) };
        }
        if (response.Status == "preflight_rejected")
        {
            return new() { Disposition = PrintSubmissionDisposition.PreflightRejected, SafeCode = response.SafeCode, DiagnosticError = OutcomeError(response) };
        }
        return new() { Disposition = PrintSubmissionDisposition.Unknown, SafeCode = response.SafeCode, DiagnosticError = OutcomeError(response) };
    }

    /// <summary>
    /// Prefers an exception already attached locally, as UnknownResponse does. Otherwise it wraps
    /// the worker's captured failure evidence together with the request id. It returns null when
    /// neither exists.
    /// </summary>
    private static Exception? OutcomeError(PrinterWorkerResponse? outcome)
    {
        if (outcome is null)
        {
            return null;
        }
        var typed = outcome.DiagnosticError;
        return typed is not null
            ? typed
            : outcome.FailureEvidence is null
                ? null
                : new RuntimeDiagnosticReportedException(
                    outcome.RequestId,
                    outcome.FailureEvidence);
    }

    private static PrinterWorkerResponse UnknownResponse(PrinterWorkerRequest request, string code, Exception? error)
        => new()
        {
            RequestId = request.RequestId,
            Status = "unknown",
            SafeCode = code,
            DiagnosticError = error,
            Printers = new(),
        };

    /// <summary>
    /// After the process starts, failures become an unknown response, except caller cancellation,
    /// which is rethrown. Exceptions from serializing the request, or from starting the stream
    /// calls, propagate.
    /// </summary>
    private async Task<PrinterWorkerResponse> RunWorkerAsync(PrinterWorkerRequest request, TimeSpan timeout, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Serializing before the process starts means a request that cannot be framed never spawns
        // a worker.
        var requestFrame = PrinterWorkerFrame.SerializeRequest(request);
        using var process = new Process();
        // This source is linked to the caller's token so the stream calls can be cancelled on
        // timeout without touching the caller's token.
        using var ioCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        process.StartInfo = new ProcessStartInfo
        {
            FileName = executablePath,
            Arguments = PrinterWorkerHost.WorkerArgument,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = false,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        try
        {
            if (!process.Start())
            {
                // No worker ran in either failure case, so the response carries the cause with the
                // timeout code.
                return UnknownResponse(request, "printer_worker_timeout", new InvalidOperationException("Printer worker process did not start."));
            }
        }
        catch (Exception error) when (error is InvalidOperationException or Win32Exception)
        {
            return UnknownResponse(request, "printer_worker_timeout", error);
        }
        Task writeTask;
        Task<byte[]> readTask;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Write and read are both started before anything is awaited, so the read is already
            // pending while the request is being written.
            writeTask = PrinterWorkerFrame.WriteAsync(process.StandardInput.BaseStream, requestFrame, PrinterWorkerFrame.MaximumRequestBytes, ioCancellation.Token);
            readTask = PrinterWorkerFrame.ReadAsync(process.StandardOutput.BaseStream, PrinterWorkerFrame.MaximumResponseBytes, ioCancellation.Token);
        }
        catch
        {
            // The started worker is killed before rethrowing, so a failed setup does not leave it
            // running.
            Terminate(process, request.RequestId);
            throw;
        }
        var ioTask = Task.WhenAll(writeTask, readTask);
        var timeoutTask = Task.Delay(timeout);
        // The caller's token is turned into a task so that it can race the I/O and the timeout in
        // a single WhenAny.
        var cancellationCompletion = new TaskCompletionSource<bool>();
        using (cancellationToken.Register(() => cancellationCompletion.TrySetResult(true)))
        {
            var outcome = await Task.WhenAny(ioTask, timeoutTask, cancellationCompletion.Task).ConfigureAwait(false);
            // If the timeout or cancellation wins, the I/O is cancelled, the process is killed,
            // and Observe records any later I/O fault. Caller cancellation takes precedence over
            // the timeout response. Example: a cancel at 5 s during a print throws
            // OperationCanceledException. With no cancel and no reply by 45 s, the call returns
            // unknown with a TimeoutException.
            if (!ReferenceEquals(outcome, ioTask))
            {
                ioCancellation.Cancel();
                Terminate(process, request.RequestId);
                Observe(ioTask, request.RequestId);
                cancellationToken.ThrowIfCancellationRequested();
                return UnknownResponse(request, "printer_worker_timeout", new TimeoutException("Printer worker response timed out."));
            }
        }
        byte[] responseFrame;
        try
        {
            // Both tasks have finished by this point, so these awaits only surface their faults.
            // Stream, framing, cancellation and disposal errors become an unknown response unless
            // the caller cancelled.
            await writeTask.ConfigureAwait(false);
            responseFrame = await readTask.ConfigureAwait(false);
        }
        catch (Exception error) when (error is IOException or InvalidDataException or OperationCanceledException or ObjectDisposedException)
        {
            Terminate(process, request.RequestId);
            cancellationToken.ThrowIfCancellationRequested();
            return UnknownResponse(request, "printer_worker_timeout", error);
        }
        finally
        {
            try
            {
                // Closing standard input after the exchange gives the worker end of input. A
                // failure to close is recorded and does not change the result.
                process.StandardInput.Close();
            }
            catch (Exception error)
            {
                diagnostics.Record("printer_worker_input_close_failed", correlation: request.RequestId, error: error);
            }
        }

        // The response is already committed. This bounded wait is cleanup
        // only; a slow process exit must not downgrade a recorded outcome.
        if (!process.WaitForExit(2_000))
        {
            Terminate(process, request.RequestId);
        }

        try
        {
            // The frame is deserialized together with the request id. Framing or serialization
            // errors become an unknown response.
            return PrinterWorkerFrame.DeserializeResponse(responseFrame, request.RequestId);
        }
        catch (Exception error) when (error is InvalidDataException or System.Runtime.Serialization.SerializationException)
        {
            return UnknownResponse(request, "printer_worker_timeout", error);
        }
    }

    /// <summary>
    /// Kills the process only if it is still running, then waits up to 2 seconds. Failures in
    /// either step are recorded under the request id instead of thrown, so this can be called from
    /// catch paths.
    /// </summary>
    private void Terminate(Process process, string requestId)
    {
        if (process is null)
        {
            return;
        }
        try
        {
            if (!process.HasExited)
            {
                process.Kill();
            }
        }
        catch (Exception error) when (error is InvalidOperationException or Win32Exception)
        {
            diagnostics.Record("printer_worker_termination_failed", correlation: requestId, error: error);
        }
        try
        {
            process.WaitForExit(2_000);
        }
        catch (Exception error)
        {
            diagnostics.Record("printer_worker_exit_wait_failed", correlation: requestId, error: error);
        }
    }

    private void Observe(Task task, string requestId)
    {
        // The continuation runs only when the task faults, because completed and cancelled tasks
        // are excluded. It records the exception, so faults from abandoned I/O are still observed.
        _ = task.ContinueWith(
            completed => diagnostics.Record(
                "printer_worker_io_after_termination_failed",
                correlation: requestId,
                error: completed.Exception),
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion
                | TaskContinuationOptions.NotOnCanceled
                | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }
}
