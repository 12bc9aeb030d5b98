/*
 * Produces a plain-text preview by laying the receipt out for the paper width and writing each
 * non-cut line on its own line; validation comes from the layout step.
 */
using System.Text;

namespace EvviRa.MerchantTerminal.Printing
{
    public static class ReceiptTextRenderer
    {
        public static string Render(OrderReceiptDocument document, int paperWidthMm)
        {
            StringBuilder builder = new StringBuilder();
            foreach (ReceiptLayoutLine line in ReceiptLayoutEngine.Layout(document, paperWidthMm))
                if (line.Kind != "cut") builder.AppendLine(line.Text);
            return builder.ToString();
        }
    }
}
