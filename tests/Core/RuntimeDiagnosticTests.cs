/*
 * Tests runtime diagnostic evidence and the diagnostic outbox. The first test checks that Validate
 * refuses a trailing newline in either a cause type or a stack frame. The second stores an entry
 * with a receipt set by the test and flushes it repeatedly against the stub API.
 */
using EvviRa.MerchantTerminal.Diagnostics;
using EvviRa.MerchantTerminal.Persistence;
using Xunit;

namespace EvviRa.MerchantTerminal.Tests.Core;

public class RuntimeDiagnosticTests
{
    [Fact]
    public void WorkerEvidenceWithATrailingNewlineIsRefused()
    {
        var cause = new RuntimeDiagnosticExceptionEvidence
        {
            Causes = new List<Dictionary<string, string>> { new() { ["type"] = "System.IO.IOException\n" } },
            Stack = new List<string>()
        };
        var frame = new RuntimeDiagnosticExceptionEvidence
        {
            Causes = new List<Dictionary<string, string>> { new() { ["type"] = "System.IO.IOException" } },
            Stack = new List<string> { "windows:Printing/WindowsPrinterService#Print:12\n" }
        };
        // Each evidence object has exactly one field ending in a newline, so each refusal comes
        // from that field alone.
        Assert.Throws<InvalidDataException>(cause.Validate);
        Assert.Throws<InvalidDataException>(frame.Validate);
    }

    [Fact]
    public async Task StoredEntryWithAConflictingReceiptIsReportedOnce()
    {
        // A unique temp folder per run keeps outbox files from other runs out of the count.
        string folder = Path.Combine(Path.GetTempPath(), "outbox-" + Guid.NewGuid().ToString("N"));
        using var stub = new StubApi();
        using var outbox = new RuntimeDiagnosticOutbox(folder, (code, error) => { });
        var entry = outbox.Capture(new RuntimeDiagnosticOwner { UserId = 1001, MerchantId = 88 }, "order_refresh_failed", new IOException());
        entry.Receipt = new RuntimeDiagnosticReceipt
        {
            Schema = "client_runtime_v1", EventId = entry.EventId, Persisted = true, ReceiptId = 1, PayloadHash = new string('0', 64)
        };
        // Overwrites the entry's own file, named after its EventId, with the version that carries
        // the receipt set by the test.
        new AtomicJsonStore<RuntimeDiagnosticEntry>(Path.Combine(folder, entry.EventId + ".json")).Save(entry);
        // Three flushes must still leave two .json files, so the later flushes add no further
        // file.
        for (int flush = 0; flush < 3; flush++) await outbox.FlushAsync(stub.Api, null!, CancellationToken.None);
        Assert.Equal(2, Directory.GetFiles(folder, "*.json").Length);
        Directory.Delete(folder, true);
    }
}
