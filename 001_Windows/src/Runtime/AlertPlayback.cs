/*
 * Outcomes an alert playback can report: finished, failed or cancelled.
 */
namespace EvviRa.MerchantTerminal.Windows.Runtime;

internal enum AlertPlaybackResult
{
    Completed,
    Failed,
    Cancelled
}
