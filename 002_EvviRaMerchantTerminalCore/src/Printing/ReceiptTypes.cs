/*
 * Defines the exception raised for invalid receipts and order amounts. The longer constructor also
 * records a code string and the order id, which defaults to zero.
 */
using System;

namespace EvviRa.MerchantTerminal.Printing
{
    public sealed class InvalidReceiptException : Exception
    {
        public InvalidReceiptException(string message) : base(message) { }
        public InvalidReceiptException(string message, string safeCode, Exception cause = null, long orderId = 0) : base(message, cause) { SafeCode = safeCode; OrderId = orderId; }
        public string SafeCode { get; private set; }
        public long OrderId { get; private set; }
    }
}
