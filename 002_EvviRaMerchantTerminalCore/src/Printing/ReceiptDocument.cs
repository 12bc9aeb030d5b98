/*
 * Defines the serializable receipt model and the checks a document must pass before it is hashed
 * or laid out. Validate requires version 1 and between 1 and 256 blocks, then checks each block by
 * its kind. Text blocks limit their bytes and alignment, ticket blocks need non-blank text and
 * allow no styling, and cut blocks must be empty. Byte limits are measured on the UTF-8 encoding,
 * and strings with unpaired surrogates are rejected.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text;

namespace EvviRa.MerchantTerminal.Printing
{
    [DataContract]
    public sealed class OrderReceiptDocument
    {
        /// <summary>
        /// Limits are counted in UTF-8 bytes, not characters: 4096 bytes hold about 1365 three-byte
        /// CJK characters.
        /// </summary>
        private const int MaximumBlockCount = 256, MaximumTextBytes = 4096, MaximumTicketBytes = 160, MaximumAlternateTextBytes = 64;
        [DataMember(Name = "version")] public int Version { get; set; }
        [DataMember(Name = "blocks")] public List<OrderReceiptBlock> Blocks { get; set; }
        public void Validate()
        {
            if (Version != 1 || Blocks == null || Blocks.Count == 0 || Blocks.Count > MaximumBlockCount) throw new InvalidReceiptException("Receipt document is invalid.");
            foreach (OrderReceiptBlock block in Blocks)
            {
                if (block == null) throw new InvalidReceiptException("Receipt block is invalid.");
                // Kind is matched case-sensitively, and any other value, including null, throws.
                switch (block.Kind) { case "text": ValidateTextBlock(block); break; case "ticket": ValidateTicketBlock(block); break; case "cut": ValidateCutBlock(block); break; default: throw new InvalidReceiptException("Receipt block is invalid."); }
            }
        }
        private static void ValidateTextBlock(OrderReceiptBlock block)
        {
            // A null text passes. Alternate text is not allowed, and alignment must be absent,
            // "left" or "center".
            if (!HasValidUtf8Length(block.Text, MaximumTextBytes) || !string.IsNullOrEmpty(block.AlternateText) || (!string.IsNullOrEmpty(block.Align) && block.Align != "left" && block.Align != "center")) throw new InvalidReceiptException("Receipt text block is invalid.");
        }
        private static void ValidateTicketBlock(OrderReceiptBlock block)
        {
            // Ticket text must contain something other than whitespace. Alternate text may be null
            // but is capped at 64 bytes, and no alignment or style flag is allowed.
            if (!HasValidUtf8Length(block.Text, MaximumTicketBytes) || IsGoWhitespaceOnly(block.Text) || !HasValidUtf8Length(block.AlternateText, MaximumAlternateTextBytes) || !string.IsNullOrEmpty(block.Align) || block.Bold || block.DoubleHeight || block.Small) throw new InvalidReceiptException("Receipt ticket block is invalid.");
        }
        private static void ValidateCutBlock(OrderReceiptBlock block)
        {
            if (!string.IsNullOrEmpty(block.Text) || !string.IsNullOrEmpty(block.AlternateText) || !string.IsNullOrEmpty(block.Align) || block.Bold || block.DoubleHeight || block.Small) throw new InvalidReceiptException("Receipt cut block is invalid.");
        }
        /// <summary>
        /// Null counts as valid here. A string with a lone surrogate fails before its length is
        /// measured.
        /// </summary>
        private static bool HasValidUtf8Length(string value, int maximumBytes) { return value == null || (IsValidUtf16(value) && Encoding.UTF8.GetByteCount(value) <= maximumBytes); }
        /// <summary>
        /// Null or empty counts as whitespace only. The loop steps by code point, moving two units
        /// for a surrogate pair.
        /// </summary>
        private static bool IsGoWhitespaceOnly(string value)
        {
            if (string.IsNullOrEmpty(value)) return true;
            int index = 0;
            while (index < value.Length)
            {
                int codePoint = char.ConvertToUtf32(value, index);
                if (!IsGoWhitespace(codePoint)) return false;
                index += codePoint > 0xffff ? 2 : 1;
            }
            return true;
        }
        /// <summary>
        /// Tab through carriage return, space, next line, no-break space, the Unicode space
        /// separators and the line and paragraph separators count as whitespace; 0x200B does not.
        /// </summary>
        private static bool IsGoWhitespace(int codePoint) { return (codePoint >= 0x09 && codePoint <= 0x0d) || codePoint == 0x20 || codePoint == 0x85 || codePoint == 0xa0 || codePoint == 0x1680 || (codePoint >= 0x2000 && codePoint <= 0x200a) || codePoint == 0x2028 || codePoint == 0x2029 || codePoint == 0x202f || codePoint == 0x205f || codePoint == 0x3000; }
        /// <summary>
        /// A high surrogate must be followed by a low surrogate, which is then skipped. A low
        /// surrogate on its own fails.
        /// </summary>
        private static bool IsValidUtf16(string value)
        {
            for (int index = 0; index < value.Length; index++)
            {
                if (char.IsHighSurrogate(value[index]))
                {
                    if (index + 1 >= value.Length || !char.IsLowSurrogate(value[index + 1])) return false;
                    index++;
                }
                else if (char.IsLowSurrogate(value[index])) return false;
            }
            return true;
        }
    }
    /// <summary>
    /// Null strings and false flags are left out when serialized; the canonical hash form also
    /// skips empty strings and false flags.
    /// </summary>
    [DataContract]
    public sealed class OrderReceiptBlock
    {
        [DataMember(Name = "kind")] public string Kind { get; set; }
        [DataMember(Name = "text", EmitDefaultValue = false)] public string Text { get; set; }
        [DataMember(Name = "alternate_text", EmitDefaultValue = false)] public string AlternateText { get; set; }
        [DataMember(Name = "align", EmitDefaultValue = false)] public string Align { get; set; }
        [DataMember(Name = "bold", EmitDefaultValue = false)] public bool Bold { get; set; }
        [DataMember(Name = "double_height", EmitDefaultValue = false)] public bool DoubleHeight { get; set; }
        [DataMember(Name = "small", EmitDefaultValue = false)] public bool Small { get; set; }
    }
}
