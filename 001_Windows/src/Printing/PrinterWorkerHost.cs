/*
 * Runs inside the worker process. It reads one size-bounded request frame from input, executes it
 * against the Windows printer service, and writes one size-bounded response frame to output. Exit
 * code 0 means a normal response was written. Exit code 2 means an exception occurred; a failure
 * response is then attempted only if the request was parsed and has a valid id.
 */
using System.Diagnostics;
using EvviRa.MerchantTerminal.Diagnostics;
using EvviRa.MerchantTerminal.Printing;

namespace EvviRa.MerchantTerminal.Windows.Printing;

internal static class PrinterWorkerHost
{
    public const string WorkerArgument = "--printer-worker";

    /// <summary>
    /// Worker mode needs exactly one argument equal to the flag, compared ordinally. The flag given
    /// together with other arguments does not count.
    /// </summary>
    public static bool IsWorkerInvocation(string[] args) => args is not null && args.Length == 1 && string.Equals(args[0], WorkerArgument, StringComparison.Ordinal);

    public static int Run(Stream input, Stream output)
    {
        PrinterWorkerRequest? request = null;
        try
        {
            request = PrinterWorkerFrame.DeserializeRequest(PrinterWorkerFrame.Read(input, PrinterWorkerFrame.MaximumRequestBytes));
            var response = Execute(request, new WindowsPrinterService());
            PrinterWorkerFrame.Write(output, PrinterWorkerFrame.SerializeResponse(response), PrinterWorkerFrame.MaximumResponseBytes);
            return 0;
        }
        catch (Exception error)
        {
            // Without a parsed request that has a valid id, no response is written, and only the
            // exit code signals the failure.
            if (request is not null && PrinterWorkerRequest.ValidRequestId(request.RequestId))
            {
                try
                {
                    var response = new PrinterWorkerResponse
                    {
                        RequestId = request.RequestId,
                        Status = request.Operation == "enumerate" ? "inventory_unavailable" : "unknown",
                        SafeCode = "printer_worker_failure",
                        FailureEvidence = RuntimeDiagnosticExceptionEvidence.Capture(error),
                        Printers = new(),
                    };
                    PrinterWorkerFrame.Write(output, PrinterWorkerFrame.SerializeResponse(response), PrinterWorkerFrame.MaximumResponseBytes);
                }
                catch (Exception writeError)
                {
                    // If even the failure response cannot be written, both exceptions are combined
                    // and traced as one canonical record with the request id.
                    RuntimeDiagnosticOutbox.DescribeError(
                        new AggregateException(error, writeError),
                        out var causes,
                        out var stack);
                    Trace.TraceError(RuntimeDiagnosticOutbox.Canonical(new SortedDictionary<string, object?>(StringComparer.Ordinal)
                    {
                        ["code"] = "printer_worker_error_response_failed",
                        ["request_id"] = request.RequestId,
                        ["causes"] = causes,
                        ["stack"] = stack,
                    }));
                }
            }
            return 2;
        }
    }

    internal static PrinterWorkerResponse Execute(PrinterWorkerRequest request, WindowsPrinterService printer)
    {
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }
        if (printer is null)
        {
            throw new ArgumentNullException(nameof(printer));
        }
        // Validation runs before dispatch. Any operation other than "enumerate" is handled as a
        // print submission.
        request.Validate();
        if (request.Operation == "enumerate")
        {
            var inventory = printer.DiscoverInstalledPrinters();
            return new PrinterWorkerResponse
            {
                RequestId = request.RequestId,
                Status = inventory.IsAvailable ? "inventory_available" : "inventory_unavailable",
                SafeCode = Redaction.SafeCode(inventory.SafeCode),
                FailureEvidence = inventory.DiagnosticError is null ? null : RuntimeDiagnosticExceptionEvidence.Capture(inventory.DiagnosticError),
                Printers = inventory.IsAvailable ? new(inventory.Printers) : new(),
            };
        }
        var result = printer.Submit(request.PrinterName!, request.PaperWidthMm, request.Document!, request.DocumentName!);
        return new PrinterWorkerResponse
        {
            RequestId = request.RequestId,
            Status = StatusFor(result.Disposition),
            SafeCode = Redaction.SafeCode(result.SafeCode),
            FailureEvidence = result.DiagnosticError is null ? null : RuntimeDiagnosticExceptionEvidence.Capture(result.DiagnosticError),
            Printers = new(),
        };
    }

    /// <summary>
    /// Produces the status strings that the client's SubmitAsync maps back. Any disposition other
    /// than the two named ones becomes "unknown".
    /// </summary>
    private static string StatusFor(PrintSubmissionDisposition disposition)
    {
        if (disposition == PrintSubmissionDisposition.Accepted)
        {
            return "accepted";
        }
        if (disposition == PrintSubmissionDisposition.PreflightRejected)
        {
            return "preflight_rejected";
        }
        return "unknown";
    }
}
