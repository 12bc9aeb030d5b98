/*
 * Turns a validated receipt document into printable lines for 58 mm or 80 mm paper. Each block
 * becomes one or more lines that keep the block's kind and style. Text is wrapped at 32 or 48
 * columns, with East Asian wide characters counting as two columns, and cut blocks become single
 * empty cut lines.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace EvviRa.MerchantTerminal.Printing
{
    /// <summary>
    /// A centered, bold, double-height line is a large heading and keeps scale 1; any other
    /// double-height line gets scale 2.
    /// </summary>
    public sealed class ReceiptLayoutLine { public string Kind { get; set; } public string Text { get; set; } public string Align { get; set; } public bool Bold { get; set; } public bool DoubleHeight { get; set; } public bool Small { get; set; } public bool IsLargeHeading { get { return DoubleHeight && Bold && string.Equals(Align, "center", StringComparison.Ordinal); } } public float HeightScale { get { return !DoubleHeight || IsLargeHeading ? 1f : 2f; } } }
    public static class ReceiptLayoutEngine
    {
        public static IList<ReceiptLayoutLine> Layout(OrderReceiptDocument document, int paperWidthMm)
        {
            if (document == null) throw new ArgumentNullException("document"); document.Validate();
            // 58 mm maps to 32 columns and 80 mm to 48; any other width throws after validation
            // has already run.
            int columns = paperWidthMm == 58 ? 32 : paperWidthMm == 80 ? 48 : 0; if (columns == 0) throw new ArgumentOutOfRangeException("paperWidthMm");
            List<ReceiptLayoutLine> lines = new List<ReceiptLayoutLine>();
            foreach (OrderReceiptBlock block in document.Blocks)
            {
                if (block.Kind == "cut") { lines.Add(new ReceiptLayoutLine { Kind = "cut", Text = string.Empty }); continue; }
                // A ticket with a pickup code prints the prefixed code instead of its order
                // number.
                string text = block.Kind == "ticket" && !string.IsNullOrWhiteSpace(block.AlternateText) ? "取餐码：" + block.AlternateText : block.Text ?? string.Empty;
                foreach (string item in Wrap(text, columns)) lines.Add(new ReceiptLayoutLine { Kind = block.Kind, Text = item, Align = block.Align, Bold = block.Bold, DoubleHeight = block.DoubleHeight, Small = block.Small });
            }
            return lines;
        }
        public static IList<string> Wrap(string value, int columns)
        {
            if (columns < 8) throw new ArgumentOutOfRangeException("columns");
            // CRLF and lone CR become LF, so every kind of line break starts a new paragraph.
            value = (value ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
            List<string> lines = new List<string>();
            // An empty paragraph still yields one empty line, so blank lines are kept as paper
            // feed.
            foreach (string paragraph in value.Split('\n')) { if (paragraph.Length == 0) { lines.Add(string.Empty); continue; }
                // Greedy fill: a character that would push the width past the limit starts a new
                // line, unless the current line is empty. At 32 columns, 16 wide characters fill
                // 32 cells and the 17th starts a new line.
                StringBuilder current = new StringBuilder(); int width = 0; for (int index = 0; index < paragraph.Length;) { int codePoint = char.ConvertToUtf32(paragraph, index); int units = char.IsSurrogatePair(paragraph, index) ? 2 : 1; int cell = DisplayWidth(codePoint); if (width > 0 && width + cell > columns) { lines.Add(current.ToString()); current.Clear(); width = 0; } current.Append(paragraph, index, units); width += cell; index += units; }
                lines.Add(current.ToString()); }
            return lines;
        }
        /// <summary>
        /// Returns 2 for Hangul Jamo, CJK and Yi ranges, Hangul syllables, fullwidth and
        /// compatibility forms and part of the emoji range, and 1 for everything else.
        /// </summary>
        private static int DisplayWidth(int codePoint) { return codePoint >= 0x1100 && (codePoint <= 0x115f || codePoint == 0x2329 || codePoint == 0x232a || (codePoint >= 0x2e80 && codePoint <= 0xa4cf && codePoint != 0x303f) || (codePoint >= 0xac00 && codePoint <= 0xd7a3) || (codePoint >= 0xf900 && codePoint <= 0xfaff) || (codePoint >= 0xfe10 && codePoint <= 0xfe19) || (codePoint >= 0xfe30 && codePoint <= 0xfe6f) || (codePoint >= 0xff00 && codePoint <= 0xff60) || (codePoint >= 0xffe0 && codePoint <= 0xffe6) || (codePoint >= 0x1f300 && codePoint <= 0x1f64f)) ? 2 : 1; }
    }
}
