/*
 * Writes a zip diagnostic bundle to a chosen path, replacing any file already there. Entries go in
 * a fixed order: a key=value summary built from client state, the connection snapshot, the device
 * id and the printer count; the store's unflushed in-memory fallback text; a raw copy of the
 * fallback file; the outbox folder's files except lease and .new files; and the active log with up
 * to two rotated logs, each passed through free-text redaction. The store's Path is the base for
 * every evidence file name, with .fallback, .outbox, .1 and .2 suffixes.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using EvviRa.MerchantTerminal.Diagnostics;
using EvviRa.MerchantTerminal.Networking;
using EvviRa.MerchantTerminal.Persistence;
using EvviRa.MerchantTerminal.Runtime;
using EvviRa.MerchantTerminal.Serialization;

namespace EvviRa.MerchantTerminal.Windows.Diagnostics;

public static class DiagnosticBundleExporter
{
    public static void Export(
        string outputPath,
        DiagnosticStore diagnostics,
        LocalClientState state,
        ConnectionSnapshot connection,
        string deviceId,
        int installedPrinterCount)
    {
        // Blank or whitespace paths are rejected before any file is created.
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            throw new ArgumentException("Output path is required.", nameof(outputPath));
        }
        if (diagnostics is null || state is null || connection is null)
        {
            throw new ArgumentNullException("Diagnostic state is required.");
        }
        // Runs before the summary reads any counts, so the summary is built from the normalized
        // state.
        state.Normalize();
        // FileMode.Create truncates an existing bundle, and FileShare.None keeps other processes
        // off the file until the archive is written; the archive owns this stream and closes it
        // when disposed.
        using var output = new FileStream(
            outputPath,
            FileMode.Create,
            FileAccess.ReadWrite,
            FileShare.None);
        using var archive = new ZipArchive(output, ZipArchiveMode.Create, false);
        WriteText(
            archive,
            "summary.txt",
            BuildSummary(state, connection, deviceId, installedPrinterCount));
        WriteText(
            archive,
            "diagnostic-fallback-memory.log",
            diagnostics.ExportFallbackEvidence());
        // The fallback file is copied byte for byte without redaction, unlike the rotated logs
        // below.
        if (File.Exists(diagnostics.Path + ".fallback"))
        {
            CopyEvidence(
                archive,
                "diagnostic-fallback.log",
                diagnostics.Path + ".fallback");
        }
        var outbox = diagnostics.Path + ".outbox";
        if (Directory.Exists(outbox))
        {
            var outboxFiles = Directory.EnumerateFiles(
                outbox,
                "*",
                SearchOption.AllDirectories);
            foreach (var source in outboxFiles)
            {
                // Files named writer.lease or ending in .new (case-sensitive match) are left out
                // of the bundle.
                if (Path.GetFileName(source) == "writer.lease" ||
                    source.EndsWith(".new", StringComparison.Ordinal))
                {
                    continue;
                }
                // Builds the entry name relative to the outbox folder with forward slashes, e.g.
                // outbox C:\d\app.log.outbox and file C:\d\app.log.outbox\a\b.json give
                // diagnostic-outbox/a/b.json.
                var relative = source.Substring(outbox.Length)
                    .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    .Replace('\\', '/');
                CopyEvidence(
                    archive,
                    "diagnostic-outbox/" + relative,
                    source);
            }
        }
        // Exact rotated files: active log, .1, .2.
        for (var index = 0; index <= 2; index++)
        {
            // Index 0 maps to the active log and 1 and 2 to its suffixed copies; missing files are
            // skipped, so a bundle may hold none of the diagnostics-N.log entries.
            var source = diagnostics.Path + (index == 0 ? string.Empty : "." + index);
            if (!File.Exists(source))
            {
                continue;
            }
            // Each log is read fully into memory and passed through Redaction.SanitizeFreeText
            // before it is stored, unlike the files copied by CopyEvidence.
            var sanitized = Redaction.SanitizeFreeText(
                File.ReadAllText(source),
                1024 * 1024);
            WriteText(archive, "diagnostics-" + index + ".log", sanitized);
        }
    }

    /// <summary>
    /// Produces one key=value line per fact, ending with fixed contains_tokens and
    /// contains_contacts flags. The device id and printer name appear only as Redaction.Fingerprint
    /// output, and the OS version string goes through free-text redaction.
    /// </summary>
    private static string BuildSummary(
        LocalClientState state,
        ConnectionSnapshot connection,
        string deviceId,
        int installedPrinterCount)
    {
        var value = new StringBuilder();
        // Timestamps use the round-trip O format in UTC, as does last_success_utc below.
        value.AppendLine("generated_utc=" + DateTimeOffset.UtcNow.UtcDateTime.ToString("O"));
        value.AppendLine("app_version=" +
            Assembly.GetExecutingAssembly().GetName().Version?.ToString());
        value.AppendLine("runtime=" + Environment.Version?.ToString());
        value.AppendLine("os_version=" + Redaction.SanitizeFreeText(
            Environment.OSVersion.VersionString));
        value.AppendLine("is_64bit_os=" + Environment.Is64BitOperatingSystem);
        value.AppendLine("is_64bit_process=" + Environment.Is64BitProcess);
        value.AppendLine("device=" + Redaction.Fingerprint(deviceId));
        value.AppendLine("connection=" + connection.Health);
        value.AppendLine("connection_failures=" +
            connection.ConsecutiveFailures);
        value.AppendLine("last_success_utc=" +
            (connection.LastSuccessUtc is null
                ? "none"
                : connection.LastSuccessUtc.Value.UtcDateTime.ToString("O")));
        value.AppendLine("event_cursor=" + state.EventCursor);
        value.AppendLine("event_feed_initialized=" + state.EventFeedInitialized);
        value.AppendLine("pending_attention=" + state.PendingAttention.Count);
        // Totals local attempts that need an operator decision and unresolved server attempts,
        // e.g. 2 local and 3 server give 5; the next two lines report each part.
        value.AppendLine("unknown_prints=" +
            (state.PrintAttempts.Count(
                item => item.NeedsOperatorDecision) +
             state.ServerUnknownPrintAttempts.Count(
                item => !item.IsResolved)));
        value.AppendLine("local_unknown_prints=" +
            state.PrintAttempts.Count(item => item.NeedsOperatorDecision));
        value.AppendLine("server_unknown_prints=" +
            state.ServerUnknownPrintAttempts.Count(
                item => !item.IsResolved));
        value.AppendLine("server_unknown_resolutions=" +
            state.ServerUnknownPrintAttempts.Count(item => item.IsResolved));
        value.AppendLine("merchant_wide_unknown_prints=" +
            state.MerchantUnknownPrintAttempts.Count(
                item => !item.IsResolved));
        // Counts unresolved merchant-wide attempts that already carry a pending resolution, a
        // subset of the unresolved count above.
        value.AppendLine("merchant_wide_unknown_resolutions_pending=" +
            state.MerchantUnknownPrintAttempts.Count(
                item => !item.IsResolved &&
                item.PendingResolution is not null));
        value.AppendLine("merchant_wide_unknown_resolutions_terminal=" +
            state.MerchantUnknownPrintAttempts.Count(item => item.IsResolved));
        value.AppendLine("merchant_wide_resolution_fenced=" +
            state.HasMerchantUnknownResolutionFence);
        value.AppendLine("print_device_fenced=" +
            state.HasPrintDeviceFence);
        value.AppendLine("print_server_reconciliation_required=" +
            state.PrintServerReconciliationRequired);
        value.AppendLine("print_attempts_server_reconciliation_required=" +
            state.PrintAttempts.Count(
                item => item.ServerReconciliationRequired));
        value.AppendLine("manual_print_requests_unresolved=" +
            state.PendingManualPrintRequests.Count(
                item => !item.IsDurablyTerminal));
        value.AppendLine("manual_print_requests_terminal=" +
            state.PendingManualPrintRequests.Count(
                item => item.IsDurablyTerminal));
        value.AppendLine("print_protocol_mode=" + state.PrintProtocolMode);
        // A null cutover time is written as none.
        value.AppendLine("print_protocol_cutover_at_utc=" +
            (state.PrintProtocolCutoverAtUtc ?? "none"));
        // Negative printer counts are written as 0.
        value.AppendLine("installed_printers=" + Math.Max(0, installedPrinterCount));
        value.AppendLine("selected_printer=" + Redaction.Fingerprint(
            state.Settings.PrinterName));
        value.AppendLine("paper_width_mm=" + state.Settings.PaperWidthMm);
        value.AppendLine("automatic_printing=" +
            state.Settings.AutomaticPrintingEnabled);
        value.AppendLine("start_with_windows=" + state.Settings.StartWithWindows);
        value.AppendLine("dedicated_mode=" + state.Settings.DedicatedMode);
        value.AppendLine("dedicated_mode_user_configured=" +
            state.Settings.DedicatedModeUserConfigured);
        value.AppendLine("contains_tokens=false");
        value.AppendLine("contains_contacts=false");
        return value.ToString();
    }

    /// <summary>
    /// Writes the text as UTF-8 without a byte order mark; null content gives an empty entry. The
    /// writer is disposed before the entry stream, so its buffer is flushed into the entry first.
    /// </summary>
    private static void WriteText(
        ZipArchive archive,
        string name,
        string content)
    {
        using var entry = archive.CreateEntry(name, CompressionLevel.Optimal).Open();
        using var writer = new StreamWriter(entry, new UTF8Encoding(false));
        writer.Write(content ?? string.Empty);
    }

    /// <summary>
    /// Streams a file into a new entry without decoding it; FileShare.ReadWrite lets the copy open
    /// a file that another writer still holds open.
    /// </summary>
    private static void CopyEvidence(
        ZipArchive archive,
        string name,
        string path)
    {
        var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
        using var source = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite);
        using var destination = entry.Open();
        source.CopyTo(destination);
    }
}
