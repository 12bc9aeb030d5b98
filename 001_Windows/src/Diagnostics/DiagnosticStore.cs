/*
 * Records each diagnostic event twice: the event goes to a runtime outbox, and a reduced JSON line
 * is appended to a local log that rotates at 1 MiB across the base path, .1 and .2. Failures in
 * the store or the outbox go to RecordFallback, which traces them, keeps them in memory and
 * appends them to a .fallback file, clearing memory only after that write succeeds. At
 * construction, checkpoint snapshots in the .fallback file are replayed into the outbox and
 * existing log files are handed to it. The sync lock guards the pending list and the log files.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using EvviRa.MerchantTerminal.Diagnostics;
using EvviRa.MerchantTerminal.Networking;
using EvviRa.MerchantTerminal.Persistence;
using EvviRa.MerchantTerminal.Runtime;
using EvviRa.MerchantTerminal.Serialization;

namespace EvviRa.MerchantTerminal.Windows.Diagnostics;

/// <summary>
/// With EmitDefaultValue false, zero numbers and a null correlation are left out of the JSON, e.g.
/// a record with no HTTP status has no http_status key.
/// </summary>
[DataContract]
internal sealed class DiagnosticRecord
{
    [DataMember(Name = "at_utc")]
    public string AtUtc { get; set; }

    [DataMember(Name = "code")]
    public string Code { get; set; }

    [DataMember(Name = "http_status", EmitDefaultValue = false)]
    public int HttpStatus { get; set; }

    [DataMember(Name = "order_id", EmitDefaultValue = false)]
    public long OrderId { get; set; }

    [DataMember(Name = "correlation", EmitDefaultValue = false)]
    public string Correlation { get; set; }

    [DataMember(Name = "count", EmitDefaultValue = false)]
    public int Count { get; set; }
}

/// <summary>
/// Reads back only the checkpoint_snapshot and checkpoint_sha256 keys that RecordFallback writes
/// for checkpoint failures; other fallback lines deserialize with Snapshot null.
/// </summary>
[DataContract]
internal sealed class DiagnosticFallbackSnapshot
{
    [DataMember(Name = "checkpoint_snapshot")]
    public string Snapshot { get; set; }

    [DataMember(Name = "checkpoint_sha256")]
    public string Checksum { get; set; }
}

public sealed class DiagnosticStore : IDisposable
{
    /// <summary>
    /// 1024 * 1024 = 1,048,576 bytes, the size limit checked by RotateIfNeeded.
    /// </summary>
    private const long MaximumLogBytes = 1024 * 1024;
    private readonly object sync = new();
    private readonly string path;
    private readonly RuntimeDiagnosticOutbox outbox;
    /// <summary>
    /// Set by CaptureOperationOwner and seen only by code in the same async flow, so concurrent
    /// operations keep separate owners.
    /// </summary>
    private readonly AsyncLocal<RuntimeDiagnosticOwner> operationOwner =
        new AsyncLocal<RuntimeDiagnosticOwner>();
    private Func<RuntimeDiagnosticOwner> ownerReader;
    /// <summary>
    /// Fallback texts not yet written to the .fallback file, guarded by sync.
    /// </summary>
    private readonly List<string> pendingFallback = new List<string>();
    public event Action<string, Exception> Fallback;
    public void Dispose() => outbox.Dispose();

    /// <summary>
    /// Returns only the entries still pending, so the result is empty once every fallback has
    /// reached the file.
    /// </summary>
    public string ExportFallbackEvidence()
    {
        lock (sync)
        {
            return string.Join(Environment.NewLine, pendingFallback);
        }
    }

    /// <summary>
    /// Builds a canonical failure record, adding the serialized entry and its SHA-256 for
    /// checkpoint exceptions so the entry can be replayed later. The record is traced before the
    /// lock is taken, so it reaches trace listeners even when the file write fails.
    /// </summary>
    private void RecordFallback(string code, Exception error)
    {
        RuntimeDiagnosticOutbox.DescribeError(
            error,
            out var causes,
            out var stack);
        var fallback = new SortedDictionary<string, object>(
            StringComparer.Ordinal)
        {
            ["code"] = code,
            ["observed_at"] = DateTimeOffset.UtcNow.ToString("O"),
            ["causes"] = causes,
            ["stack"] = stack,
            ["stage"] = "independent_fallback"
        };
        if (error is RuntimeDiagnosticCheckpointException exception)
        {
            // The hash is taken over the UTF-8 bytes of the same string stored as
            // checkpoint_snapshot, so RestoreFallback can pass both to RestoreSnapshot.
            var canonical = JsonCodec.SerializeToString(exception.Entry);
            fallback["checkpoint_snapshot"] = canonical;
            fallback["checkpoint_sha256"] =
                RuntimeDiagnosticOutbox.Hash(Encoding.UTF8.GetBytes(canonical));
            fallback["original_occurrence"] =
                new SortedDictionary<string, object>(StringComparer.Ordinal)
                {
                    ["event_id"] = exception.Entry.EventId,
                    ["source_user_id"] = exception.Entry.SourceUserId,
                    ["observed_merchant_id"] = exception.Entry.MerchantId,
                    ["payload"] = exception.Entry.Payload,
                    ["payload_hash"] = exception.Entry.PayloadHash,
                    ["state"] = exception.Entry.State
                };
        }
        var fallbackText = RuntimeDiagnosticOutbox.Canonical(fallback);
        Trace.TraceError(fallbackText);
        lock (sync)
        {
            pendingFallback.Add(fallbackText);
            try
            {
                // Appends every pending entry, not only the new one: if an earlier write failed
                // and left A pending, adding B writes A and B together. WriteThrough and
                // Flush(true) push the bytes to disk before the list is cleared.
                var bytes = Encoding.UTF8.GetBytes(
                    string.Join(Environment.NewLine, pendingFallback) +
                    Environment.NewLine);
                using (var stream = new FileStream(
                    path + ".fallback",
                    FileMode.Append,
                    FileAccess.Write,
                    FileShare.Read,
                    4096,
                    FileOptions.WriteThrough))
                {
                    stream.Write(bytes, 0, bytes.Length);
                    stream.Flush(true);
                }
                pendingFallback.Clear();
            }
            catch (Exception writeError) when (
                writeError is IOException ||
                writeError is UnauthorizedAccessException ||
                writeError is System.Security.SecurityException)
            {
                RuntimeDiagnosticOutbox.DescribeError(
                    writeError,
                    out var recoveryCauses,
                    out var recoveryStack);
                var recovery = new SortedDictionary<string, object>(
                    StringComparer.Ordinal)
                {
                    ["code"] =
                        "diagnostic_independent_fallback_checkpoint_failed",
                    ["observed_at"] = DateTimeOffset.UtcNow.ToString("O"),
                    ["causes"] = recoveryCauses,
                    ["stack"] = recoveryStack,
                    ["original_fallback_sha256"] =
                        RuntimeDiagnosticOutbox.Hash(
                            Encoding.UTF8.GetBytes(fallbackText)),
                    ["stage"] = "independent_fallback",
                    ["result"] = "pending_in_memory"
                };
                // On an I/O, access or security failure, the entry stays in memory and only this
                // recovery note, carrying the entry's hash, is traced.
                Trace.TraceError(
                    RuntimeDiagnosticOutbox.Canonical(recovery));
            }
        }
        // Raised after the lock is released, so handlers do not run while sync is held.
        Fallback?.Invoke(code, error);
    }

    public void SetOwnerReader(
        Func<RuntimeDiagnosticOwner> reader) => ownerReader = reader;

    /// <summary>
    /// A captured scope owner wins over the live reader.
    /// </summary>
    private RuntimeDiagnosticOwner ReadOwner()
    {
        return operationOwner.Value ?? ReadCurrentOwner();
    }

    /// <summary>
    /// Returns an empty owner when no reader is set or the reader throws, and records the throw; a
    /// null returned by the reader passes through unchanged.
    /// </summary>
    private RuntimeDiagnosticOwner ReadCurrentOwner()
    {
        if (ownerReader is null)
        {
            return new RuntimeDiagnosticOwner();
        }
        try
        {
            return ownerReader();
        }
        catch (Exception error)
        {
            RecordFallback("diagnostic_owner_read_failed", error);
            return new RuntimeDiagnosticOwner();
        }
    }

    /// <summary>
    /// Copies the current owner into a new instance for the async flow and returns a scope that
    /// restores the previous value when disposed, so nested captures unwind in order; a second
    /// Dispose does nothing.
    /// </summary>
    public IDisposable CaptureOperationOwner()
    {
        var previous = operationOwner.Value;
        var current = ReadCurrentOwner()
            ?? new RuntimeDiagnosticOwner();
        operationOwner.Value = new RuntimeDiagnosticOwner
        {
            UserId = current.UserId,
            MerchantId = current.MerchantId,
            CredentialRevision = current.CredentialRevision
        };
        return new OwnerScope(() => operationOwner.Value = previous);
    }

    private sealed class OwnerScope : IDisposable
    {
        private Action restore;

        public OwnerScope(Action restore)
        {
            this.restore = restore;
        }

        public void Dispose()
        {
            var action = Interlocked.Exchange(ref restore, null);
            action?.Invoke();
        }
    }

    /// <summary>
    /// Uses the live owner from the reader, not a captured scope owner.
    /// </summary>
    public Task FlushAsync(
        MerchantApiClient api,
        CancellationToken cancellationToken) => outbox.FlushAsync(
        api, ReadCurrentOwner(), cancellationToken);

    /// <summary>
    /// The outbox is built with RecordFallback, which writes to path + .fallback, and it must exist
    /// before RestoreFallback replays snapshots into it. Each log source is handed over separately,
    /// so one failure is recorded without skipping the others.
    /// </summary>
    public DiagnosticStore(string path)
    {
        this.path = path ?? throw new ArgumentNullException(nameof(path));
        outbox = new RuntimeDiagnosticOutbox(
            path + ".outbox",
            RecordFallback);
        RestoreFallback();
        foreach (var source in new[] { path, path + ".1", path + ".2" })
        {
            try
            {
                outbox.PreserveLegacySource(source);
            }
            catch (Exception exception)
            {
                RecordFallback(
                    "diagnostic_legacy_source_migration_failed",
                    exception);
            }
        }
    }

    private void RestoreFallback()
    {
        if (!File.Exists(path + ".fallback"))
        {
            return;
        }
        // Failures are recorded only after the file is closed: the reader opens it with
        // FileShare.Read, which would block RecordFallback from opening it for append.
        var failures = new List<Exception>();
        try
        {
            using (var fallback = new FileStream(
                path + ".fallback",
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read))
            using (var reader = new StreamReader(
                fallback,
                new UTF8Encoding(false, true)))
            {
                string line;
                // The decoder throws on invalid UTF-8 from ReadLine, outside the per-line try, so
                // a bad byte ends the read and lands in the outer catch.
                while ((line = reader.ReadLine()) is not null)
                {
                    try
                    {
                        var snapshot = JsonCodec
                            .Deserialize<DiagnosticFallbackSnapshot>(
                                Encoding.UTF8.GetBytes(line));
                        if (snapshot.Snapshot is not null)
                        {
                            outbox.RestoreSnapshot(
                                snapshot.Snapshot,
                                snapshot.Checksum);
                        }
                    }
                    catch (Exception error)
                    {
                        failures.Add(error);
                    }
                }
            }
        }
        catch (Exception exception)
        {
            failures.Add(exception);
        }
        foreach (var failure in failures)
        {
            RecordFallback(
                "diagnostic_fallback_recovery_failed",
                failure);
        }
    }

    public string Path => path;

    public bool Record(
        string safeCode,
        int httpStatus = 0,
        long orderId = 0,
        string correlation = null,
        int count = 0,
        Exception error = null)
    {
        // The outbox receives the raw arguments and the current owner; only the local record below
        // is clamped and fingerprinted.
        outbox.Capture(
            ReadOwner(),
            safeCode,
            error,
            correlation,
            false,
            orderId,
            httpStatus,
            count);
        // Out-of-range values become defaults that are then omitted: status 42 or 600 becomes 0, a
        // non-positive order id or count becomes 0, and a blank correlation becomes null.
        var record = new DiagnosticRecord
        {
            AtUtc = DateTimeOffset.UtcNow.UtcDateTime.ToString("O"),
            Code = Redaction.SafeCode(safeCode),
            HttpStatus = httpStatus is >= 100 and <= 599 ? httpStatus : 0,
            OrderId = orderId > 0 ? orderId : 0,
            Correlation = string.IsNullOrWhiteSpace(correlation)
                ? null
                : Redaction.Fingerprint(correlation),
            Count = count > 0 ? count : 0
        };
        // Returns true when the line was appended, and false after an I/O, access or security
        // failure, which is recorded; other exceptions propagate.
        try
        {
            var line = JsonCodec.SerializeToString(record) + Environment.NewLine;
            lock (sync)
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
                RotateIfNeeded(Encoding.UTF8.GetByteCount(line));
                File.AppendAllText(path, line, new UTF8Encoding(false));
            }
            return true;
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or System.Security.SecurityException)
        {
            RecordFallback("diagnostic_local_log_write_failed", exception);
            return false;
        }
    }

    /// <summary>
    /// Rotates when the active file plus the incoming line would pass the limit, e.g. 1,048,500
    /// bytes plus 100 gives 1,048,600 &gt; 1,048,576. The steps run oldest first so each File.Move
    /// target is free: .2 is handed to the outbox and deleted, .1 becomes .2, and the active file
    /// becomes .1. The next append then creates a new file.
    /// </summary>
    private void RotateIfNeeded(int incomingBytes)
    {
        if (!File.Exists(path) || new FileInfo(path).Length + incomingBytes <= MaximumLogBytes)
        {
            return;
        }
        var oldest = path + ".2";
        var rotated = path + ".1";
        if (File.Exists(oldest))
        {
            outbox.PreserveLegacySource(oldest);
            File.Delete(oldest);
        }
        if (File.Exists(rotated))
        {
            File.Move(rotated, oldest);
        }
        File.Move(path, rotated);
    }
}
