/*
 * Tests printing through TerminalHarness, which runs the terminal controller against the stub
 * merchant API. Each test starts from StartAsync: it sets the stub's protocol mode, logs in, and
 * saves settings for the "ReceiptPDF" printer. Tests then place orders on the stub. They poll the
 * stub state, the controller's StateSnapshot or the PDF folder until the expected intent, attempt
 * or file shows up. The intent_v1 tests follow server-side intents and attempts, the legacy test
 * follows accept-triggered printing, and the last test checks PrintDecisionQueue alone on
 * hand-built attempts.
 */
using EvviRa.MerchantTerminal.Contracts;
using EvviRa.MerchantTerminal.Persistence;
using EvviRa.MerchantTerminal.Printing;
using Xunit;

namespace EvviRa.MerchantTerminal.Tests.Controller;

public class PrintTests
{
    static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// The first test only checks that the count of .pdf files here grows, so it passes only if
    /// output for the configured printer ends up as a new file in this folder.
    /// </summary>
    static readonly string PdfFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");

    /// <summary>
    /// The protocol is set on the stub before login and settings are saved after it. The
    /// unknown-outcome test passes automatic false and then claims intents through the API itself.
    /// </summary>
    static async Task<TerminalHarness> StartAsync(string protocol, bool automatic = true)
    {
        var h = new TerminalHarness();
        await h.Stub.SetProtocolAsync(protocol);
        await h.LoginAsync();
        h.Controller.SaveLocalSettings(new TerminalSettings { PrinterName = "ReceiptPDF", PaperWidthMm = 80, AutomaticPrintingEnabled = automatic });
        return h;
    }

    /// <summary>
    /// A missing folder counts as zero, so a baseline taken before any PDF was written still works.
    /// </summary>
    static int PdfCount() => Directory.Exists(PdfFolder) ? Directory.GetFiles(PdfFolder, "*.pdf").Length : 0;

    /// <summary>
    /// Waits with a timeout argument of 90 until any intent matching the predicate is "submitted",
    /// then returns it with Single. A predicate that matches more than one intent throws here even
    /// after the wait succeeds.
    /// </summary>
    static async Task<MerchantApiStub.StubIntent> PrintedIntentAsync(TerminalHarness h, Func<MerchantApiStub.StubIntent, bool> which)
    {
        await TerminalHarness.WaitUntilAsync(async () => (await h.Stub.StateAsync()).Intents.Any(i => which(i) && i.State == "submitted"), 90);
        return (await h.Stub.StateAsync()).Intents.Single(i => which(i));
    }

    [Fact]
    public async Task IntentAssignedByTheServerIsPrintedAndReportedOnce()
    {
        using var h = await StartAsync("intent_v1");
        // The baseline is taken before the order exists, so the later check sees only files
        // written for this order.
        int pdfs = PdfCount();
        long orderId = await h.Stub.PlaceOrderAsync();
        var intent = await PrintedIntentAsync(h, i => i.OrderId == orderId);
        var attempt = Assert.Single((await h.Stub.StateAsync()).Attempts, a => a.IntentId == intent.Id);
        // The stub must hold exactly one attempt for the intent, in state "submitted", with
        // exactly one result report.
        Assert.Equal(("submitted", 1), (attempt.State, attempt.ResultReports));
        // The local attempt may reach "submitted" before its result reaches the server. The wait
        // also requires ServerResultPending to be false.
        await TerminalHarness.WaitUntilAsync(() => Task.FromResult(h.Controller.StateSnapshot.PrintAttempts.Any(a => a.IntentId == intent.Id && a.State == "submitted" && !a.ServerResultPending)), 30);
        // Exactly one local attempt for the intent means the terminal printed it once.
        Assert.Single(h.Controller.StateSnapshot.PrintAttempts, a => a.IntentId == intent.Id);
        await TerminalHarness.WaitUntilAsync(() => Task.FromResult(PdfCount() > pdfs), 30);
    }

    [Fact]
    public async Task LegacyOrderIsPrintedOnceAfterAccept()
    {
        using var h = await StartAsync("legacy");
        long orderId = await h.Stub.PlaceOrderAsync();
        // In legacy mode, accepting the order is what creates the print attempt, checked right
        // after the call returns.
        await h.Controller.AcceptOrderAsync(orderId, None);
        var attempt = Assert.Single(h.Controller.StateSnapshot.PrintAttempts, a => a.OrderId == orderId);
        Assert.Equal(("accepted", "submitted"), (attempt.Trigger, attempt.State));
        // Moving the order on to preparation must not add a second attempt.
        await h.Controller.StartOrderPreparationAsync(orderId, None);
        Assert.Single(h.Controller.StateSnapshot.PrintAttempts, a => a.OrderId == orderId);
    }

    [Fact]
    public async Task ManualPrintMakesOneIntentAndARepeatAsksForConfirmation()
    {
        using var h = await StartAsync("intent_v1");
        long orderId = await h.Stub.PlaceOrderAsync();
        // Waits for the automatic print of the order first. Its intent has no OriginalIntentId, so
        // the manual copy can be told apart by a non-null one.
        await PrintedIntentAsync(h, i => i.OrderId == orderId && i.OriginalIntentId == null);
        var order = await h.Controller.GetOrderAsync(orderId, None);
        var first = await h.Controller.PrintOrderManuallyAsync(order, None);
        Assert.False(first.RequiresRepeatConfirmation);
        var copy = await PrintedIntentAsync(h, i => i.OrderId == orderId && i.OriginalIntentId != null);
        // The IntentId returned by the manual call is the copy intent the stub created.
        Assert.Equal(first.IntentId, copy.Id);
        var repeat = await h.Controller.PrintOrderManuallyAsync(order, None);
        // A second manual print without confirmation only asks for it. The stub still holds a
        // single manual request, so nothing was sent.
        Assert.True(repeat.RequiresRepeatConfirmation);
        Assert.Single((await h.Stub.StateAsync()).ManualRequests);
        // The overload taking true confirms the repeat, and the stub now records a second manual
        // request.
        await h.Controller.PrintOrderManuallyAsync(order, true, None);
        Assert.Equal(2, (await h.Stub.StateAsync()).ManualRequests.Count);
    }

    [Fact]
    public async Task UnknownOutcomeIsSettledAsPrintedAndAsNotPrinted()
    {
        using var h = await StartAsync("intent_v1", automatic: false);
        // Shortens the stub's PrintLease while the test claims and starts two attempts with no
        // result. It is set back to two minutes once the loop ends.
        h.Stub.Server.PrintLease = TimeSpan.FromSeconds(3);
        var lost = new List<ClaimPrintIntentResult>();
        var intents = new List<long>();
        for (int n = 0; n < 2; n++)
        {
            long orderId = await h.Stub.PlaceOrderAsync();
            long intentId = (await h.Stub.StateAsync()).Intents.Single(i => i.OrderId == orderId).Id;
            // Each claim gets a fresh token. The start call must carry that token and the epoch
            // returned by the claim.
            string token = Guid.NewGuid().ToString();
            // The claim uses the terminal's own DeviceId, so the controller treats these attempts
            // as its own.
            var claim = await h.Stub.Api.ClaimPrintIntentAsync(intentId, new ClaimPrintIntentRequest { ClaimToken = token, ExecutorKind = "windows_spooler", DeviceId = StubApi.DeviceId }, None);
            await h.Stub.Api.StartPrintAttemptAsync(intentId, claim.AttemptId, new StartPrintAttemptRequest { ClaimToken = token, ClaimEpoch = claim.ClaimEpoch }, None);
            lost.Add(claim);
            intents.Add(intentId);
        }
        h.Stub.Server.PrintLease = TimeSpan.FromMinutes(2);
        // Both started-but-unreported attempts must become pending decisions before either is
        // resolved.
        await TerminalHarness.WaitUntilAsync(() => Task.FromResult(PrintDecisionQueue.CountPendingDecisions(h.Controller.StateSnapshot) == 2), 30);

        // The first is settled through the intent-and-attempt call as printed. The second goes
        // through the merchant-level call once it shows in MerchantUnknownPrintAttempts.
        var printed = await h.Controller.ResolveUnknownPrintAsync(intents[0], lost[0].AttemptId, true, None);
        Assert.Equal("confirmed_printed", printed.ResolutionOutcome);
        await TerminalHarness.WaitUntilAsync(() => Task.FromResult(h.Controller.StateSnapshot.MerchantUnknownPrintAttempts.Any(a => a.AttemptId == lost[1].AttemptId)), 30);
        var notPrinted = await h.Controller.ResolveMerchantUnknownPrintAsync(lost[1].AttemptId, false, None);
        // Settling as not printed gives the outcome "replacement_created".
        Assert.Equal("replacement_created", notPrinted.ResolutionOutcome);
        await TerminalHarness.WaitUntilAsync(() => Task.FromResult(PrintDecisionQueue.CountPendingDecisions(h.Controller.StateSnapshot) == 0), 30);
        var attempts = (await h.Stub.StateAsync()).Attempts;
        // The stub's Resolution values are read in claim order, so the first attempt maps to
        // "confirmed_printed" and the second to "confirmed_not_printed".
        Assert.Equal(new[] { "confirmed_printed", "confirmed_not_printed" }, lost.Select(c => attempts.Single(a => a.Id == c.AttemptId).Resolution));
    }

    [Fact]
    public void DecisionQueueOrdersAndCountsWhatWaits()
    {
        // EventKey is the day string, and CreatedAtUtc sorts by day: "01" < "02" < "03".
        PrintAttempt Unknown(string day, bool output = true, string? chosen = null) => new PrintAttempt
        {
            State = "unknown", OutputStartedEvidence = output, PendingResolution = chosen, EventKey = day, CreatedAtUtc = "2026-01-" + day + "T00:00:00.0000000Z"
        };
        var older = Unknown("02");
        var attempts = new[] { Unknown("03"), Unknown("01", output: false), Unknown("01", chosen: "confirmed_printed"), older, new PrintAttempt { State = "submitted", CreatedAtUtc = "2026-01-01T00:00:00Z" } };
        // Day 02 is expected over three day-01 attempts: the one without output evidence, the one
        // with a chosen resolution and the submitted one are all passed over. Day 02 then wins
        // over day 03 as the older.
        Assert.Same(older, PrintDecisionQueue.SelectNext(attempts));
        var state = new LocalClientState();
        state.PrintAttempts.AddRange(attempts);
        state.ServerUnknownPrintAttempts.Add(new ServerUnknownPrintAttempt { AttemptId = 7 });
        state.ServerUnknownPrintAttempts.Add(new ServerUnknownPrintAttempt { AttemptId = 8, Resolution = "confirmed_printed" });
        // Three pending decisions are expected across the five local attempts and the two server
        // records. Server attempt 8 already carries a Resolution.
        Assert.Equal(3, PrintDecisionQueue.CountPendingDecisions(state));
    }
}
