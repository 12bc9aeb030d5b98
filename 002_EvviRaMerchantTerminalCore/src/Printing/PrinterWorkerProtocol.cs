/*
 * Defines the messages exchanged with a printer worker and the framing that carries them over a
 * stream. A request is validated, serialized to JSON through JsonCodec and written as a 4-byte
 * length followed by the payload. The other side reads the frame, deserializes and validates it,
 * and answers the same way with a response that must echo the request id. Serializing enforces a
 * size ceiling for each message kind, and framing enforces whatever limit the caller passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using EvviRa.MerchantTerminal.Diagnostics;
using EvviRa.MerchantTerminal.Serialization;

namespace EvviRa.MerchantTerminal.Printing
{
    [DataContract]
    public sealed class PrinterWorkerRequest
    {
        [DataMember(Name = "request_id")]
        public string RequestId { get; set; }

        [DataMember(Name = "operation")]
        public string Operation { get; set; }

        [DataMember(Name = "printer_name", EmitDefaultValue = false)]
        public string PrinterName { get; set; }

        /// <summary>
        /// EmitDefaultValue false leaves the width out of the JSON when it is 0, which is what an
        /// enumerate request must have.
        /// </summary>
        [DataMember(Name = "paper_width_mm", EmitDefaultValue = false)]
        public int PaperWidthMm { get; set; }

        [DataMember(Name = "document_name", EmitDefaultValue = false)]
        public string DocumentName { get; set; }

        [DataMember(Name = "document", EmitDefaultValue = false)]
        public OrderReceiptDocument Document { get; set; }

        /// <summary>
        /// Rejects a request unless its id is well formed and its operation is enumerate or print.
        /// Enumerate must leave every print field at its default. Print needs a printer name of 1
        /// to 100 characters, a paper width of 58 or 80, a document name of up to 128 characters
        /// and a document, which then runs its own Validate.
        /// </summary>
        public void Validate()
        {
            if (!ValidRequestId(RequestId) ||
                Operation != "enumerate" && Operation != "print")
            {
                throw new InvalidDataException("Printer worker request identity is invalid.");
            }
            if (Operation == "enumerate")
            {
                if (PrinterName != null || PaperWidthMm != 0 ||
                    DocumentName != null || Document != null)
                {
                    throw new InvalidDataException("Printer inventory request contains print fields.");
                }
                return;
            }
            if (string.IsNullOrWhiteSpace(PrinterName) || PrinterName.Length > 100 ||
                PaperWidthMm != 58 && PaperWidthMm != 80 ||
                string.IsNullOrWhiteSpace(DocumentName) || DocumentName.Length > 128 ||
                Document == null)
            {
                throw new InvalidDataException("Printer worker print request is invalid.");
            }
            Document.Validate();
        }

        /// <summary>
        /// Accepts exactly 32 characters from 0-9 and a-f; uppercase letters fail because they fall
        /// between '9' and 'a'.
        /// </summary>
        public static bool ValidRequestId(string value)
        {
            if (value == null || value.Length != 32) return false;
            foreach (var character in value)
            {
                if (character < '0' || character > '9' && character < 'a' || character > 'f')
                {
                    return false;
                }
            }
            return true;
        }
    }

    [DataContract]
    public sealed class PrinterWorkerResponse
    {
        [DataMember(Name = "request_id")]
        public string RequestId { get; set; }

        [DataMember(Name = "status")]
        public string Status { get; set; }

        [DataMember(Name = "safe_code")]
        public string SafeCode { get; set; }

        [DataMember(Name = "printers", EmitDefaultValue = false)]
        public List<string> Printers { get; set; }

        [DataMember(Name = "failure_evidence", EmitDefaultValue = false)]
        public RuntimeDiagnosticExceptionEvidence FailureEvidence { get; set; }

        // Local-only forensic object, intentionally excluded from IPC serialization.
        [IgnoreDataMember]
        public Exception DiagnosticError { get; set; }

        /// <summary>
        /// The id must be well formed and equal the expected one, the status must be one of five
        /// known values, and the safe code must be non-blank and at most 64 characters. A null
        /// printer list is replaced by an empty one, so Printers can be read after this returns. At
        /// most 256 names of 1 to 100 characters are allowed, only inventory_available may carry
        /// any, and failure evidence is refused alongside accepted or inventory_available.
        /// </summary>
        public void Validate(string expectedRequestId)
        {
            if (!PrinterWorkerRequest.ValidRequestId(RequestId) ||
                !string.Equals(RequestId, expectedRequestId, StringComparison.Ordinal) ||
                Status != "inventory_available" && Status != "inventory_unavailable" &&
                Status != "preflight_rejected" && Status != "accepted" &&
                Status != "unknown" ||
                string.IsNullOrWhiteSpace(SafeCode) || SafeCode.Length > 64)
            {
                throw new InvalidDataException("Printer worker response is invalid.");
            }
            Printers = Printers ?? new List<string>();
            if (Printers.Count > 256) throw new InvalidDataException("Printer worker response contains too many printers.");
            foreach (var printer in Printers)
            {
                if (string.IsNullOrWhiteSpace(printer) || printer.Length > 100)
                {
                    throw new InvalidDataException("Printer worker response contains an invalid printer.");
                }
            }
            if (Status != "inventory_available" && Printers.Count != 0)
            {
                throw new InvalidDataException("Printer worker response mixes operation results.");
            }
            if (FailureEvidence != null)
            {
                if (Status == "accepted" || Status == "inventory_available")
                {
                    throw new InvalidDataException("Printer worker response mixes success and error evidence.");
                }
                FailureEvidence.Validate();
            }
        }
    }

    /// <summary>
    /// The length header is in the machine's byte order, as BitConverter produces it, so both ends
    /// must share that byte order.
    /// </summary>
    public static class PrinterWorkerFrame
    {
        /// <summary>
        /// 4 MiB for requests, which carry the receipt document, and 256 KiB for responses.
        /// </summary>
        public const int MaximumRequestBytes = 4 * 1024 * 1024;
        public const int MaximumResponseBytes = 256 * 1024;

        /// <summary>
        /// An empty or oversized payload is refused before anything is written; otherwise the
        /// header, then the payload, are written and flushed.
        /// </summary>
        public static void Write(Stream stream, byte[] payload, int maximumBytes)
        {
            ValidateFrame(stream, payload, maximumBytes);
            var header = BitConverter.GetBytes(payload.Length);
            stream.Write(header, 0, header.Length);
            stream.Write(payload, 0, payload.Length);
            stream.Flush();
        }

        public static byte[] Read(Stream stream, int maximumBytes)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            if (maximumBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maximumBytes));
            // The length is checked before the body buffer is allocated, so a corrupt header
            // cannot force a large allocation; zero is refused because frames are never empty.
            var length = BitConverter.ToInt32(ReadExactly(stream, 4), 0);
            if (length <= 0 || length > maximumBytes)
            {
                throw new InvalidDataException("Printer worker frame length is invalid.");
            }
            return ReadExactly(stream, length);
        }

        /// <summary>
        /// Same checks and order as Write, awaited with the caller's token.
        /// </summary>
        public static async Task WriteAsync(Stream stream, byte[] payload, int maximumBytes, CancellationToken cancellationToken)
        {
            ValidateFrame(stream, payload, maximumBytes);
            var header = BitConverter.GetBytes(payload.Length);
            await stream.WriteAsync(header, 0, header.Length, cancellationToken).ConfigureAwait(false);
            await stream.WriteAsync(payload, 0, payload.Length, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        public static async Task<byte[]> ReadAsync(Stream stream, int maximumBytes, CancellationToken cancellationToken)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            if (maximumBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maximumBytes));
            var length = BitConverter.ToInt32(await ReadExactlyAsync(stream, 4, cancellationToken).ConfigureAwait(false), 0);
            if (length <= 0 || length > maximumBytes)
            {
                throw new InvalidDataException("Printer worker frame length is invalid.");
            }
            return await ReadExactlyAsync(stream, length, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Validates before serializing so an invalid request fails on the sending side; the size
        /// limit applies to the encoded bytes.
        /// </summary>
        public static byte[] SerializeRequest(PrinterWorkerRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            request.Validate();
            var payload = JsonCodec.Serialize(request);
            if (payload.Length > MaximumRequestBytes)
            {
                throw new InvalidDataException("Printer worker request is too large.");
            }
            return payload;
        }

        /// <summary>
        /// The receiving side validates again, since the bytes come from another process.
        /// </summary>
        public static PrinterWorkerRequest DeserializeRequest(byte[] payload)
        {
            var request = JsonCodec.Deserialize<PrinterWorkerRequest>(payload);
            if (request == null)
            {
                throw new InvalidDataException("Printer worker request is missing.");
            }
            request.Validate();
            return request;
        }

        public static byte[] SerializeResponse(PrinterWorkerResponse response)
        {
            if (response == null) throw new ArgumentNullException(nameof(response));
            // Validated against its own id, so this checks only form; matching the request is left
            // to DeserializeResponse.
            response.Validate(response.RequestId);
            var payload = JsonCodec.Serialize(response);
            if (payload.Length > MaximumResponseBytes)
            {
                throw new InvalidDataException("Printer worker response is too large.");
            }
            return payload;
        }

        /// <summary>
        /// Rejects a malformed response and any response whose id differs from the one the caller
        /// sent.
        /// </summary>
        public static PrinterWorkerResponse DeserializeResponse(byte[] payload, string expectedRequestId)
        {
            var response = JsonCodec.Deserialize<PrinterWorkerResponse>(payload);
            if (response == null)
            {
                throw new InvalidDataException("Printer worker response is missing.");
            }
            response.Validate(expectedRequestId);
            return response;
        }

        private static void ValidateFrame(Stream stream, byte[] payload, int maximumBytes)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            if (payload == null || payload.Length == 0 || payload.Length > maximumBytes)
            {
                throw new InvalidDataException("Printer worker frame is invalid.");
            }
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked; a return of 0 means the
        /// stream ended mid-frame and throws.
        /// </summary>
        private static byte[] ReadExactly(Stream stream, int length)
        {
            var buffer = new byte[length];
            var offset = 0;
            while (offset < length)
            {
                var read = stream.Read(buffer, offset, length - offset);
                if (read == 0) throw new EndOfStreamException("Printer worker frame ended early.");
                offset += read;
            }
            return buffer;
        }

        private static async Task<byte[]> ReadExactlyAsync(Stream stream, int length, CancellationToken cancellationToken)
        {
            var buffer = new byte[length];
            var offset = 0;
            while (offset < length)
            {
                var read = await stream.ReadAsync(buffer, offset, length - offset, cancellationToken).ConfigureAwait(false);
                if (read == 0) throw new EndOfStreamException("Printer worker frame ended early.");
                offset += read;
            }
            return buffer;
        }
    }
}
