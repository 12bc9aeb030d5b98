/*
 * Lists printer names through a caller-supplied enumerator and wraps success or failure in a
 * result object instead of letting errors escape.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvviRa.MerchantTerminal.Printing
{
    public sealed class PrinterInventoryResult
    {
        public PrinterInventoryResult(bool isAvailable, IList<string> printers, string safeCode)
        {
            IsAvailable = isAvailable;
            Printers = printers ?? new List<string>();
            SafeCode = safeCode;
        }

        public bool IsAvailable { get; private set; }
        public IList<string> Printers { get; private set; }
        public string SafeCode { get; private set; }
        public Exception DiagnosticError { get; set; }
    }

    public static class PrinterInventory
    {
        /// <summary>
        /// Names are trimmed, and blank names or names over 100 characters after trimming are
        /// dropped. Case-insensitive duplicates keep their first spelling, and the rest are sorted
        /// ignoring case; for example, " HP ", "hp" and "" give just "HP". Because ToList runs
        /// inside the try, an exception raised while enumerating also becomes an unavailable result
        /// carrying the error.
        /// </summary>
        public static PrinterInventoryResult Discover(Func<IEnumerable<string>> enumerate)
        {
            if (enumerate == null) throw new ArgumentNullException(nameof(enumerate));
            try
            {
                var printers = (enumerate() ?? Enumerable.Empty<string>())
                    .Where(value => !string.IsNullOrWhiteSpace(value) && value.Trim().Length <= 100)
                    .Select(value => value.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                return new PrinterInventoryResult(true, printers, "printer_inventory_available");
            }
            catch (Exception error)
            {
                return new PrinterInventoryResult(false, new List<string>(), "windows_print_service_unavailable")
                {
                    DiagnosticError = error
                };
            }
        }
    }
}
