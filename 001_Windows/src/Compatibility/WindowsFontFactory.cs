using System.Drawing;
using DrawingFont = System.Drawing.Font;
using DrawingFontStyle = System.Drawing.FontStyle;

namespace EvviRa.MerchantTerminal.Windows.Compatibility;

/// <summary>
/// Creates GDI+ fonts from a list of named families while preserving the
/// generic family fallback if a named system font is unavailable.
/// </summary>
internal static class WindowsFontFactory
{
    public static DrawingFont CreateSansSerif(float size, DrawingFontStyle style = default)
    {
        return Create(
            FontFallbackPolicy.SansSerifFamilies(),
            FontFamily.GenericSansSerif,
            size,
            style);
    }

    public static DrawingFont CreateMonospace(float size, DrawingFontStyle style = default)
    {
        return Create(
            FontFallbackPolicy.MonospaceFamilies(),
            FontFamily.GenericMonospace,
            size,
            style);
    }

    private static DrawingFont Create(
        string[] familyNames,
        FontFamily fallback,
        float size,
        DrawingFontStyle style)
    {
        foreach (var familyName in familyNames)
        {
            DrawingFont? candidate = null;
            try
            {
                candidate = new DrawingFont(familyName, size, style, GraphicsUnit.Point);
                // GDI+ may quietly substitute another family for a missing name, so only an exact
                // family match is accepted.
                if (string.Equals(
                        candidate.FontFamily.Name,
                        familyName,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }
            }
            catch (ArgumentException)
            {
                // Try the next explicit candidate, then the generic family fallback.
            }

            // Rejected candidates are disposed here; the returned font belongs to the caller.
            candidate?.Dispose();
        }

        // Reached only when no named family matched.
        return new DrawingFont(fallback, size, style, GraphicsUnit.Point);
    }
}
