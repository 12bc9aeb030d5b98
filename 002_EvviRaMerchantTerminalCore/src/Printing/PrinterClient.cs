/*
 * Declares the printer client, which lists installed printers and submits an OrderReceiptDocument
 * to a named printer at a given paper width in millimetres. It also holds the operation names,
 * status strings and receipt block kinds used by the printer worker.
 */
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace EvviRa.MerchantTerminal.Printing
{
    public interface IPrinterClient
    {
        Task<PrinterInventoryResult> DiscoverInstalledPrintersAsync(CancellationToken cancellationToken);

        Task<PrintSubmissionResult> SubmitAsync(
            string printerName,
            int paperWidthMm,
            OrderReceiptDocument document,
            string documentName,
            CancellationToken cancellationToken);
    }

    /// <summary>
    /// The numeric values are explicit, so the default value 0 means PreflightRejected.
    /// </summary>
    public enum PrintSubmissionDisposition
    {
        PreflightRejected = 0,
        Accepted = 1,
        Unknown = 2
    }

    public static class PrinterWorkerOperations
    {
        public const string Enumerate = "enumerate";
        public const string Print = "print";
    }

    /// <summary>
    /// The inventory statuses answer the "enumerate" operation, and the other statuses mirror the
    /// three submission dispositions.
    /// </summary>
    public static class PrinterWorkerStatuses
    {
        public const string InventoryAvailable = "inventory_available";
        public const string InventoryUnavailable = "inventory_unavailable";
        public const string PreflightRejected = "preflight_rejected";
        public const string Accepted = "accepted";
        public const string Unknown = "unknown";
    }

    public static class ReceiptBlockKinds
    {
        public const string Text = "text";
        public const string Ticket = "ticket";
        public const string Cut = "cut";
    }
}
