/*
 * Works out panel minimum sizes and a splitter position for a two-panel split container from its
 * width.
 */
namespace EvviRa.MerchantTerminal.Windows.Compatibility;

internal struct SplitContainerLayout
{
    public int Panel1MinSize { get; set; }

    public int Panel2MinSize { get; set; }

    public int SplitterDistance { get; set; }
}

internal static class SplitContainerLayoutPolicy
{
    private const int PreferredPanel1MinSize = 280;
    private const int PreferredPanel2MinSize = 340;
    private const int PreferredPanel1Percent = 45;

    /// <summary>
    /// Keeps both order panels visible in narrow terminal windows while preserving
    /// the 280/340 split when the container has enough space.
    /// </summary>
    public static bool TryCalculate(int width, int splitterWidth, out SplitContainerLayout layout)
    {
        layout = default;
        // A width no wider than the splitter, or a negative splitter width, leaves no room for
        // panels, so layout stays default and false is returned.
        if (width <= splitterWidth || splitterWidth < 0)
        {
            return false;
        }

        var usableWidth = width - splitterWidth;
        const int preferredRequired = PreferredPanel1MinSize + PreferredPanel2MinSize;
        int panel1Min;
        int panel2Min;
        if (usableWidth >= preferredRequired)
        {
            panel1Min = PreferredPanel1MinSize;
            panel2Min = PreferredPanel2MinSize;
        }
        else
        {
            // Below 620 usable pixels the minimums shrink in the 280:340 ratio and panel 2 takes
            // the remainder, so they sum to the usable width; the long cast keeps the product from
            // overflowing.
            panel1Min = (int)((long)usableWidth * PreferredPanel1MinSize / preferredRequired);
            panel2Min = usableWidth - panel1Min;
        }

        var maxSplitterDistance = usableWidth - panel2Min;
        var preferredSplitterDistance = (int)((long)usableWidth * PreferredPanel1Percent / 100);
        // The splitter aims at 45% of the usable width, held between the minimums: usable 1000
        // gives 450, while usable 310 gives minimums 140 and 170 and a distance of 140, since 45%
        // is 139.
        var splitterDistance = Math.Max(
            panel1Min,
            Math.Min(maxSplitterDistance, preferredSplitterDistance));

        layout = new SplitContainerLayout
        {
            Panel1MinSize = panel1Min,
            Panel2MinSize = panel2Min,
            SplitterDistance = splitterDistance
        };
        return true;
    }
}
