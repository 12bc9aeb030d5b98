/*
 * Carries the outcome of a print submission: its disposition, a short code and any caught
 * exception.
 */
using System;

namespace EvviRa.MerchantTerminal.Printing
{
    public sealed class PrintSubmissionResult
    {
        public PrintSubmissionDisposition Disposition { get; set; }
        public string SafeCode { get; set; }
        public Exception DiagnosticError { get; set; }
    }
}
