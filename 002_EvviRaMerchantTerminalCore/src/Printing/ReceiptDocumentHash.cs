/*
 * Derives a stable SHA-256 fingerprint of a receipt document. CanonicalBytes validates the
 * document, writes it by hand as compact JSON with a fixed member order and fixed escaping, and
 * caps the result at 32768 bytes. Compute hashes those bytes into 64 lowercase hex digits, and
 * Matches compares that result with a supplied hash.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace EvviRa.MerchantTerminal.Printing
{
    public static class ReceiptDocumentHash
    {
        private const string HexDigits = "0123456789abcdef";
        private const int MaximumCanonicalReceiptBytes = 32768;
        /// <summary>
        /// Accepts exactly 64 lowercase hex digits. Uppercase fails, so expected hashes must be in
        /// the form Compute produces.
        /// </summary>
        public static bool IsValid(string value)
        {
            if (value == null || value.Length != 64) return false;
            foreach (char character in value)
            {
                if (!((character >= '0' && character <= '9') || (character >= 'a' && character <= 'f'))) return false;
            }
            return true;
        }
        public static byte[] CanonicalBytes(OrderReceiptDocument document)
        {
            if (document == null) throw new ArgumentNullException("document");
            // Validation runs first, so Blocks, each block and each Kind are non-null while the
            // builder walks them.
            document.Validate();
            StringBuilder builder = new StringBuilder();
            builder.Append("{\"version\":");
            builder.Append(document.Version.ToString(CultureInfo.InvariantCulture));
            builder.Append(",\"blocks\":[");
            // Blocks keep their list order, so reordering them changes the hash.
            for (int index = 0; index < document.Blocks.Count; index++)
            {
                if (index > 0) builder.Append(',');
                AppendBlock(builder, document.Blocks[index]);
            }
            builder.Append("]}");
            byte[] bytes = Encoding.UTF8.GetBytes(builder.ToString());
            // The limit applies to the final UTF-8 bytes, after escaping has lengthened the text.
            if (bytes.Length > MaximumCanonicalReceiptBytes) throw new InvalidReceiptException("Canonical receipt is too large.");
            return bytes;
        }
        public static string Compute(OrderReceiptDocument document)
        {
            byte[] canonical = CanonicalBytes(document);
            byte[] hash;
            using (SHA256 sha256 = SHA256.Create()) { hash = sha256.ComputeHash(canonical); }
            // Each byte becomes two hex characters, high nibble first: 0xA3 gives 'a' and then
            // '3'.
            char[] chars = new char[hash.Length * 2];
            for (int index = 0; index < hash.Length; index++)
            {
                chars[index * 2] = HexDigits[hash[index] >> 4];
                chars[index * 2 + 1] = HexDigits[hash[index] & 15];
            }
            return new string(chars);
        }
        /// <summary>
        /// The document hash is computed before the expected value is checked, so an invalid
        /// document throws even when the expected hash is malformed. The loop ORs together the XOR
        /// of every character pair instead of stopping at the first difference.
        /// </summary>
        public static bool Matches(OrderReceiptDocument document, string expectedHash)
        {
            string actual = Compute(document);
            if (!IsValid(expectedHash)) return false;
            int difference = 0;
            for (int index = 0; index < actual.Length; index++) { difference |= actual[index] ^ expectedHash[index]; }
            return difference == 0;
        }
        /// <summary>
        /// Member order is fixed as kind, text, alternate_text, align, bold, double_height, small,
        /// with all members after kind written only when set. A cut block serializes as
        /// {"kind":"cut"}.
        /// </summary>
        private static void AppendBlock(StringBuilder builder, OrderReceiptBlock block)
        {
            builder.Append("{\"kind\":"); AppendString(builder, block.Kind);
            AppendOptionalString(builder, "text", block.Text);
            AppendOptionalString(builder, "alternate_text", block.AlternateText);
            AppendOptionalString(builder, "align", block.Align);
            AppendOptionalBoolean(builder, "bold", block.Bold);
            AppendOptionalBoolean(builder, "double_height", block.DoubleHeight);
            AppendOptionalBoolean(builder, "small", block.Small);
            builder.Append('}');
        }
        /// <summary>
        /// Null and empty strings are both omitted, so they produce the same hash.
        /// </summary>
        private static void AppendOptionalString(StringBuilder builder, string name, string value) { if (string.IsNullOrEmpty(value)) return; builder.Append(",\""); builder.Append(name); builder.Append("\":"); AppendString(builder, value); }
        /// <summary>
        /// Only true is written, so a false flag and an absent flag hash the same.
        /// </summary>
        private static void AppendOptionalBoolean(StringBuilder builder, string name, bool value) { if (!value) return; builder.Append(",\""); builder.Append(name); builder.Append("\":true"); }
        private static void AppendString(StringBuilder builder, string value)
        {
            builder.Append('"');
            for (int index = 0; index < value.Length; index++)
            {
                char character = value[index];
                switch (character)
                {
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    case '\b': builder.Append("\\b"); break;
                    case '\f': builder.Append("\\f"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    case '<': builder.Append("\\u003c"); break;
                    case '>': builder.Append("\\u003e"); break;
                    case '&': builder.Append("\\u0026"); break;
                    case '\u2028': builder.Append("\\u2028"); break;
                    case '\u2029': builder.Append("\\u2029"); break;
                    default:
                        if (character < ' ')
                        {
                            builder.Append("\\u00");
                            builder.Append(HexDigits[(character >> 4) & 15]); builder.Append(HexDigits[character & 15]);
                        }
                        else builder.Append(character);
                        break;
                }
            }
            builder.Append('"');
        }
    }
}
