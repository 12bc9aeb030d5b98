/*
 * Validates a runtime diagnostic entry's JSON payload and checks a server receipt against that
 * entry. Validate first caps the size, then makes a streaming pass over the raw bytes
 * (StrictFields) for shape and types. It then deserializes into RuntimeDiagnosticWire and checks
 * each field against the entry's EventId, SourceUserId and MerchantId. After that come the cause
 * rules, the navigation evidence check, the stack frame format and finally a re-hash compared with
 * PayloadHash. Navigation evidence is split across consecutive cause entries whose message holds a
 * small JSON envelope; the private Parser reads it, and the segments are reassembled and checked
 * against a path grammar and a redaction fixed point. The listed exception types become a false
 * result rather than escaping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using EvviRa.MerchantTerminal.Serialization;
using System.Xml;

namespace EvviRa.MerchantTerminal.Diagnostics
{
    [DataContract]
    public sealed class RuntimeDiagnosticSchemaCapability
    {
        [DataMember(Name = "revision", IsRequired = true)]
        public string Revision { get; set; }
    }

    /// <summary>
    /// Mirrors the payload's top-level JSON members. The IsRequired members must be present even
    /// when their value is null, while the last four are optional and are left out on write when
    /// null.
    /// </summary>
    [DataContract]
    internal sealed class RuntimeDiagnosticWire
    {
        [DataMember(Name = "diagnostic_schema", IsRequired = true)] public string Schema { get; set; }
        [DataMember(Name = "event_id", IsRequired = true)] public string EventId { get; set; }
        [DataMember(Name = "observed_at", IsRequired = true)] public string At { get; set; }
        [DataMember(Name = "client_platform", IsRequired = true)] public string Platform { get; set; }
        [DataMember(Name = "client_version", IsRequired = true)] public string Version { get; set; }
        [DataMember(Name = "source_state", IsRequired = true)] public string Source { get; set; }
        /// <summary>
        /// Declared nullable so an explicit JSON null passes StrictFields for source_user_id and
        /// observed_merchant_id; Validate then rejects a null user but allows a null merchant.
        /// </summary>
        [DataMember(Name = "source_user_id", IsRequired = true)] public long? User { get; set; }
        [DataMember(Name = "observed_merchant_id", IsRequired = true)] public long? Merchant { get; set; }
        [DataMember(Name = "operation", IsRequired = true)] public string Operation { get; set; }
        [DataMember(Name = "page", IsRequired = true)] public string Page { get; set; }
        [DataMember(Name = "code", IsRequired = true)] public string Code { get; set; }
        [DataMember(Name = "outcome", IsRequired = true)] public string Outcome { get; set; }
        [DataMember(Name = "correlation_id", IsRequired = true)] public string Correlation { get; set; }
        [DataMember(Name = "causes", IsRequired = true)] public List<Dictionary<string, string>> Causes { get; set; }
        [DataMember(Name = "stack", IsRequired = true)] public List<string> Stack { get; set; }
        [DataMember(Name = "incident_id", EmitDefaultValue = false)] public string IncidentId { get; set; }
        [DataMember(Name = "part_index", EmitDefaultValue = false)] public long? PartIndex { get; set; }
        [DataMember(Name = "part_count", EmitDefaultValue = false)] public long? PartCount { get; set; }
        [DataMember(Name = "context", EmitDefaultValue = false)] public Dictionary<string, long> Context { get; set; }
    }

    public static class RuntimeDiagnosticValidator
    {
        /// <summary>
        /// The newest revision; the overload below treats it and "1.0.5" as able to carry cause
        /// messages.
        /// </summary>
        public const string LocalSchemaRevision = "1.0.6";
        /// <summary>
        /// Matches the exact strings "1.0.0" through "1.0.6"; null or any other spelling returns
        /// false.
        /// </summary>
        public static bool SupportsRevision(string revision) =>
            revision == "1.0.0" || revision == "1.0.1" || revision == "1.0.2"
                || revision == "1.0.3" || revision == "1.0.4" || revision == "1.0.5" || revision == LocalSchemaRevision;

        /// <summary>
        /// Revisions before 1.0.5 are accepted only when no cause carries a "message" key. For
        /// example, revision "1.0.3" with the cause {"type":"X","message":"m"} returns false, while
        /// "1.0.5" accepts it. A payload that fails to deserialize returns false for any revision.
        /// </summary>
        public static bool SupportsRevision(string revision, RuntimeDiagnosticEntry entry)
        {
            if (!SupportsRevision(revision))
            {
                return false;
            }
            try
            {
                var payload = JsonCodec.Deserialize<RuntimeDiagnosticWire>(Encoding.UTF8.GetBytes(entry.Payload));
                return revision == "1.0.5" || revision == LocalSchemaRevision
                    || payload.Causes == null
                    || !payload.Causes.Exists(cause => cause.ContainsKey("message"));
            }
            catch (Exception exception) when (exception is SerializationException || exception is FormatException
                || exception is ArgumentException || exception is XmlException)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false on null, so a required string member that came through as null fails every
        /// pattern check built on this helper.
        /// </summary>
        private static bool Match(string value, string pattern) =>
            value != null && Regex.IsMatch(value, pattern, RegexOptions.CultureInvariant);

        /// <summary>
        /// The receipt must be persisted, carry a positive id and the same event id, and hold a
        /// 64-character lowercase hex PayloadHash. SubmittedHash, when present, replaces
        /// PayloadHash in the comparison with the entry's hash. The expected source state follows
        /// from the user id (0 means "anonymous_confirmed"). The last condition re-hashes the
        /// payload to confirm the entry's stored hash still matches its text.
        /// </summary>
        public static bool HasExactReceipt(RuntimeDiagnosticEntry entry)
        {
            var receipt = entry.Receipt;
            return receipt != null && receipt.Schema == "client_runtime_v1" && receipt.Persisted
                && receipt.ReceiptId > 0 && receipt.EventId == entry.EventId
                && Match(receipt.PayloadHash, "^[a-f0-9]{64}$")
                && (receipt.SubmittedHash ?? receipt.PayloadHash) == entry.PayloadHash
                && receipt.SourceUserId == entry.SourceUserId
                && receipt.MerchantId == entry.MerchantId
                && receipt.SourceState == (entry.SourceUserId == 0 ? "anonymous_confirmed" : "known")
                && RuntimeDiagnosticOutbox.Hash(Encoding.UTF8.GetBytes(entry.Payload)) == entry.PayloadHash;
        }

        /// <summary>
        /// Walks the XML view that the JSON reader gives of the payload: each JSON value is an
        /// element whose "type" attribute names its JSON kind. Three per-depth maps track the open
        /// elements. observedByDepth holds the member names seen in each open object, so duplicate
        /// keys can be caught. The type and name maps let text nodes and children inspect their
        /// parent. The first structural rule broken returns false.
        /// </summary>
        private static bool StrictFields(byte[] bytes)
        {
            var stringFields = new HashSet<string> { "diagnostic_schema", "event_id", "observed_at", "client_platform", "client_version", "source_state", "operation", "page", "code", "outcome", "incident_id" };
            var numberFields = new HashSet<string> { "source_user_id", "observed_merchant_id", "part_index", "part_count" };
            var observedByDepth = new Dictionary<int, HashSet<string>>();
            var observedTypeByDepth = new Dictionary<int, string>();
            var observedNameByDepth = new Dictionary<int, string>();
            using (var reader = JsonReaderWriterFactory.CreateJsonReader(bytes, XmlDictionaryReaderQuotas.Max))
            {
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        var depth = reader.Depth;
                        // In this mapping a missing type attribute means a string value.
                        var type = reader.GetAttribute("type") ?? "string";
                        // The reader surfaces a "__type" member as an attribute, so any such
                        // member fails the check.
                        if (reader.GetAttribute("__type") != null)
                        {
                            return false;
                        }
                        var name = reader.LocalName;
                        HashSet<string> observed;
                        // Children of an object at depth d sit at depth d+1, so the lookup uses
                        // depth - 1. Only objects register a set, so the repeated item elements of
                        // an array are not checked as duplicates.
                        if (observedByDepth.TryGetValue(depth - 1, out observed) && !observed.Add(name))
                        {
                            return false;
                        }
                        if (depth == 0 && type != "object") { return false; }
                        // Depth 1 holds the top-level members, and any name outside the known
                        // lists is rejected. Only the user and merchant ids may be null among the
                        // numeric fields, and correlation_id may be a string or null.
                        if (depth == 1)
                        {
                            if (stringFields.Contains(name))
                            {
                                if (type != "string") { return false; }
                            }
                            else if (numberFields.Contains(name))
                            {
                                if (type != "number" && !((name == "source_user_id" || name == "observed_merchant_id") && type == "null")) { return false; }
                            }
                            else if (name == "correlation_id")
                            {
                                if (type != "string" && type != "null") { return false; }
                            }
                            else if (name == "causes" || name == "stack")
                            {
                                if (type != "array") { return false; }
                            }
                            else if (name == "context")
                            {
                                if (type != "object") { return false; }
                            }
                            else { return false; }
                        }
                        string parentName;
                        // At depth 2 the name recorded at depth 1 is the open top-level member.
                        // Its items must then be objects for causes, strings for stack and numbers
                        // for context.
                        if (depth == 2 && observedNameByDepth.TryGetValue(1, out parentName))
                        {
                            if ((parentName == "causes" && type != "object")
                                || (parentName == "stack" && type != "string")
                                || (parentName == "context" && type != "number"))
                            {
                                return false;
                            }
                        }
                        // Members of a cause object sit at depth 3 and must all be strings, which
                        // matches the Dictionary<string, string> shape of Causes.
                        if (depth == 3 && observedNameByDepth.TryGetValue(1, out parentName)
                            && parentName == "causes" && type != "string")
                        {
                            return false;
                        }
                        // The element is recorded only after its checks pass, and a member set is
                        // opened only for objects.
                        observedNameByDepth[depth] = name;
                        observedTypeByDepth[depth] = type;
                        if (type == "object")
                        {
                            observedByDepth[depth] = new HashSet<string>();
                        }
                    }
                    else if (reader.NodeType == XmlNodeType.Text)
                    {
                        string scalarType;
                        // A text node sits one level below its element. Numeric text must be a
                        // plain integer: "12" and "-3" pass, but "1.5" and "1e3" fail before any
                        // conversion to long.
                        if (observedTypeByDepth.TryGetValue(reader.Depth - 1, out scalarType)
                            && scalarType == "number" && !Regex.IsMatch(reader.Value, "^-?[0-9]+$", RegexOptions.CultureInvariant))
                        {
                            return false;
                        }
                    }
                    else if (reader.NodeType == XmlNodeType.EndElement)
                    {
                        // An end element has the same depth as its start, so clearing that depth
                        // drops the finished element's state and its member set.
                        observedByDepth.Remove(reader.Depth);
                        observedTypeByDepth.Remove(reader.Depth);
                        observedNameByDepth.Remove(reader.Depth);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Applies its checks cheapest first: a size and structure gate, deserialization, scalar
        /// field rules, cause entries, navigation evidence, stack frames and finally the payload
        /// hash. The first failure returns false.
        /// </summary>
        public static bool Validate(RuntimeDiagnosticEntry entry)
        {
            try
            {
            // A null payload or one over 65536 UTF-8 bytes is refused before the structural pass
            // runs.
            if (entry.Payload == null || Encoding.UTF8.GetByteCount(entry.Payload) > 65536 || !StrictFields(Encoding.UTF8.GetBytes(entry.Payload))) { return false; }
            var wire = JsonCodec.Deserialize<RuntimeDiagnosticWire>(Encoding.UTF8.GetBytes(entry.Payload));
            // The event id must be a hyphenated "D" GUID equal to the entry's id, and observed_at
            // may run at most five minutes ahead of now. Without incident_id, both part fields
            // must be absent; with it, 0 ≤ index < count, so index 2 of 3 passes and 3 of 3 fails.
            // Context allows five keys, each at least 1 (generation at least 0) and at most
            // 2^53−1, the largest integer a double holds exactly; http_status must lie in 100–599.
            // A merchant requires a nonzero user. Causes must number 1–64, and stack may hold up
            // to 200 frames, including none.
            if (wire == null || wire.Schema != "client_runtime_v1" || !Guid.TryParseExact(wire.EventId, "D", out _) || wire.EventId != entry.EventId
                || !DateTimeOffset.TryParse(wire.At, out var observed) || observed > DateTimeOffset.UtcNow.AddMinutes(5)
                || (wire.IncidentId == null ? wire.PartIndex != null || wire.PartCount != null : !(Guid.TryParseExact(wire.IncidentId, "D", out _) && wire.PartIndex >= 0 && wire.PartCount >= 1 && wire.PartIndex < wire.PartCount))
                || wire.Context != null && wire.Context.Any(pair => (pair.Key != "order_id" && pair.Key != "http_status" && pair.Key != "occurrence_count" && pair.Key != "session_id" && pair.Key != "generation") || pair.Value < (pair.Key == "generation" ? 0 : 1) || pair.Value > 9007199254740991L || (pair.Key == "http_status" && (pair.Value < 100 || pair.Value > 599)))
                || wire.Platform != "windows" || !Match(wire.Version, "^[A-Za-z0-9_.-]{1,64}$")
                || wire.User != entry.SourceUserId || wire.Merchant != entry.MerchantId || wire.User == null || wire.User < 0 || wire.User > 9007199254740991L
                || wire.Source != (wire.User == 0 ? "anonymous_confirmed" : "known") || (wire.Merchant != null && (wire.Merchant <= 0 || wire.Merchant > 9007199254740991L || wire.User == 0))
                || !Match(wire.Operation, "^[A-Za-z0-9_.]{1,96}$") || !Match(wire.Page, "^/?[A-Za-z0-9_/.-]{1,160}$")
                || !Match(wire.Code, "^[A-Za-z0-9_.]{1,96}$")
                || (wire.Outcome != "failed" && wire.Outcome != "unknown" && wire.Outcome != "rejected" && wire.Outcome != "recovered")
                || (wire.Correlation != null && !Match(wire.Correlation, "^[A-Za-z0-9_.:-]{1,128}$"))
                || wire.Causes == null || wire.Causes.Count == 0 || wire.Causes.Count > 64
                || wire.Stack == null || wire.Stack.Count > 200)
            {
                return false;
            }
            // Each cause must be non-empty and use only the keys type, message, code, kind and
            // relation. The \z anchor rejects a trailing newline that $ would allow. A message can
            // hold any text of 1–1024 UTF-8 bytes here; its content is checked by the evidence
            // validator below.
            foreach (var cause in wire.Causes)
            {
                if (cause == null || cause.Count == 0) { return false; }
                foreach (var pair in cause)
                {
                    if (pair.Key == "type")
                    {
                        if (!Match(pair.Value, "^[A-Za-z0-9_.$]{1,256}\\z")) { return false; }
                    }
                    else if (pair.Key == "message")
                    {
                        if (string.IsNullOrEmpty(pair.Value) || Encoding.UTF8.GetByteCount(pair.Value) > 1024) { return false; }
                    }
                    else if ((pair.Key != "code" && pair.Key != "kind" && pair.Key != "relation") || !Match(pair.Value, "^[A-Za-z0-9_.]{1,96}\\z"))
                    {
                        return false;
                    }
                }
            }
            // Every cause that carries a message must belong to a well-formed navigation evidence
            // group.
            if (!RuntimeNavigationEvidenceValidator.Validate(wire.Causes))
            {
                return false;
            }
            foreach (var frame in wire.Stack)
            {
                // A frame is "windows:", a path of up to 200 characters, "#", a member of up to
                // 160 characters, a line number and an optional column; for example
                // "windows:src/App.cs#Main:42:7" passes.
                if (!Match(frame, "^windows:[A-Za-z0-9_/.$<>-]{1,200}#[A-Za-z0-9_.$<>-]{1,160}:[0-9]+(:[0-9]+)?\\z")) { return false; }
            }
            // The recomputed hash must equal the stored PayloadHash, so the payload text and its
            // hash cannot drift apart.
            return RuntimeDiagnosticOutbox.Hash(Encoding.UTF8.GetBytes(entry.Payload)) == entry.PayloadHash;
            }
            catch (Exception exception) when (exception is SerializationException || exception is FormatException
                || exception is ArgumentException || exception is XmlException)
            {
                return false;
            }
        }
    }

    internal static class RuntimeNavigationEvidenceValidator
    {
        /// <summary>
        /// Leaf member names; a path that reaches one of these must end there.
        /// </summary>
        private static readonly HashSet<string> Scalars = new HashSet<string> { "name", "code", "type", "message", "errMsg", "detailMessage", "stack", "statusCode", "request_id", "requestId", "trace_id", "original_diagnostic_id", "failed_event_id", "runtime_event_id", "unavailable", "kind", "circular" };
        /// <summary>
        /// Nesting names that may repeat in a chain, such as cause, cause, message.
        /// </summary>
        private static readonly HashSet<string> Causal = new HashSet<string> { "cause", "originalError", "readError", "cleanupError", "error", "reason" };
        /// <summary>
        /// Array names; each must be followed by an integer index or end a path whose kind is
        /// array.
        /// </summary>
        private static readonly HashSet<string> Arrays = new HashSet<string> { "errors", "suppressed", "causes" };
        private static readonly HashSet<string> Data = new HashSet<string> { "reason_code", "request_id", "field" };
        /// <summary>
        /// The allowed value_type strings.
        /// </summary>
        private static readonly HashSet<string> Kinds = new HashSet<string> { "string", "number", "boolean", "null", "object", "array" };

        /// <summary>
        /// Parser yields numbers as boxed doubles, so any other boxed type fails. For example 3.0
        /// passes, 3.5 fails on Math.Floor, and a boxed long fails the type test.
        /// </summary>
        private static bool Integer(object value, long min, long max) =>
            value is double && (double)value >= min && (double)value <= max && Math.Floor((double)value) == (double)value;

        /// <summary>
        /// Checks a path against a small grammar. A lone "$" is the root. Causal names chain
        /// onward, array names take an index, scalar names must come last with a non-container
        /// kind, and "data" either ends with kind object or takes one Data key with kind string or
        /// null. For example ["cause","errors",0,"message"] with kind "string" passes, while
        /// ["message","cause"] fails because a scalar is not last. Any non-string segment where a
        /// name is expected fails.
        /// </summary>
        private static bool Path(List<object> path, string kind)
        {
            if (path == null || path.Count == 0) { return false; }
            if (path.Count == 1 && Equals(path[0], "$")) { return true; }
            var index = 0;
            while (index < path.Count)
            {
                var segment = path[index++] as string;
                if (segment == null) { return false; }
                if (Scalars.Contains(segment)) { return index == path.Count && kind != "object" && kind != "array"; }
                if (Causal.Contains(segment)) { if (index == path.Count) { return true; } continue; }
                if (Arrays.Contains(segment))
                {
                    if (index == path.Count) { return kind == "array"; }
                    if (!Integer(path[index++], 0, 9007199254740991L)) { return false; }
                    if (index == path.Count) { return true; }
                    continue;
                }
                return segment == "data" && (index == path.Count ? kind == "object" : index + 1 == path.Count && path[index] is string && Data.Contains((string)path[index]) && (kind == "string" || kind == "null"));
            }
            return false;
        }

        private static string Replace(string value, string pattern, string replacement, RegexOptions options = RegexOptions.None) =>
            Regex.Replace(value, pattern, replacement, options | RegexOptions.CultureInvariant);

        /// <summary>
        /// Repeats every redaction pass until one changes nothing, because one pass can expose text
        /// for another; for example, percent-decoding "%3d" yields "=" for the assignment rules. It
        /// is used only as a test: a string value counts as redacted when Safe returns it
        /// unchanged.
        /// </summary>
        private static string Safe(string value)
        {
            string before;
            do
            {
                before = value;
                // Strips everything after ? or # that follows a pages path; "pages/home?id=1"
                // becomes "pages/home[QUERY_REDACTED]".
                value = Replace(value, @"((?:/)?pages/[A-Za-z0-9_/.-]+)[?#][\s\S]*", "$1[QUERY_REDACTED]");
                value = Replace(value, @"https?://[\s\S]*", "[URL]", RegexOptions.IgnoreCase);
                value = Replace(value, @"https?%3a(?:%2f){2}[\s\S]*", "[URL]", RegexOptions.IgnoreCase);
                // Decodes escapes in the 00–7F range, so any such percent-escape in a value
                // changes it and makes the value fail the fixed-point test.
                value = Regex.Replace(value, @"%([0-7][0-9a-f])", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString(), RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
                value = Replace(value, @"(/v1/customer-referrals/invitations/)[^/?#\s""'<>()[\]{},;`]+", "$1[REDACTED]");
                value = Replace(value, @"-----BEGIN [A-Z ]*PRIVATE KEY-----[\s\S]*?-----END [A-Z ]*PRIVATE KEY-----", "[REDACTED]");
                value = Replace(value, @"(?:set-cookie|cookie)\s*:[^\r\n]*", "[REDACTED]", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                value = Replace(value, @"(?:Bearer|Basic)\s+[^\s""',;]+", "[REDACTED]", RegexOptions.IgnoreCase);
                // Suffix matching an optional quote, then = or :, then a quoted string or an
                // unquoted run up to whitespace, comma or semicolon; "token=abc" therefore becomes
                // "[REDACTED]".
                var assignment = @"[""']?\s*[=:]\s*(?:""(?:\\.|[^""\\])*""|'(?:\\.|[^'\\])*'|[^\s,;]+)";
                value = Replace(value, @"(?:authorization|proxy[_-]?authorization|password|passwd|sslpassword|passphrase|client[_-]?secret|secret|secret[_-]?key|signing[_-]?key|private[_-]?key|x[_-]?api[_-]?key|api[_-]?key|access[_-]?key[_-]?secret|access[_-]?token|refresh[_-]?token|push[_-]?token|token|cookie|set[_-]?cookie|signature)" + assignment, "[REDACTED]", RegexOptions.IgnoreCase);
                // A word-bounded run of 11 digits that starts with 1 and then 3–9 becomes [PHONE].
                value = Replace(value, @"\b1[3-9][0-9]{9}\b", "[PHONE]");
                value = Replace(value, @"(?:address|latitude|longitude|mobile|phone)" + assignment, "[PRIVATE_LOCATION]", RegexOptions.IgnoreCase);
            }
            while (value != before);
            return value;
        }

        /// <summary>
        /// Scans the causes and skips entries without a message. Each message entry starts a group
        /// of consecutive segments. Every segment must carry the fixed type, code and relation plus
        /// an envelope of 1–1024 bytes holding exactly five keys. segment_index must count 0, 1,
        /// 2…, and the first segment fixes the path, kind and segment_count (1–64), which later
        /// segments must repeat. An entry without a message inside a group, or running out of
        /// causes before the count is reached, returns false.
        /// </summary>
        public static bool Validate(List<Dictionary<string, string>> causes)
        {
            try
            {
                var seenPaths = new List<List<object>>();
                for (var i = 0; i < causes.Count;)
                {
                    if (!causes[i].ContainsKey("message")) { i++; continue; }
                    List<object> expectedPath = null;
                    string expectedKind = null;
                    long expectedCount = 0;
                    var builder = new StringBuilder();
                    for (long segment = 0; ; segment++)
                    {
                        if (i >= causes.Count) { return false; }
                        var field = causes[i++];
                        string envelope, type, relation;
                        if (!field.TryGetValue("message", out envelope) || !field.TryGetValue("type", out type) || type != "NavigationCauseEvidence" || !field.TryGetValue("code", out var code) || code != "WEAPP_NAVIGATION_CAUSE" || !field.TryGetValue("relation", out relation) || relation != "navigation_cause" || string.IsNullOrEmpty(envelope) || Encoding.UTF8.GetByteCount(envelope) > 1024) { return false; }
                        var evidence = new Parser(envelope).Read() as Dictionary<string, object>;
                        string[] fields = { "path", "value_type", "segment_index", "segment_count", "text" };
                        if (evidence == null || evidence.Count != fields.Length || !fields.All(evidence.ContainsKey)) { return false; }
                        var path = evidence["path"] as List<object>; var kind = evidence["value_type"] as string; var part = evidence["text"] as string;
                        if (kind == null || !Kinds.Contains(kind) || part == null || !Integer(evidence["segment_count"], 1, 64) || !Integer(evidence["segment_index"], 0, 63) || (double)evidence["segment_index"] != segment || !Path(path, kind)) { return false; }
                        if (segment == 0) { expectedPath = path; expectedKind = kind; expectedCount = (long)(double)evidence["segment_count"]; }
                        else if (expectedCount != (long)(double)evidence["segment_count"] || expectedKind != kind || !expectedPath.SequenceEqual(path)) { return false; }
                        builder.Append(part);
                        // Stops after the declared number of segments, so the outer loop resumes
                        // at the first cause after the group.
                        if (segment + 1 == expectedCount) { break; }
                    }
                    // Group paths must not overlap. A root "$" path conflicts with any other
                    // group, and a path conflicts with one it prefixes or equals: ["cause"] and
                    // ["cause","message"] clash, while ["errors",0] and ["errors",1] do not.
                    if (seenPaths.Any(previous => Equals(previous[0], "$") || Equals(expectedPath[0], "$") || previous.Take(Math.Min(previous.Count, expectedPath.Count)).SequenceEqual(expectedPath.Take(Math.Min(previous.Count, expectedPath.Count))))) { return false; }
                    seenPaths.Add(expectedPath);
                    var value = builder.ToString();
                    // The reassembled text is checked by kind. Strings must be fixed points of
                    // Safe, containers may only be "{}" or "[]", and other kinds are parsed. For
                    // example kind "number" with segments "4" and "2" parses to 42.0 and passes,
                    // while "\"42\"" parses to a string and fails.
                    if (expectedKind == "string") { if (Safe(value) != value) { return false; } }
                    else if (expectedKind == "object" || expectedKind == "array") { if (value != (expectedKind == "object" ? "{}" : "[]")) { return false; } }
                    else { var parsed = new Parser(value).Read(); if (expectedKind == "null" ? parsed != null : expectedKind == "boolean" ? !(parsed is bool) : !(parsed is double)) { return false; } }
                }
                return true;
            }
            catch (Exception exception) when (exception is SerializationException || exception is FormatException || exception is ArgumentException || exception is XmlException) { return false; }
        }

        /// <summary>
        /// A small recursive-descent JSON reader that yields Dictionary&lt;string, object&gt;
        /// (ordinal keys, duplicates rejected), List&lt;object&gt;, string, bool, double or null.
        /// Any syntax error throws SerializationException, which Validate turns into false. Only
        /// space, tab, CR and LF count as whitespace.
        /// </summary>
        private sealed class Parser
        {
            private readonly string text;
            private int cursor;
            public Parser(string text) { this.text = text; }
            private void Space() { while (cursor < text.Length && (text[cursor] == ' ' || text[cursor] == '\t' || text[cursor] == '\r' || text[cursor] == '\n')) { cursor++; } }
            private void Require(char ch) { Space(); if (cursor >= text.Length || text[cursor++] != ch) { throw new SerializationException("Invalid evidence JSON delimiter."); } }
            /// <summary>
            /// Finds the closing quote by skipping the character after each backslash. It then
            /// passes the whole quoted token, quotes included, to JsonCodec to produce the string.
            /// </summary>
            private string String()
            {
                Space();
                var start = cursor;
                Require('"');
                while (cursor < text.Length)
                {
                    var ch = text[cursor++];
                    if (ch == '\\') { cursor++; continue; }
                    if (ch == '"') { return JsonCodec.Deserialize<string>(Encoding.UTF8.GetBytes(text.Substring(start, cursor - start))); }
                }
                throw new SerializationException("Incomplete evidence JSON string.");
            }
            /// <summary>
            /// The text must hold exactly one value, with only whitespace after it.
            /// </summary>
            public object Read() { var value = Value(0); Space(); if (cursor != text.Length) { throw new SerializationException("Trailing evidence JSON."); } return value; }
            private object Value(int depth)
            {
                // The top value is read at depth 0, so a value nested 17 levels deep throws.
                if (depth > 16) { throw new SerializationException("Nested evidence JSON exceeds allowed shape."); }
                Space();
                if (cursor >= text.Length) { throw new SerializationException("Missing evidence JSON value."); }
                var ch = text[cursor];
                if (ch == '{')
                {
                    cursor++; Space(); var values = new Dictionary<string, object>(StringComparer.Ordinal);
                    if (cursor < text.Length && text[cursor] == '}') { cursor++; return values; }
                    while (true)
                    {
                        var key = String(); if (values.ContainsKey(key)) { throw new SerializationException("Duplicate evidence JSON key."); }
                        Require(':'); values.Add(key, Value(depth + 1)); Space(); if (cursor < text.Length && text[cursor] == '}') { cursor++; return values; } Require(',');
                    }
                }
                if (ch == '[')
                {
                    cursor++; Space(); var values = new List<object>();
                    if (cursor < text.Length && text[cursor] == ']') { cursor++; return values; }
                    while (true) { values.Add(Value(depth + 1)); Space(); if (cursor < text.Length && text[cursor] == ']') { cursor++; return values; } Require(','); }
                }
                if (ch == '"') { return String(); }
                foreach (var literal in new[] { "true", "false", "null" })
                {
                    // Literals match by prefix, so "nullx" consumes "null" and then fails on the
                    // trailing or delimiter check.
                    if (text.Substring(cursor).StartsWith(literal, StringComparison.Ordinal)) { cursor += literal.Length; return literal == "null" ? null : (object)(literal == "true"); }
                }
                // JSON number grammar with no plus sign or leading zeros. A value too large for a
                // double is rejected, whether TryParse fails or returns infinity.
                var match = Regex.Match(text.Substring(cursor), @"^-?(?:0|[1-9]\d*)(?:\.\d+)?(?:[eE][+-]?\d+)?", RegexOptions.CultureInvariant);
                double number;
                if (!match.Success || !double.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out number) || double.IsNaN(number) || double.IsInfinity(number)) { throw new SerializationException("Invalid evidence JSON scalar."); }
                cursor += match.Length; return number;
            }
        }
    }
}
