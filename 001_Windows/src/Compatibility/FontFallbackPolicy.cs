/*
 * Returns new arrays of font family names, in order, for sans-serif and for monospace fallback.
 */
namespace EvviRa.MerchantTerminal.Windows.Compatibility;

internal static class FontFallbackPolicy
{
    public static string[] SansSerifFamilies() => new[]
    {
        "Microsoft YaHei UI",
        "Microsoft YaHei"
    };

    public static string[] MonospaceFamilies() => new[]
    {
        "Consolas",
        "Lucida Console"
    };
}
