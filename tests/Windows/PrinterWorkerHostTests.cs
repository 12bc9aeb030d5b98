using EvviRa.MerchantTerminal.Printing;
using EvviRa.MerchantTerminal.Windows.Printing;
using Xunit;

namespace EvviRa.MerchantTerminal.Tests.Windows;

public class PrinterWorkerHostTests
{
    [Fact]
    public void WorkerListsPrintersAndPrintsReceiptToThePdfPrinter()
    {
        var inventory = Exchange(new PrinterWorkerRequest { RequestId = Guid.NewGuid().ToString("N"), Operation = "enumerate" });
        Assert.Equal("inventory_available", inventory.Status);
        Assert.Contains("ReceiptPDF", inventory.Printers);

        string pdfDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
        int before = Directory.Exists(pdfDir) ? Directory.GetFiles(pdfDir, "*.pdf").Length : 0;
        Assert.Equal("accepted", Exchange(Print("ReceiptPDF")).Status);
        Assert.Equal("preflight_rejected", Exchange(Print("NoSuchPrinter")).Status);
        for (int i = 0; i < 60 && (!Directory.Exists(pdfDir) || Directory.GetFiles(pdfDir, "*.pdf").Length == before); i++) Thread.Sleep(500);
        Assert.True(Directory.GetFiles(pdfDir, "*.pdf").Length > before);
    }

    static PrinterWorkerRequest Print(string printer) => new()
    {
        RequestId = Guid.NewGuid().ToString("N"),
        Operation = "print",
        PrinterName = printer,
        PaperWidthMm = 80,
        Document = ReceiptComposer.TestDocument(80),
        DocumentName = "EvviRa Test Print",
    };

    static PrinterWorkerResponse Exchange(PrinterWorkerRequest request)
    {
        var input = new MemoryStream();
        PrinterWorkerFrame.Write(input, PrinterWorkerFrame.SerializeRequest(request), PrinterWorkerFrame.MaximumRequestBytes);
        input.Position = 0;
        var output = new MemoryStream();
        Assert.Equal(0, PrinterWorkerHost.Run(input, output));
        output.Position = 0;
        return PrinterWorkerFrame.DeserializeResponse(PrinterWorkerFrame.Read(output, PrinterWorkerFrame.MaximumResponseBytes), request.RequestId);
    }
}
