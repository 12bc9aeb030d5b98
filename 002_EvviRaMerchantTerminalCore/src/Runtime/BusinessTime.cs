/*
 * Parses wire timestamps only when they carry an explicit zone, normalising them to UTC, and
 * formats them in the shops' fixed UTC+8 offset. When parsing fails, formatting falls back to the
 * raw text, or to empty for null.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace EvviRa.MerchantTerminal.Runtime;

/// <summary>
/// Wire instants carry an explicit zone; shops keep China Standard Time (UTC+8, no daylight saving).
/// </summary>
public static class BusinessTime
{
    public static readonly TimeSpan Offset = TimeSpan.FromHours(8);
    /// <summary>
    /// The zone must come after a T and end the string.
    /// </summary>
    private static readonly Regex ExplicitZone = new Regex(@"T.*(Z|[+-][0-9]{2}:[0-9]{2})$", RegexOptions.CultureInvariant);

    public static DateTimeOffset ParseInstant(string value)
    {
        if (value == null || !ExplicitZone.IsMatch(value))
        {
            throw new FormatException("Instant has no explicit zone.");
        }
        return DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.None).ToUniversalTime();
    }

    public static string FormatInstant(string instant, string format)
    {
        try
        {
            // Example: 02:00Z with format HH:mm yields 10:00.
            return ParseInstant(instant).ToOffset(Offset).ToString(format, CultureInfo.InvariantCulture);
        }
        catch (FormatException)
        {
            return instant ?? string.Empty;
        }
    }
}
