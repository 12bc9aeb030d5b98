/*
 * Holds the wire string values for executor kinds, intent purposes, routes, attempt results,
 * resolutions and resolution outcomes, plus an exception that carries only a message.
 * TerminalPrintExecutorKinds lists only the Windows spooler, while the local executor kinds also
 * include android_ble. Resolutions has two input values and ResolutionOutcomes has four result
 * values, and the two sets share "confirmed_printed".
 */
using System;

namespace EvviRa.MerchantTerminal.Contracts
{
    public sealed class InvalidEventException : Exception
    {
        public InvalidEventException(string message)
            : base(message)
        {
        }
    }

    public static class TerminalPrintExecutorKinds
    {
        public const string WindowsSpooler = "windows_spooler";
    }

    public static class TerminalPrintLocalExecutorKinds
    {
        public const string WindowsSpooler = "windows_spooler";
        public const string AndroidBle = "android_ble";
    }

    public static class TerminalPrintIntentPurposes
    {
        public const string FrontReceipt = "front_receipt";
        public const string KitchenTicket = "kitchen_ticket";
        public const string PickupLabel = "pickup_label";
        public const string ManualReprint = "manual_reprint";
    }

    public static class TerminalPrintRoutes
    {
        public const string Local = "local";
        public const string Cloud = "cloud";
    }

    public static class TerminalPrintAttemptResults
    {
        public const string Submitted = "submitted";
        public const string FailedPreflight = "failed_preflight";
        public const string Unknown = "unknown";
    }

    public static class TerminalPrintResolutionOutcomes
    {
        public const string ConfirmedPrinted = "confirmed_printed";
        public const string ReplacementCreated = "replacement_created";
        public const string ClosedCancelledOrder = "closed_cancelled_order";
        public const string ClosedTargetUnavailable = "closed_target_unavailable";
    }

    public static class TerminalPrintAttemptResolutions
    {
        public const string ConfirmedPrinted = "confirmed_printed";
        public const string ConfirmedNotPrinted = "confirmed_not_printed";
    }

    /// <summary>
    /// A fixed error code paired with user-facing message texts, in the language these literals are
    /// written in.
    /// </summary>
    public static class TerminalPrintProviderEvidence
    {
        public const string NotDispatchedErrorCode = "printer_not_online_not_dispatched";
        public const string NotDispatchedErrorMessage = "打印机未上线，任务未下发";
        public const string OutputUnknownErrorMessage = "打印结果无法确认，请检查纸张后再操作";
    }
}
