/*
 * Keeps runtime error diagnostics in a local outbox of JSON checkpoint files and sends them to the
 * merchant API one at a time. Capture turns an exception into a canonical, sorted-key JSON payload
 * with a SHA-256 hash. It splits oversized reports into child parts listed on a parent manifest
 * and saves every entry under the shared lock, keeping failed saves in an in-memory map.
 * FlushAsync later persists that map, applies a persisted rate budget and an occasional schema
 * probe, scans checkpoint files from a rotating cursor, and makes at most one send attempt per
 * call, moving the entry through wait, conflict or confirmed states. Confirmed entries are copied
 * to a receipts folder and their checkpoint deleted; RestoreSnapshot re-imports an entry from a
 * checksummed snapshot after checking it against that stored state.
 */
using EvviRa.MerchantTerminal.Networking;
using EvviRa.MerchantTerminal.Persistence;
using EvviRa.MerchantTerminal.Printing;
using EvviRa.MerchantTerminal.Serialization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.Serialization;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace EvviRa.MerchantTerminal.Diagnostics
{
    /// <summary>
    /// Owns the outbox directory, the writer lease and the unsaved map. gate serializes file writes
    /// and map changes, and deliveryGate lets only one flush run at a time.
    /// </summary>
    public sealed class RuntimeDiagnosticOutbox : IDisposable
    {
        /// <summary>
        /// Accepts 1 to 128 characters drawn from letters, digits, underscore, dot, colon and
        /// hyphen; Label returns its default for anything else, including null.
        /// </summary>
        private static readonly Regex SafeLabel = new Regex(@"^[A-Za-z0-9_.:-]{1,128}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Guards unsaved, writerLease and the save and cleanup sequences. Monitor locks are
        /// re-entrant, so Save can call AcquireWriter, which locks again, while gate is already
        /// held.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// FlushAsync waits on it with a zero timeout, so a second concurrent flush returns at once
        /// instead of queuing behind the first.
        /// </summary>
        private readonly SemaphoreSlim deliveryGate = new SemaphoreSlim(1, 1);
        private readonly string directory;
        private readonly Action<string, Exception> fallback;
        /// <summary>
        /// Entries whose checkpoint save failed, keyed by event id; FlushCoreAsync saves them again
        /// before it scans the files.
        /// </summary>
        private readonly Dictionary<string, RuntimeDiagnosticEntry> unsaved = new Dictionary<string, RuntimeDiagnosticEntry>();
        /// <summary>
        /// Opened with FileShare.None on the first write, so any other open of the same
        /// writer.lease fails while this instance holds it; Dispose releases it.
        /// </summary>
        private FileStream writerLease;
        /// <summary>
        /// Full path of the last checkpoint file visited; the next pass starts with files ordered
        /// after it, so a batch of 200 does not always begin with the same files.
        /// </summary>
        private string cursor = "";

        /// <summary>
        /// Releases only the lease, under gate; a later Save reopens it through AcquireWriter.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                if (writerLease != null) writerLease.Dispose();
                writerLease = null;
            }
        }

        /// <summary>
        /// The directory is resolved to an absolute path once, and every entry, receipt, legacy and
        /// lease path is built from it. fallback is required because failure reports go through it.
        /// </summary>
        public RuntimeDiagnosticOutbox(string directory, Action<string, Exception> fallback)
        {
            this.directory = Path.GetFullPath(directory);
            this.fallback = fallback ?? throw new ArgumentNullException(nameof(fallback));
        }

        /// <summary>
        /// Lowercase hex SHA-256, 64 characters long. It serves as the payload integrity hash, the
        /// snapshot checksum and the legacy copy's file name.
        /// </summary>
        public static string Hash(byte[] bytes)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// Returns value only when it matches SafeLabel, otherwise the supplied default.
        /// </summary>
        private static string Label(string value, string missing)
        {
            return value != null && SafeLabel.IsMatch(value) ? value : missing;
        }

        /// <summary>
        /// Flattens an exception tree into cause records and formatted stack frames. The first
        /// cause added gets relation original and later ones inner. Worker-reported exceptions
        /// contribute their stored evidence instead of a stack from this process. A null error
        /// yields one placeholder cause and no frames.
        /// </summary>
        public static void DescribeError(
            Exception error,
            out List<object> causes,
            out List<object> frames)
        {
            causes = new List<object>();
            frames = new List<object>();
            if (error == null)
            {
                causes.Add(new SortedDictionary<string, object>(StringComparer.Ordinal)
                {
                    ["type"] = "DiagnosticSignal",
                    ["kind"] = "original_cause_unavailable"
                });
                return;
            }
            // Breadth-first walk with a seen set, so an exception instance reached through two
            // paths is described only once.
            HashSet<Exception> seen = new HashSet<Exception>();
            Queue<Exception> queue = new Queue<Exception>();
            queue.Enqueue(error);
            while (queue.Count > 0)
            {
                Exception current = queue.Dequeue();
                if (!seen.Add(current))
                {
                    continue;
                }
                // Worker exceptions add their own causes and frames through AppendTo; their inner
                // exceptions are not queued.
                if (current is RuntimeDiagnosticReportedException worker)
                {
                    causes.Add(new SortedDictionary<string, object>(StringComparer.Ordinal)
                    {
                        ["type"] = "PrinterWorkerReportedException",
                        ["kind"] = "worker_request_" + worker.RequestId,
                        ["relation"] = causes.Count == 0 ? "original" : "inner"
                    });
                    worker.Evidence.AppendTo(causes, frames);
                }
                else
                {
                    // Nested type separators become dots and any character outside the allowed set
                    // becomes '_', e.g. My.Outer+Inner becomes My.Outer.Inner and a generic
                    // backtick becomes '_'.
                    string type = Regex.Replace(current.GetType().FullName.Replace('+', '.'), "[^A-Za-z0-9_.$<>-]", "_");
                    SortedDictionary<string, object> cause = new SortedDictionary<string, object>(StringComparer.Ordinal)
                    {
                        ["type"] = type,
                        ["relation"] = causes.Count == 0 ? "original" : "inner"
                    };
                    if (current is ApiException api)
                    {
                        // API errors record their redacted code with hyphens turned into
                        // underscores, plus a kind built from HTTP status and API code, e.g.
                        // status 409 with API code 40901 gives http_409_api_40901.
                        cause["code"] = Redaction.SafeCode(api.SafeCode).Replace('-', '_');
                        cause["kind"] = "http_" + ((int)api.StatusCode).ToString(CultureInfo.InvariantCulture) +
                            "_api_" + api.ApiCode.ToString(CultureInfo.InvariantCulture);
                    }
                    // Invalid receipt errors add a code only when a non-blank one is present.
                    if (current is InvalidReceiptException invalidReceipt &&
                        !string.IsNullOrWhiteSpace(invalidReceipt.SafeCode))
                    {
                        cause["code"] = Redaction.SafeCode(invalidReceipt.SafeCode).Replace('-', '_');
                    }
                    // When the exception maps to a typed kind but its own type is a subclass of
                    // typedType, the cause is marked as a Win32 or HRESULT subtype and a second
                    // typed_base cause carries the base type and kind.
                    string typedKind = RuntimeDiagnosticExceptionEvidence.TypedKind(current, out string typedType);
                    if (typedKind != null)
                    {
                        cause["kind"] = type == typedType
                            ? typedKind
                            : typedType == "System.ComponentModel.Win32Exception"
                                ? "typed_win32_subtype"
                                : "typed_hresult_subtype";
                    }
                    causes.Add(cause);
                    // Added after the main cause so it follows that cause in the list and never
                    // takes the original relation.
                    if (typedKind != null && type != typedType)
                    {
                        causes.Add(new SortedDictionary<string, object>(StringComparer.Ordinal)
                        {
                            ["type"] = typedType,
                            ["kind"] = typedKind,
                            ["relation"] = "typed_base"
                        });
                    }
                    // Frames are read with file information and formatted as
                    // windows:file#method:line. The declaring type name stands in when no file is
                    // known; a missing line number becomes 0, and Math.Max clamps any negative
                    // value to 0.
                    StackTrace stackTrace = new StackTrace(current, true);
                    foreach (StackFrame sf in stackTrace.GetFrames() ?? new StackFrame[0])
                    {
                        MethodBase methodBase = sf.GetMethod();
                        // Frames without a method cannot be named and are skipped.
                        if (methodBase == null)
                        {
                            continue;
                        }
                        string physicalFile = Path.GetFileName(sf.GetFileName());
                        if (string.IsNullOrEmpty(physicalFile))
                        {
                            physicalFile = methodBase.DeclaringType == null ? "unknown" : methodBase.DeclaringType.Name;
                        }
                        string safeFile = Regex.Replace(physicalFile, "[^A-Za-z0-9_.$<>-]", "_");
                        string method = Regex.Replace(methodBase.Name, "[^A-Za-z0-9_.$<>-]", "_");
                        string fileLine = Math.Max(0, sf.GetFileLineNumber()).ToString(CultureInfo.InvariantCulture);
                        frames.Add("windows:" + safeFile + "#" + method + ":" + fileLine);
                    }
                    // AggregateException.InnerException is the first item of InnerExceptions, so
                    // only the list is followed for aggregates; other exceptions queue their
                    // single inner exception.
                    if (current is AggregateException aggregate)
                    {
                        foreach (Exception child in aggregate.InnerExceptions)
                        {
                            queue.Enqueue(child);
                        }
                    }
                    else if (current.InnerException != null)
                    {
                        queue.Enqueue(current.InnerException);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the payload for one occurrence, saves it and any parts as checkpoints and returns
        /// the parent entry without any network work. With no owner or no user id the source is
        /// unknown, and the entry is saved as source_unknown and never split. User id 0 gives
        /// anonymous_confirmed; any other id gives known. The merchant id is kept only for a
        /// positive user id.
        /// </summary>
        public RuntimeDiagnosticEntry Capture(RuntimeDiagnosticOwner owner, string code, Exception error, string correlation = null,
            bool deliveryEvidence = false,
            long orderId = 0,
            int httpStatus = 0,
            int occurrenceCount = 0)
        {
            // The D-format GUID is both the event id and the checkpoint file name; RestoreSnapshot
            // and ValidateMultipart reject ids in any other format.
            string eventId = Guid.NewGuid().ToString();
            bool known = owner != null && owner.UserId.HasValue;
            long? source = known ? owner.UserId : null;
            long? merchant = source.HasValue && source.Value > 0 ? owner.MerchantId : null;
            DescribeError(error, out List<object> causes, out List<object> stack);
            // Canonical turns this map into the stored body and PayloadHash. A correlation already
            // in win_event_ form or shaped as a lowercase version-4 GUID is kept as is. Any other
            // non-blank value is replaced by win_ plus its Redaction fingerprint, and a blank one
            // becomes null.
            SortedDictionary<string, object> payload = new SortedDictionary<string, object>(StringComparer.Ordinal)
            {
                ["diagnostic_schema"] = "client_runtime_v1",
                ["event_id"] = eventId,
                ["observed_at"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                ["client_platform"] = "windows",
                ["client_version"] = typeof(RuntimeDiagnosticOutbox).Assembly.GetName().Version.ToString(),
                ["source_state"] = source.HasValue ? (source.Value == 0 ? "anonymous_confirmed" : "known") : "unknown",
                ["source_user_id"] = source,
                ["observed_merchant_id"] = merchant,
                ["operation"] = Redaction.SafeCode(code).Replace('-', '_'),
                ["page"] = "terminal",
                ["code"] = Redaction.SafeCode(code).Replace('-', '_'),
                ["outcome"] = error == null ? "unknown" : "failed",
                ["correlation_id"] = string.IsNullOrWhiteSpace(correlation) ? null :
                    correlation.StartsWith("win_event_", StringComparison.Ordinal) ||
                    Regex.IsMatch(correlation, "^[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$")
                        ? correlation : "win_" + Redaction.Fingerprint(correlation),
                ["causes"] = causes,
                ["stack"] = stack
            };
            // Context holds only a positive order id, an HTTP status from 100 to 599 and a
            // positive occurrence count; with none of them the context key is left out, e.g.
            // orderId 0 and httpStatus 0 add nothing.
            SortedDictionary<string, object> context = new SortedDictionary<string, object>(StringComparer.Ordinal);
            if (orderId > 0) context["order_id"] = orderId;
            if (httpStatus >= 100 && httpStatus <= 599) context["http_status"] = httpStatus;
            if (occurrenceCount > 0) context["occurrence_count"] = occurrenceCount;
            if (context.Count > 0) payload["context"] = context;
            string body = Canonical(payload);
            // Size is measured on the full body before any split. Over 61440 UTF-8 bytes halves
            // the page sizes to 32 causes and 100 frames and forces a split. Otherwise a split
            // happens only with more than 64 causes or 200 frames. ValidateMultipart recomputes
            // these values from the stored payload, so both places must change together.
            bool exceedsBeforeTrim = Encoding.UTF8.GetByteCount(body) > 61440;
            int causePageSize = exceedsBeforeTrim ? 32 : 64;
            int stackPageSize = exceedsBeforeTrim ? 100 : 200;
            bool multipart = causes.Count > 64 || stack.Count > 200 || exceedsBeforeTrim;
            // The parent keeps the complete payload. Its state is source_unknown for an unknown
            // owner, multipart_source when split, and pending otherwise.
            RuntimeDiagnosticEntry parent = new RuntimeDiagnosticEntry
            {
                EventId = eventId,
                SourceUserId = source,
                MerchantId = merchant,
                Payload = body,
                PayloadHash = Hash(Encoding.UTF8.GetBytes(body)),
                State = !known ? "source_unknown" : (multipart ? "multipart_source" : "pending"),
                DeliveryEvidence = deliveryEvidence
            };
            List<RuntimeDiagnosticEntry> entries = new List<RuntimeDiagnosticEntry> { parent };
            if (known && multipart)
            {
                parent.Parts = new List<string>();
                parent.PartPayloads = new Dictionary<string, string>();
                parent.PartReceipts = new Dictionary<string, RuntimeDiagnosticReceipt>();
                // Part count is the larger of the cause and stack page counts, each rounded up.
                // For 70 causes and 150 frames in a small body that is max(2, 1) = 2: part 0
                // carries causes 0 to 63 with all 150 frames, and part 1 carries causes 64 to 69
                // with no frames.
                int count = Math.Max((causes.Count + causePageSize - 1) / causePageSize, (stack.Count + stackPageSize - 1) / stackPageSize);
                for (int i = 0; i < count; i++)
                {
                    string id = Guid.NewGuid().ToString();
                    // Each part starts as a copy of every shared field of the full payload. It
                    // then gets its own id, incident_id pointing to the parent, a win_event_
                    // correlation built from the parent id without hyphens, its index and count,
                    // and its page of causes and frames.
                    SortedDictionary<string, object> part = new SortedDictionary<string, object>(payload, StringComparer.Ordinal);
                    part["event_id"] = id;
                    part["correlation_id"] = "win_event_" + eventId.Replace("-", "");
                    part["incident_id"] = eventId;
                    part["part_index"] = i;
                    part["part_count"] = count;
                    // A part past the last cause page repeats the first cause, e.g. 10 causes with
                    // 450 frames give 3 parts, and parts 1 and 2 both carry cause 0. A non-null
                    // error always yields at least one cause, so every part has one.
                    part["causes"] = i * causePageSize < causes.Count
                        ? causes.Skip(i * causePageSize).Take(causePageSize).ToList()
                        : causes.Take(1).ToList();
                    part["stack"] = stack.Skip(i * stackPageSize).Take(stackPageSize).ToList();
                    string partBody = Canonical(part);
                    entries.Add(new RuntimeDiagnosticEntry
                    {
                        EventId = id,
                        SourceUserId = source,
                        MerchantId = merchant,
                        Payload = partBody,
                        PayloadHash = Hash(Encoding.UTF8.GetBytes(partBody)),
                        State = "pending",
                        ParentEventId = eventId,
                        DeliveryEvidence = deliveryEvidence
                    });
                    // Part ids are kept in index order together with each body, which lets
                    // RecoverParts recreate a missing part file and ValidateMultipart check each
                    // page.
                    parent.Parts.Add(id);
                    parent.PartPayloads.Add(id, partBody);
                }
            }
            // Each entry goes into unsaved before its save and leaves only after success. A failed
            // save therefore stays there for the next flush to persist; the failure is reported
            // through fallback and Capture still returns the parent.
            lock (gate)
            {
                foreach (RuntimeDiagnosticEntry entry in entries)
                {
                    unsaved[entry.EventId] = entry;
                    try
                    {
                        Save(entry);
                        unsaved.Remove(entry.EventId);
                    }
                    catch (Exception saveError)
                    {
                        fallback("diagnostic_occurrence_checkpoint_failed",
                            new RuntimeDiagnosticCheckpointException(entry, saveError));
                    }
                }
            }
            return parent;
        }

        /// <summary>
        /// Writes the limited value set used in payloads as compact JSON: null, strings,
        /// string-keyed maps, object lists, int, long and bool. Maps are checked before lists, and
        /// any other type, such as a double, throws ArgumentException.
        /// </summary>
        public static string Canonical(object value)
        {
            if (value == null) return "null";
            if (value is string s)
            {
                StringBuilder b = new StringBuilder("\"");
                foreach (char c in s)
                {
                    switch (c)
                    {
                        case '"': b.Append("\\\""); break;
                        case '\\': b.Append("\\\\"); break;
                        case '\n': b.Append("\\n"); break;
                        case '\r': b.Append("\\r"); break;
                        case '\t': b.Append("\\t"); break;
                        case '\b': b.Append("\\b"); break;
                        case '\f': b.Append("\\f"); break;
                        default:
                            // Remaining control characters below 0x20 and the separators U+2028
                            // and U+2029 become a backslash-u escape with four lowercase hex
                            // digits, e.g. char 0x01 becomes backslash-u0001. Everything else,
                            // including non-ASCII text, is written unchanged.
                            if (c < 0x20 || c == '\u2028' || c == '\u2029') b.Append("\\u" + ((int)c).ToString("x4", CultureInfo.InvariantCulture));
                            else b.Append(c);
                            break;
                    }
                }
                return b.Append('"').ToString();
            }
            // Keys are re-sorted ordinally here, so any dictionary type produces the same text for
            // the same content.
            if (value is IDictionary<string, object> map) return "{" + string.Join(",", map.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => Canonical(p.Key) + ":" + Canonical(p.Value))) + "}";
            if (value is IEnumerable<object> list) return "[" + string.Join(",", list.Select(Canonical)) + "]";
            // Only int and long count as numbers, written in invariant culture. A long? with a
            // value boxes as long, and a null one reaches the first check and prints null.
            if (value is long || value is int) return Convert.ToString(value, CultureInfo.InvariantCulture);
            if (value is bool boolean) return boolean ? "true" : "false";
            throw new ArgumentException("Unsupported canonical diagnostic value.");
        }

        private string EntryPath(string id) { return Path.Combine(directory, id + ".json"); }

        /// <summary>
        /// Creates the directory and opens writer.lease exclusively on first use. An IOException
        /// here propagates to whichever caller is saving.
        /// </summary>
        private void AcquireWriter()
        {
            lock (gate)
            {
                if (writerLease != null) return;
                Directory.CreateDirectory(directory);
                writerLease = new FileStream(Path.Combine(directory, "writer.lease"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
        }

        /// <summary>
        /// Every checkpoint write passes through here, so the lease is held before any entry file
        /// is written.
        /// </summary>
        private void Save(RuntimeDiagnosticEntry entry)
        {
            AcquireWriter();
            new AtomicJsonStore<RuntimeDiagnosticEntry>(EntryPath(entry.EventId)).Save(entry);
        }

        /// <summary>
        /// Re-imports one entry from a snapshot string and throws StateIntegrityException on any
        /// mismatch before it touches disk. The checks run in order: snapshot checksum, event id
        /// format and payload hash, the payload's own id, user and merchant against the entry, the
        /// multipart manifest when the entry is or was split, and any receipt. Then, under gate,
        /// stored state may take precedence over the snapshot.
        /// </summary>
        public void RestoreSnapshot(string snapshot, string checksum)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(snapshot);
            if (Hash(bytes) != checksum) throw new StateIntegrityException("Fallback snapshot checksum conflicts.");
            RuntimeDiagnosticEntry source = JsonCodec.Deserialize<RuntimeDiagnosticEntry>(bytes);
            if (source == null || !Guid.TryParseExact(source.EventId, "D", out _) ||
                source.Payload == null || Hash(Encoding.UTF8.GetBytes(source.Payload)) != source.PayloadHash)
            {
                throw new StateIntegrityException("Fallback source binding is invalid.");
            }
            RuntimeDiagnosticWire wire = JsonCodec.Deserialize<RuntimeDiagnosticWire>(Encoding.UTF8.GetBytes(source.Payload));
            if (wire.EventId != source.EventId || wire.User != source.SourceUserId || wire.Merchant != source.MerchantId)
            {
                throw new StateIntegrityException("Fallback original owner conflicts.");
            }
            // Any part list or multipart state triggers full manifest validation, so a snapshot
            // cannot claim a split without a consistent part list.
            if (source.Parts != null || source.State == "multipart_source" || source.State == "confirmed_multipart")
            {
                ValidateMultipart(source);
            }
            if (source.Receipt != null && !RuntimeDiagnosticValidator.HasExactReceipt(source))
            {
                throw new StateIntegrityException("Fallback receipt is not exact.");
            }
            lock (gate)
            {
                AcquireWriter();
                string receiptPath = Path.Combine(directory, "receipts", source.EventId + ".receipt");
                // A receipt file or its .bak sibling means the occurrence is settled. A matching
                // snapshot is dropped; a conflicting one makes the restore fail.
                if (File.Exists(receiptPath) || File.Exists(receiptPath + ".bak"))
                {
                    RuntimeDiagnosticEntry existing = new AtomicJsonStore<RuntimeDiagnosticEntry>(receiptPath).LoadOrCreate();
                    if (!SameSource(existing, source) || !RuntimeDiagnosticValidator.HasExactReceipt(existing))
                        throw new StateIntegrityException("Fallback settlement proof conflicts.");
                    return;
                }
                string path = EntryPath(source.EventId);
                // An existing checkpoint must be the same occurrence with the same part manifest.
                // The snapshot replaces it only when the snapshot adds something, as decided
                // below.
                if (File.Exists(path) || File.Exists(path + ".bak"))
                {
                    RuntimeDiagnosticEntry existing = new AtomicJsonStore<RuntimeDiagnosticEntry>(path).LoadOrCreate();
                    if (!SameSource(existing, source) || !SameManifest(existing, source)) throw new StateIntegrityException("Fallback occurrence identity conflicts.");
                    if (existing.Receipt != null)
                    {
                        if (!RuntimeDiagnosticValidator.HasExactReceipt(existing)) throw new StateIntegrityException("Existing fallback receipt conflicts.");
                        return;
                    }
                    // SameManifest has already made the part lists equal, so this keeps a split
                    // checkpoint that holds more part receipts than a receipt-less snapshot, e.g.
                    // existing 2 against snapshot 1.
                    if (source.Receipt == null && existing.Parts != null &&
                        (source.Parts == null ||
                        (existing.PartReceipts != null &&
                        existing.PartReceipts.Count > (source.PartReceipts == null ? 0 : source.PartReceipts.Count))))
                    {
                        return;
                    }
                    // An unsplit snapshot without a receipt wins only with strictly more attempts,
                    // e.g. 3 over 2; an equal count keeps the file.
                    if (source.Receipt == null && source.Attempts <= existing.Attempts && source.Parts == null) return;
                }
                Save(source);
                // A restored receipt settles the entry at once: Cleanup writes the receipt file
                // and deletes the checkpoint.
                if (source.Receipt != null) Cleanup(EntryPath(source.EventId), source);
            }
        }

        /// <summary>
        /// Identity check used on restore: event id, owner, exact payload text and hash, and parent
        /// link. State, attempts and receipts are not compared.
        /// </summary>
        private static bool SameSource(RuntimeDiagnosticEntry left, RuntimeDiagnosticEntry right)
        {
            return left.EventId == right.EventId && left.SourceUserId == right.SourceUserId &&
                left.MerchantId == right.MerchantId && left.Payload == right.Payload &&
                left.PayloadHash == right.PayloadHash && left.ParentEventId == right.ParentEventId;
        }

        /// <summary>
        /// Reports a delivery problem through fallback. Unless the entry is itself delivery
        /// evidence, it also captures a new diagnostic with the same owner, correlated as
        /// win_event_ plus the entry id without hyphens. That new entry is flagged as evidence, so
        /// failures while delivering it spawn no further diagnostics.
        /// </summary>
        private void DeliveryFailure(RuntimeDiagnosticEntry entry, Exception error, string stage)
        {
            if (!entry.DeliveryEvidence)
                Capture(new RuntimeDiagnosticOwner {
                    UserId = entry.SourceUserId, MerchantId = entry.MerchantId
                }, "diagnostic_delivery_" + stage, error, "win_event_" + entry.EventId.Replace("-", ""), true, 0, 0, 0);
            fallback("diagnostic_delivery_" + stage, new RuntimeDiagnosticCheckpointException(entry, error));
        }

        /// <summary>
        /// Copies a legacy log into legacy under its content hash with write-through, re-hashes the
        /// copy to verify it, then writes a manifest marking it quarantined with an unknown source.
        /// Identical content maps to the same name, so a repeat call reuses the existing copy; a
        /// missing source path does nothing.
        /// </summary>
        public void PreserveLegacySource(string path)
        {
            if (!File.Exists(path)) return;
            Directory.CreateDirectory(Path.Combine(directory, "legacy"));
            byte[] bytes = File.ReadAllBytes(path);
            string hash = Hash(bytes);
            string destination = Path.Combine(directory, "legacy", hash + ".log");
            if (!File.Exists(destination))
            {
                using (FileStream output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough))
                {
                    output.Write(bytes, 0, bytes.Length);
                    output.Flush(true);
                }
            }
            if (Hash(File.ReadAllBytes(destination)) != hash) throw new StateIntegrityException("Legacy diagnostic snapshot verification failed.");
            new AtomicJsonStore<LegacyDiagnosticSource>(destination + ".manifest").Save(new LegacyDiagnosticSource
            {
                SourceName = Path.GetFileName(path), Sha256 = hash, Bytes = bytes.Length, State = "quarantined", SourceState = "unknown"
            });
        }

        /// <summary>
        /// If another flush holds deliveryGate, this call returns at once. Cancellation requested
        /// through this token is rethrown; every other failure, including a cancellation from
        /// elsewhere, goes to fallback. The gate is released in finally either way.
        /// </summary>
        public async Task FlushAsync(MerchantApiClient api, RuntimeDiagnosticOwner current, CancellationToken cancellationToken)
        {
            if (!await deliveryGate.WaitAsync(0, cancellationToken).ConfigureAwait(false)) return;
            try { await FlushCoreAsync(api, current, cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
            catch (Exception error) { fallback("diagnostic_delivery_recovery_failed", error); }
            finally { deliveryGate.Release(); }
        }

        /// <summary>
        /// One delivery pass. It persists unsaved entries, applies the budget and an occasional
        /// schema probe, then walks up to 200 checkpoint files. Receipted entries are cleaned up,
        /// split parents are reconciled, ineligible entries are skipped, and the first entry that
        /// passes every check is sent. The method returns after that single attempt, whatever its
        /// outcome.
        /// </summary>
        private async Task FlushCoreAsync(MerchantApiClient api, RuntimeDiagnosticOwner current, CancellationToken cancellationToken)
        {
            AcquireWriter();
            lock (gate)
            {
                // ToArray copies the values, so removing from unsaved inside the loop is allowed.
                // A save that fails here throws out of the pass, and the entry stays for the next
                // one.
                foreach (RuntimeDiagnosticEntry entry in unsaved.Values.ToArray())
                {
                    Save(entry);
                    unsaved.Remove(entry.EventId);
                }
            }
            if (!Directory.Exists(directory)) return;
            // The budget file does not match the *.json scan and persists across passes: NextAt
            // spaces sends and ProbeAt spaces capability probes.
            AtomicJsonStore<RuntimeDiagnosticBudget> budgetStore = new AtomicJsonStore<RuntimeDiagnosticBudget>(Path.Combine(directory, "budget.checkpoint"));
            RuntimeDiagnosticBudget budget = budgetStore.LoadOrCreate();
            DateTimeOffset now = DateTimeOffset.UtcNow;
            if (now < budget.NextAt) return;
            // ProbeAt moves one minute ahead and is saved before the call, so a failed probe is
            // not repeated on every pass. A successful probe stores the receiver's
            // client_runtime_v1 revision, which the contract_rejected checks below use.
            if (now >= budget.ProbeAt)
            {
                budget.ProbeAt = now.AddMinutes(1);
                budgetStore.Save(budget);
                try
                {
                    RuntimeDiagnosticCapabilities capabilities = await api.GetRuntimeDiagnosticCapabilitiesAsync(cancellationToken).ConfigureAwait(false);
                    if (capabilities.Schemas == null || !capabilities.Schemas.TryGetValue("client_runtime_v1", out RuntimeDiagnosticSchemaCapability schema) ||
                        schema == null || string.IsNullOrEmpty(schema.Revision)) throw new SerializationException("Runtime schema capability is missing.");
                    budget.ReceiverRevision = schema.Revision;
                    budgetStore.Save(budget);
                }
                catch (Exception error) when (!(error is OperationCanceledException) || !cancellationToken.IsCancellationRequested)
                {
                    fallback("diagnostic_capability_probe_failed", error);
                }
            }
            // Files are sorted ordinally and rotated so those after the cursor come first,
            // followed by the rest from the start, e.g. files a, b, c with cursor b visit c, a, b.
            string[] files = Directory.EnumerateFiles(directory, "*.json").OrderBy(p => p, StringComparer.Ordinal).ToArray();
            foreach (string path in files.Where(p => string.CompareOrdinal(p, cursor) > 0).Concat(files.Where(p => string.CompareOrdinal(p, cursor) <= 0)).Take(200).ToArray())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The cursor advances before loading, so an unreadable file does not lead the next
                // pass.
                cursor = path;
                RuntimeDiagnosticEntry entry;
                try { entry = new AtomicJsonStore<RuntimeDiagnosticEntry>(path).LoadOrCreate(); }
                catch (Exception error)
                {
                    fallback("diagnostic_checkpoint_unreadable", error);
                    continue;
                }
                // An entry with a matching receipt only needs cleanup. A receipt that no longer
                // matches marks the entry conflict once and reports it, and later passes do not
                // report it again.
                if (entry.Receipt != null)
                {
                    if (RuntimeDiagnosticValidator.HasExactReceipt(entry)) Cleanup(path, entry);
                    else if (entry.State != "conflict")
                    {
                        entry.State = "conflict";
                        entry.LastFailure = "receipt_checkpoint_conflict";
                        Save(entry);
                        DeliveryFailure(entry, new StateIntegrityException("Diagnostic receipt binding changed."), "receipt_conflict");
                    }
                    continue;
                }
                // Split parents are never sent themselves; RecoverParts gathers part receipts and
                // recreates missing part files.
                if (entry.State == "multipart_source" || entry.State == "confirmed_multipart")
                {
                    RecoverParts(entry);
                    continue;
                }
                // Entries with an unknown source or in conflict are never sent. Entries of a
                // positive user id go out only while that user is current; non-positive ids go out
                // with any owner or none.
                if (!entry.SourceUserId.HasValue || entry.State == "conflict") continue;
                if (entry.SourceUserId.Value > 0 && (current == null || current.UserId != entry.SourceUserId)) continue;
                // Auth and scope waits retry only once the current credential revision differs
                // from the one recorded when the wait began.
                if ((entry.State == "auth_wait" || entry.State == "scope_wait") && entry.CredentialRevision == (current == null ? null : current.CredentialRevision))
                    continue;
                // A contract_rejected entry is retried only when the receiver revision supports
                // it, the receiver or local schema revision has changed since it was blocked, and
                // it passes local validation.
                if (entry.State == "contract_rejected" &&
                    (!RuntimeDiagnosticValidator.SupportsRevision(budget.ReceiverRevision, entry) ||
                    (entry.ReceiverRevision == budget.ReceiverRevision && entry.BlockedCodecRevision == RuntimeDiagnosticValidator.LocalSchemaRevision) ||
                    !RuntimeDiagnosticValidator.Validate(entry)))
                    continue;
                bool contractRetry = entry.State == "contract_rejected";
                bool secondaryRetry = entry.State == "auth_wait" || entry.State == "scope_wait";
                // RetryAt backoff applies only to the other states; contract and credential
                // retries are gated by the checks above instead.
                if (entry.RetryAt > now && !contractRetry && !secondaryRetry) continue;
                // The payload must not change after capture. A hash mismatch parks the entry as
                // conflict and is reported only through fallback, with no new diagnostic.
                if (Hash(Encoding.UTF8.GetBytes(entry.Payload)) != entry.PayloadHash)
                {
                    entry.State = "conflict";
                    entry.LastFailure = "local_payload_hash_conflict";
                    Save(entry);
                    fallback(entry.LastFailure, new StateIntegrityException("Immutable diagnostic payload changed."));
                    continue;
                }
                // Failing local validation blocks the entry with both revisions set to the local
                // schema revision and records a local_contract failure.
                if (!RuntimeDiagnosticValidator.Validate(entry))
                {
                    entry.State = "contract_rejected";
                    entry.ReceiverRevision = RuntimeDiagnosticValidator.LocalSchemaRevision;
                    entry.BlockedCodecRevision = RuntimeDiagnosticValidator.LocalSchemaRevision;
                    entry.LastFailure = "local_contract_invalid";
                    Save(entry);
                    DeliveryFailure(entry, new SerializationException("Diagnostic local validator rejected immutable occurrence."), "local_contract");
                    continue;
                }
                if (contractRetry)
                {
                    entry.ReceiverRevision = budget.ReceiverRevision;
                    entry.BlockedCodecRevision = RuntimeDiagnosticValidator.LocalSchemaRevision;
                }
                // Attempts and result_unknown are saved before sending, so a crash or lost reply
                // still leaves a record of an attempt whose outcome is unknown. NextAt is pushed 2
                // seconds ahead for user 0 and 4 seconds otherwise, also before the call.
                entry.Attempts++;
                entry.State = "result_unknown";
                Save(entry);
                budget.NextAt = now.AddSeconds(entry.SourceUserId == 0 ? 2 : 4);
                budgetStore.Save(budget);
                try
                {
                    // The returned receipt is attached and checked with HasExactReceipt; a
                    // non-matching receipt is removed again and handled as a failure below.
                    RuntimeDiagnosticReceipt receipt = await api.SendRuntimeDiagnosticAsync(entry, cancellationToken).ConfigureAwait(false);
                    entry.Receipt = receipt;
                    if (!RuntimeDiagnosticValidator.HasExactReceipt(entry))
                    {
                        entry.Receipt = null;
                        throw new SerializationException("Exact diagnostic receipt was not returned.");
                    }
                        // On success the entry is saved as confirmed and moved to receipts. If
                        // that fails it goes back into unsaved for the next pass and is reported.
                        entry.State = "confirmed";
                        try { Save(entry); Cleanup(path, entry); }
                        catch (Exception error)
                        {
                            lock (gate) unsaved[entry.EventId] = entry;
                            DeliveryFailure(entry, error, "receipt_checkpoint_failed");
                        }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
                catch (Exception error)
                {
                    // RetryAt waits 2 to the power of min(8, attempts) seconds, e.g. 8 s after
                    // attempt 3 and 256 s from attempt 8 on. Status 400 or 422 becomes
                    // contract_rejected, 409 without API code 40901 becomes conflict, and 401 or
                    // 403 waits for a new credential revision. 429 becomes rate_wait and delays
                    // every send by at least 4 s. Anything else, including 409 with 40901 and
                    // non-API errors, stays result_unknown.
                    ApiException apiError = error as ApiException;
                    int status = apiError == null ? 0 : (int)apiError.StatusCode;
                    entry.LastFailure = apiError == null ? Redaction.SafeCode(error.GetType().Name) : apiError.SafeCode;
                    entry.RetryAt = DateTimeOffset.UtcNow.AddSeconds(Math.Min(300, Math.Pow(2, Math.Min(8, entry.Attempts))));
                    if (status == 400 || status == 422)
                    {
                        entry.State = "contract_rejected";
                        entry.ReceiverRevision = budget.ReceiverRevision;
                        entry.BlockedCodecRevision = RuntimeDiagnosticValidator.LocalSchemaRevision;
                    }
                    else if (status == 409 && apiError.ApiCode != 40901) entry.State = "conflict";
                    else if (status == 401 || status == 403)
                    {
                        entry.State = status == 401 ? "auth_wait" : "scope_wait";
                        entry.CredentialRevision = current == null ? null : current.CredentialRevision;
                    }
                    else if (status == 429)
                    {
                        entry.State = "rate_wait";
                        budget.NextAt = DateTimeOffset.UtcNow.AddSeconds(Math.Max(4, apiError.RetryAfterSeconds));
                        budgetStore.Save(budget);
                    }
                    else entry.State = "result_unknown";
                    Save(entry);
                    DeliveryFailure(entry, error, entry.State);
                }
                // Exactly one send attempt per pass, whether it succeeded or not.
                return;
            }
        }

        /// <summary>
        /// Equal when both entries are unsplit, or when both have the same part order and identical
        /// part bodies.
        /// </summary>
        private static bool SameManifest(RuntimeDiagnosticEntry a, RuntimeDiagnosticEntry b)
        {
            if (a.Parts == null || b.Parts == null) return a.Parts == null && b.Parts == null;
            return a.Parts.SequenceEqual(b.Parts) && a.PartPayloads != null && b.PartPayloads != null && a.PartPayloads.Count == b.PartPayloads.Count &&
                a.PartPayloads.All(pair => b.PartPayloads.ContainsKey(pair.Key) && b.PartPayloads[pair.Key] == pair.Value);
        }

        /// <summary>
        /// A null map on either side counts as different.
        /// </summary>
        private static bool SameFields(Dictionary<string, string> left, Dictionary<string, string> right)
        {
            return left != null && right != null && left.Count == right.Count &&
                left.All(pair => right.ContainsKey(pair.Key) && right[pair.Key] == pair.Value);
        }

        /// <summary>
        /// Unlike SameFields, two null contexts count as equal.
        /// </summary>
        private static bool SameContext(Dictionary<string, long> left, Dictionary<string, long> right)
        {
            return left == null ? right == null : right != null && left.Count == right.Count &&
                left.All(pair => right.ContainsKey(pair.Key) && right[pair.Key] == pair.Value);
        }

        /// <summary>
        /// Re-derives the split from the parent's full payload and checks that the stored manifest
        /// is exactly what Capture would produce. That covers page sizes, a count of at least 2,
        /// unique part ids matching the body keys, owner fields, receipts only for listed parts and
        /// a full set for confirmed_multipart. Each part body must also match the shared fields,
        /// index, correlation and its page of causes and frames. The first mismatch throws
        /// StateIntegrityException.
        /// </summary>
        private static void ValidateMultipart(RuntimeDiagnosticEntry parent)
        {
            if (parent.Payload == null || Hash(Encoding.UTF8.GetBytes(parent.Payload)) != parent.PayloadHash ||
                parent.Parts == null || parent.PartPayloads == null)
            {
                throw new StateIntegrityException("Multipart source manifest is incomplete.");
            }
            RuntimeDiagnosticWire wire = JsonCodec.Deserialize<RuntimeDiagnosticWire>(Encoding.UTF8.GetBytes(parent.Payload));
            if (wire.Causes == null || wire.Causes.Count == 0 || wire.Stack == null)
                throw new StateIntegrityException("Multipart original cause is missing.");
            bool exceedsBeforeTrim = Encoding.UTF8.GetByteCount(parent.Payload) > 61440;
            int causePageSize = exceedsBeforeTrim ? 32 : 64;
            int stackPageSize = exceedsBeforeTrim ? 100 : 200;
            int count = Math.Max(
                (wire.Causes.Count + causePageSize - 1) / causePageSize,
                (wire.Stack.Count + stackPageSize - 1) / stackPageSize);
            if (count < 2 ||
                parent.Parts.Count != count ||
                parent.Parts.Distinct().Count() != count ||
                parent.PartPayloads.Count != count ||
                parent.PartPayloads.Keys.Any(key => !parent.Parts.Contains(key)) ||
                wire.EventId != parent.EventId ||
                wire.User != parent.SourceUserId ||
                wire.Merchant != parent.MerchantId)
            {
                throw new StateIntegrityException("Multipart complete source coverage conflicts.");
            }
            if (parent.State == "confirmed_multipart" &&
                (parent.PartReceipts == null || parent.PartReceipts.Count != count))
            {
                throw new StateIntegrityException("Multipart completion has no complete exact receipts.");
            }
            if (parent.PartReceipts != null && parent.PartReceipts.Keys.Any(key => !parent.Parts.Contains(key)))
                throw new StateIntegrityException("Multipart receipt has no original part.");
            // Each part is rebuilt as a child entry with the parent's owner, so the shared
            // validator and receipt check treat it like a saved entry.
            for (int i = 0; i < count; i++)
            {
                string id = parent.Parts[i];
                if (!Guid.TryParseExact(id, "D", out _) || !parent.PartPayloads.TryGetValue(id, out string body))
                    throw new StateIntegrityException("Multipart original part identity is missing.");
                RuntimeDiagnosticEntry child = new RuntimeDiagnosticEntry
                {
                    EventId = id,
                    SourceUserId = parent.SourceUserId,
                    MerchantId = parent.MerchantId,
                    Payload = body,
                    PayloadHash = Hash(Encoding.UTF8.GetBytes(body)),
                    ParentEventId = parent.EventId
                };
                if (!RuntimeDiagnosticValidator.Validate(child))
                    throw new StateIntegrityException("Multipart child contract conflicts.");
                RuntimeDiagnosticWire partWire = JsonCodec.Deserialize<RuntimeDiagnosticWire>(Encoding.UTF8.GetBytes(body));
                if (partWire.IncidentId != parent.EventId || partWire.PartIndex != i || partWire.PartCount != count ||
                    partWire.Schema != wire.Schema || partWire.At != wire.At || partWire.Platform != wire.Platform ||
                    partWire.Version != wire.Version || partWire.Source != wire.Source || partWire.Operation != wire.Operation ||
                    partWire.Page != wire.Page || partWire.Code != wire.Code || partWire.Outcome != wire.Outcome ||
                    partWire.Correlation != "win_event_" + parent.EventId.Replace("-", "") ||
                    !SameContext(partWire.Context, wire.Context))
                    throw new StateIntegrityException("Multipart original shared fields conflict.");
                // Same paging rule as Capture, including the repeated first cause for parts past
                // the last cause page.
                List<Dictionary<string, string>> expectedCauses = i * causePageSize < wire.Causes.Count
                    ? wire.Causes.Skip(i * causePageSize).Take(causePageSize).ToList()
                    : wire.Causes.Take(1).ToList();
                if (partWire.Causes.Count != expectedCauses.Count ||
                    partWire.Causes.Where((cause, causeIndex) => !SameFields(cause, expectedCauses[causeIndex])).Any() ||
                    !partWire.Stack.SequenceEqual(wire.Stack.Skip(i * stackPageSize).Take(stackPageSize)))
                {
                    throw new StateIntegrityException("Multipart original cause coverage conflicts.");
                }
                if (parent.PartReceipts != null && parent.PartReceipts.TryGetValue(id, out RuntimeDiagnosticReceipt receipt))
                {
                    child.Receipt = receipt;
                    if (!RuntimeDiagnosticValidator.HasExactReceipt(child))
                        throw new StateIntegrityException("Multipart saved receipt is not exact.");
                }
            }
        }

        /// <summary>
        /// Reconciles a valid split parent with the files of its parts. Matching receipt files are
        /// copied into PartReceipts, and a part with neither receipt nor checkpoint is recreated as
        /// pending from its stored body. The parent becomes confirmed_multipart once every part has
        /// a receipt. A manifest that fails validation turns the parent into conflict, and later
        /// passes skip it.
        /// </summary>
        private void RecoverParts(RuntimeDiagnosticEntry parent)
        {
            try { ValidateMultipart(parent); }
            catch (Exception error)
            {
                parent.State = "conflict";
                Save(parent);
                DeliveryFailure(parent, error, "multipart_manifest_conflict");
                return;
            }
            if (parent.PartReceipts == null)
                parent.PartReceipts = new Dictionary<string, RuntimeDiagnosticReceipt>();
            foreach (string id in parent.Parts)
            {
                string childReceipt = Path.Combine(directory, "receipts", id + ".receipt");
                if (File.Exists(childReceipt))
                {
                    RuntimeDiagnosticEntry child = new AtomicJsonStore<RuntimeDiagnosticEntry>(childReceipt).LoadOrCreate();
                    // A mismatching child receipt is reported and leaves that part without a
                    // receipt, so the parent stays multipart_source.
                    if (child.ParentEventId != parent.EventId || !RuntimeDiagnosticValidator.HasExactReceipt(child) ||
                        !parent.PartPayloads.ContainsKey(id) || child.Payload != parent.PartPayloads[id])
                    {
                        DeliveryFailure(parent, new StateIntegrityException("Multipart child receipt conflicts."), "multipart_receipt_conflict");
                    }
                    else parent.PartReceipts[id] = child.Receipt;
                }
                else if (!File.Exists(EntryPath(id)))
                {
                    if (!parent.PartPayloads.TryGetValue(id, out string body))
                        DeliveryFailure(parent, new StateIntegrityException("Multipart original child is missing."), "multipart_source_conflict");
                    else
                        Save(new RuntimeDiagnosticEntry
                    {
                        EventId = id,
                        ParentEventId = parent.EventId,
                        SourceUserId = parent.SourceUserId,
                        MerchantId = parent.MerchantId,
                        Payload = body,
                        PayloadHash = Hash(Encoding.UTF8.GetBytes(body)),
                        State = "pending",
                        DeliveryEvidence = parent.DeliveryEvidence
                    });
                }
            }
            parent.State = parent.Parts.All(id => parent.PartReceipts.ContainsKey(id)) ? "confirmed_multipart" : "multipart_source";
            Save(parent);
        }

        /// <summary>
        /// Settles an entry by writing receipts/id.receipt first, then deleting the .bak sibling
        /// and the checkpoint. If a step fails, the entry remains as a receipt or as a checkpoint,
        /// and the error goes to DeliveryFailure instead of propagating.
        /// </summary>
        private void Cleanup(string path, RuntimeDiagnosticEntry entry)
        {
            try
            {
                new AtomicJsonStore<RuntimeDiagnosticEntry>(Path.Combine(directory, "receipts", entry.EventId + ".receipt")).Save(entry);
                if (File.Exists(path + ".bak")) File.Delete(path + ".bak");
                File.Delete(path);
            }
            catch (Exception error) { DeliveryFailure(entry, error, "confirmed_cleanup_failed"); }
        }
    }
}
