/*
 * Scrubs diagnostic text and codes, builds and bounds-checks exception evidence, and defines the
 * data-contract records for diagnostic entries, receipts, receiver capabilities, send budgets and
 * legacy sources. Redaction normalizes codes, masks phone-like numbers and tokens in free text,
 * and turns values into short fingerprints. Exception evidence takes the causes and stack frames
 * produced by RuntimeDiagnosticOutbox.DescribeError, checks them against fixed size and character
 * limits, and swaps rejected evidence for a placeholder that carries only a hash. Validate runs
 * again whenever evidence is appended or wrapped in a reported exception.
 */
using EvviRa.MerchantTerminal.Diagnostics;
using EvviRa.MerchantTerminal.Printing;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace EvviRa.MerchantTerminal.Diagnostics
{
    public static class Redaction
    {
        /// <summary>
        /// Lowercase letters, digits, underscore, dot and hyphen, 1 to 64 characters; SafeCode
        /// lowercases before testing, so uppercase input can still pass.
        /// </summary>
        private static readonly Regex SafeCodePattern = new Regex("^[a-z0-9_.-]{1,64}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches an 11-digit run that starts with 1 and then 3 to 9; the lookarounds leave such
        /// digits alone when they sit inside a longer number.
        /// </summary>
        private static readonly Regex PhonePattern = new Regex("(?<!\\d)1[3-9]\\d{9}(?!\\d)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex BearerPattern = new Regex("(?i)bearer\\s+[a-z0-9._~+/-]{8,}", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Group 1 keeps the field name for the replacement; the value ends at whitespace, a comma,
        /// semicolon, closing brace or quote.
        /// </summary>
        private static readonly Regex TokenFieldPattern = new Regex("(?i)(access_token|refresh_token|poll_token|recovery_nonce|refresh_recovery_nonce)[\\\"']?\\s*[:=]\\s*[\\\"']?[^\\s,;}\\\"']+", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public static string SafeCode(string value)
        {
            // Blank input becomes "unspecified", and any trimmed, lowercased value outside the
            // pattern becomes "redacted_error". For example, " Printer.Offline " gives
            // "printer.offline", while "bad code!" gives "redacted_error".
            if (string.IsNullOrWhiteSpace(value)) return "unspecified";
            string code = value.Trim().ToLowerInvariant();
            return SafeCodePattern.IsMatch(code) ? code : "redacted_error";
        }

        public static string SanitizeFreeText(string value) { return SanitizeFreeText(value, 512); }

        public static string SanitizeFreeText(string value, int maximumLength)
        {
            // Empty input returns before the range check, so a bad maximumLength is only reported
            // for non-empty text.
            if (string.IsNullOrEmpty(value)) return string.Empty;
            if (maximumLength < 1 || maximumLength > 4194304) throw new ArgumentOutOfRangeException("maximumLength");
            // The three masks run in sequence and truncation comes last, so the length limit
            // counts placeholder text and a cut can fall inside a placeholder.
            string safe = PhonePattern.Replace(value, "[phone]");
            safe = BearerPattern.Replace(safe, "Bearer [token]");
            // For {"access_token":"abc123"} the match runs from the name to the closing quote,
            // giving {"access_token=[token]"}.
            safe = TokenFieldPattern.Replace(safe, "$1=[token]");
            return safe.Length <= maximumLength ? safe : safe.Substring(0, maximumLength);
        }

        public static string Fingerprint(string value)
        {
            // Blank input gives "none". Trimming makes values that differ only in surrounding
            // whitespace share a fingerprint.
            if (string.IsNullOrWhiteSpace(value)) return "none";
            using (SHA256 sha = SHA256.Create())
            {
                byte[] digest = sha.ComputeHash(Encoding.UTF8.GetBytes(value.Trim()));
                StringBuilder result = new StringBuilder(16);
                // Only the first 8 digest bytes are kept, so the result is always 16 lowercase hex
                // characters.
                for (int i = 0; i < 8; i++) result.Append(digest[i].ToString("x2"));
                return result.ToString();
            }
        }
    }

    /// <summary>
    /// Exception evidence: a list of cause field maps (type, code, kind, relation) plus a list of
    /// stack frame strings.
    /// </summary>
    [DataContract]
    public sealed class RuntimeDiagnosticExceptionEvidence
    {
        /// <summary>
        /// The serializer ignores this property; causes travel through SerializedCauses, which
        /// converts between string and object values.
        /// </summary>
        [IgnoreDataMember]
        public List<Dictionary<string, string>> Causes { get; set; }

        /// <summary>
        /// Null lists and null causes are kept as null here; Validate rejects them later. The
        /// setter rejects any field value that is not a string.
        /// </summary>
        [DataMember(Name = "causes", IsRequired = true)]
        private List<Dictionary<string, object>> SerializedCauses
        {
            get
            {
                return Causes == null ? null : Causes.Select(cause => cause == null ? null : cause.ToDictionary(field => field.Key, field => (object)field.Value, StringComparer.Ordinal)).ToList();
            }
            set
            {
                Causes = value == null ? null : value.Select(cause => cause == null ? null : cause.ToDictionary(field => field.Key, field => RequiredString(field.Value), StringComparer.Ordinal)).ToList();
            }
        }

        private static string RequiredString(object value)
        {
            // A null value is not a string, so it throws too.
            string text = value as string;
            if (!(value is string)) throw new InvalidDataException("Worker diagnostic cause field must be a JSON string.");
            return text;
        }
        [DataMember(Name = "stack", IsRequired = true)]
        public List<string> Stack { get; set; }

        /// <summary>
        /// Converts DescribeError output into evidence. If Validate rejects it, the raw causes and
        /// frames are not kept at all.
        /// </summary>
        public static RuntimeDiagnosticExceptionEvidence Capture(Exception error)
        {
            List<object> causes;
            List<object> frames;
            RuntimeDiagnosticOutbox.DescribeError(error, out causes, out frames);
            var result = new RuntimeDiagnosticExceptionEvidence
            {
                Causes = causes.Select(item => ((IDictionary<string, object>)item).ToDictionary(pair => pair.Key, pair => (string)pair.Value, StringComparer.Ordinal)).ToList(),
                Stack = frames.Cast<string>().ToList(),
            };
            try
            {
                result.Validate();
                return result;
            }
            catch (InvalidDataException)
            {
                // The hash covers the canonical form of the raw, unconverted lists, with keys
                // sorted ordinally. This lets a rejected occurrence be matched later without
                // storing its content.
                string hash = RuntimeDiagnosticOutbox.Hash(Encoding.UTF8.GetBytes(RuntimeDiagnosticOutbox
                    .Canonical(new SortedDictionary<string, object>(StringComparer.Ordinal)
                    {
                        { "causes", causes },
                        { "stack", frames },
                    })));
                // The placeholder has two causes: a fixed capacity marker whose kind carries the
                // hash, and the sanitized type of the original exception. Its stack is empty,
                // which Validate allows.
                return new RuntimeDiagnosticExceptionEvidence
                {
                    Causes = new List<Dictionary<string, string>>
                    {
                        new Dictionary<string, string>
                        {
                            { "type", "PrinterWorkerDiagnosticCapacityException" },
                            { "code", "printer_worker_diagnostic_evidence_rejected" },
                            { "kind", "sha256_" + hash },
                            { "relation", "original" },
                        },
                        new Dictionary<string, string>
                        {
                            { "type", SafeType(error == null ? "DiagnosticSignal" : error.GetType().FullName) },
                            { "relation", "inner" },
                            { "kind", "original_source_requires_diagnostic_review" },
                        },
                    },
                    Stack = new List<string>(),
                };
            }
        }

        private static string SafeType(string value)
        {
            // Replaces each character outside [A-Za-z0-9_.$] with an underscore, matching
            // Validate's type pattern; System.Collections.Generic.List`1[System.Int32] becomes
            // System.Collections.Generic.List_1_System.Int32_.
            string safe = Regex.Replace(value ?? "DiagnosticSignal", "[^A-Za-z0-9_.$]", "_");
            return safe.Length <= 256 ? safe : safe.Substring(0, 256);
        }

        /// <summary>
        /// Returns a kind string for Win32 and other external exceptions and reports the base type
        /// name through baseType. Both are null for every other exception.
        /// </summary>
        internal static string TypedKind(Exception error, out string baseType)
        {
            // Win32Exception derives from ExternalException, so it has to be tested first or it
            // would take the generic hresult branch.
            Win32Exception win32 = error as Win32Exception;
            if (win32 != null)
            {
                baseType = typeof(Win32Exception).FullName;
                long code = win32.NativeErrorCode;
                // Widening to long lets int.MinValue be negated without overflow. Code -2 with
                // HResult 0x80004005 gives "win32_n2_hresult_80004005".
                string nativeCode = code < 0 ? "n" + (-code).ToString(CultureInfo.InvariantCulture) : code.ToString(CultureInfo.InvariantCulture);
                return "win32_" + nativeCode + "_hresult_" + ((uint)win32.HResult).ToString("x8", CultureInfo.InvariantCulture);
            }
            ExternalException external = error as ExternalException;
            if (external != null)
            {
                baseType = typeof(ExternalException).FullName;
                return "hresult_" + ((uint)external.HResult).ToString("x8", CultureInfo.InvariantCulture);
            }
            baseType = null;
            return null;
        }

        /// <summary>
        /// Only kinds that start with win32_ or hresult_ are checked. Each must match the exact
        /// format TypedKind emits and sit beside the matching base type name; other kinds pass.
        /// </summary>
        private static void ValidateTypedKind(Dictionary<string, string> cause)
        {
            string kind;
            if (!cause.TryGetValue("kind", out kind)) return;
            if (kind.StartsWith("win32_", StringComparison.Ordinal))
            {
                Match match = Regex.Match(kind, "^win32_(0|[1-9][0-9]{0,9}|n[1-9][0-9]{0,9})_hresult_([0-9a-f]{8})\\z", RegexOptions.CultureInvariant);
                string nativeText = match.Success ? match.Groups[1].Value : "";
                bool negative = nativeText.StartsWith("n", StringComparison.Ordinal);
                ulong nativeMagnitude;
                // The pattern rejects leading zeros and "n0". The magnitude limits mirror the int
                // range, so n2147483648 is accepted and 2147483648 is not.
                if (cause["type"] != typeof(Win32Exception).FullName || !match.Success || !ulong.TryParse(negative ? nativeText.Substring(1) : nativeText, NumberStyles.None, CultureInfo.InvariantCulture, out nativeMagnitude) || nativeMagnitude > (ulong)(negative ? 2147483648L : 2147483647L)) throw new InvalidDataException("Worker diagnostic typed cause kind is invalid.");
            }
            else if (kind.StartsWith("hresult_", StringComparison.Ordinal) && (cause["type"] != typeof(ExternalException).FullName || !Regex.IsMatch(kind, "^hresult_[0-9a-f]{8}\\z", RegexOptions.CultureInvariant)))
            {
                throw new InvalidDataException("Worker diagnostic typed cause kind is invalid.");
            }
        }

        public void Validate()
        {
            // Allows 1 to 256 causes and up to 2000 frames; an empty stack is valid.
            if (Causes == null || Causes.Count == 0 || Causes.Count > 256 || Stack == null || Stack.Count > 2000) throw new InvalidDataException("Worker diagnostic evidence exceeds its bounds.");
            int bytes = 0;
            foreach (var cause in Causes)
            {
                // Each cause needs 1 to 4 fields including type. Because keys are limited to four
                // names, 4 is the most a cause can hold.
                if (cause == null || cause.Count == 0 || cause.Count > 4 || !cause.ContainsKey("type")) throw new InvalidDataException("Worker diagnostic cause is invalid.");
                foreach (var field in cause)
                {
                    // Type values may contain $ and run to 256 characters; other fields may not
                    // contain $ and stop at 96.
                    string pattern = field.Key == "type" ? "^[A-Za-z0-9_.$]{1,256}\\z" : "^[A-Za-z0-9_.]{1,96}\\z";
                    if ((field.Key != "type" && field.Key != "code" && field.Key != "kind" && field.Key != "relation") || field.Value == null || !Regex.IsMatch(field.Value, pattern, RegexOptions.CultureInvariant)) throw new InvalidDataException("Worker diagnostic field is invalid.");
                    // Every allowed character is ASCII, so the byte total equals the character
                    // count of keys, values and frames.
                    bytes += Encoding.UTF8.GetByteCount(field.Key) + Encoding.UTF8.GetByteCount(field.Value);
                }
                ValidateTypedKind(cause);
            }
            foreach (string frame in Stack)
            {
                // A frame looks like windows:src/Printing/Worker.cs#Run:42 or
                // windows:src/Printing/Worker.cs#Run:42:7, with an optional column.
                if (frame == null || !Regex.IsMatch(frame, "^windows:[A-Za-z0-9_/.$<>-]{1,200}#[A-Za-z0-9_.$<>-]{1,160}:[0-9]+(:[0-9]+)?\\z", RegexOptions.CultureInvariant)) throw new InvalidDataException("Worker diagnostic frame is invalid.");
                bytes += Encoding.UTF8.GetByteCount(frame);
            }
            if (bytes > 131072) throw new InvalidDataException("Worker diagnostic bytes exceed their bounds.");
        }

        /// <summary>
        /// Validates before adding anything, so invalid evidence leaves both lists unchanged.
        /// Causes go back to object-valued maps, the same shape DescribeError produces.
        /// </summary>
        public void AppendTo(List<object> causes, List<object> frames)
        {
            Validate();
            causes.AddRange(Causes.Select(item => item.ToDictionary(pair => pair.Key, pair => (object)pair.Value, StringComparer.Ordinal)));
            frames.AddRange(Stack.Cast<object>());
        }
    }

    public sealed class RuntimeDiagnosticReportedException : Exception
    {
        public RuntimeDiagnosticExceptionEvidence Evidence { get; private set; }
        public string RequestId { get; private set; }

        /// <summary>
        /// Rejects a bad request id or null evidence with ArgumentException; invalid evidence
        /// throws InvalidDataException from Validate before any property is set.
        /// </summary>
        public RuntimeDiagnosticReportedException(string requestId, RuntimeDiagnosticExceptionEvidence evidence) : base("Printer worker reported a redacted exception.")
        {
            if (!PrinterWorkerRequest.ValidRequestId(requestId) || evidence == null) throw new ArgumentException("Worker diagnostic identity is invalid.");
            evidence.Validate();
            RequestId = requestId;
            Evidence = evidence;
        }
    }

    public sealed class RuntimeDiagnosticOwner
    {
        public long? UserId { get; set; }
        public long? MerchantId { get; set; }
        public string CredentialRevision { get; set; }
    }

    public sealed class RuntimeDiagnosticCheckpointException : Exception
    {
        public RuntimeDiagnosticEntry Entry { get; private set; }

        /// <summary>
        /// The entry is stored without a null check, and cause becomes InnerException.
        /// </summary>
        public RuntimeDiagnosticCheckpointException(RuntimeDiagnosticEntry entry, Exception cause)
            : base("Diagnostic original occurrence checkpoint is unconfirmed.", cause)
        {
            Entry = entry;
        }
    }

    [DataContract]
    public sealed class RuntimeDiagnosticReceipt
    {
        /// <summary>
        /// Members marked IsRequired must appear when deserializing, or deserialization fails;
        /// submitted_hash is left out of the output when it is null.
        /// </summary>
        [DataMember(Name = "diagnostic_schema", IsRequired = true)]
        public string Schema { get; set; }
        [DataMember(Name = "event_id", IsRequired = true)]
        public string EventId { get; set; }
        [DataMember(Name = "persisted", IsRequired = true)]
        public bool Persisted { get; set; }
        [DataMember(Name = "receipt_id", IsRequired = true)]
        public long ReceiptId { get; set; }
        [DataMember(Name = "payload_hash", IsRequired = true)]
        public string PayloadHash { get; set; }
        [DataMember(Name = "submitted_hash", EmitDefaultValue = false)]
        public string SubmittedHash { get; set; }
        [DataMember(Name = "source_state", IsRequired = true)]
        public string SourceState { get; set; }
        [DataMember(Name = "source_user_id", IsRequired = true)]
        public long SourceUserId { get; set; }
        /// <summary>
        /// Serialized as observed_merchant_id. It is required but nullable, so the key must be
        /// present and may hold null.
        /// </summary>
        [DataMember(Name = "observed_merchant_id", IsRequired = true)]
        public long? MerchantId { get; set; }
    }

    [DataContract]
    public sealed class RuntimeDiagnosticCapabilities
    {
        [DataMember(Name = "receiver_revision", IsRequired = true)]
        public string Revision { get; set; }
        /// <summary>
        /// Keyed by schema name, ordinal comparison by default.
        /// </summary>
        [DataMember(Name = "schemas", IsRequired = true)]
        public Dictionary<string, RuntimeDiagnosticSchemaCapability> Schemas { get; set; }
    }

    [DataContract]
    public sealed class RuntimeDiagnosticEntry
    {
        /// <summary>
        /// Members here carry no Name, so property names are the serialized keys, and none is
        /// required when reading.
        /// </summary>
        [DataMember] public string EventId { get; set; }
        [DataMember] public long? SourceUserId { get; set; }
        [DataMember] public long? MerchantId { get; set; }
        [DataMember] public string Payload { get; set; }
        [DataMember] public string PayloadHash { get; set; }
        [DataMember] public string State { get; set; }
        [DataMember] public string LastFailure { get; set; }
        [DataMember] public string ReceiverRevision { get; set; }
        /// <summary>
        /// Left out of serialized output while null.
        /// </summary>
        [DataMember(EmitDefaultValue = false)] public string BlockedCodecRevision { get; set; }
        [DataMember] public string CredentialRevision { get; set; }
        [DataMember] public Int32 Attempts { get; set; }
        [DataMember] public DateTimeOffset RetryAt { get; set; }
        [DataMember] public RuntimeDiagnosticReceipt Receipt { get; set; }
        [DataMember] public bool DeliveryEvidence { get; set; }
        [DataMember] public string ParentEventId { get; set; }
        [DataMember] public List<string> Parts { get; set; }
        [DataMember] public Dictionary<string, string> PartPayloads { get; set; }
        [DataMember] public Dictionary<string, RuntimeDiagnosticReceipt> PartReceipts { get; set; }
    }

    [DataContract]
    public sealed class RuntimeDiagnosticBudget
    {
        [DataMember] public DateTimeOffset NextAt { get; set; }
        [DataMember] public DateTimeOffset ProbeAt { get; set; }
        [DataMember] public string ReceiverRevision { get; set; }
    }

    [DataContract]
    public sealed class LegacyDiagnosticSource
    {
        [DataMember] public string SourceName { get; set; }
        [DataMember] public string Sha256 { get; set; }
        [DataMember] public long Bytes { get; set; }
        [DataMember] public string State { get; set; }
        [DataMember] public string SourceState { get; set; }
    }
}
