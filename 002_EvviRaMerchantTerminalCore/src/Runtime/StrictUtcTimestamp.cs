/*
 * Parses wire timestamps whose suffix is exactly Z or +00:00, matching the rest against fixed
 * invariant-culture formats. Normalize rewrites accepted input into the round-trip form, or throws
 * ArgumentException.
 */
using System;
using System.Globalization;

namespace EvviRa.MerchantTerminal.Runtime;

/// <summary>
/// Accepts only unambiguous UTC wire timestamps before general date parsing.
/// Local offsets, zone names, and missing zone designators are rejected.
/// </summary>
public static class StrictUtcTimestamp
{
    /// <summary>
    /// Seconds are mandatory, and a fraction, when present, has one to seven digits, the most
    /// DateTime can hold.
    /// </summary>
    private static readonly string[] Formats =
    {
        "yyyy-MM-dd'T'HH:mm:ss",
        "yyyy-MM-dd'T'HH:mm:ss.f",
        "yyyy-MM-dd'T'HH:mm:ss.ff",
        "yyyy-MM-dd'T'HH:mm:ss.fff",
        "yyyy-MM-dd'T'HH:mm:ss.ffff",
        "yyyy-MM-dd'T'HH:mm:ss.fffff",
        "yyyy-MM-dd'T'HH:mm:ss.ffffff",
        "yyyy-MM-dd'T'HH:mm:ss.fffffff"
    };

    public static bool TryParse(string value, out DateTimeOffset parsed)
    {
        parsed = default;
        // Inputs over 64 characters are refused before any parsing.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 64)
        {
            return false;
        }

        string wallTime;
        // Lowercase z, -00:00 and +0000 all fall through to the rejecting branch.
        if (value.EndsWith("Z", StringComparison.Ordinal))
        {
            wallTime = value.Substring(0, value.Length - 1);
        }
        else if (value.EndsWith("+00:00", StringComparison.Ordinal))
        {
            wallTime = value.Substring(0, value.Length - 6);
        }
        else
        {
            return false;
        }

        if (!DateTime.TryParseExact(
                wallTime,
                Formats,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var dateTime))
        {
            return false;
        }

        // The wall time is taken as already being UTC and pinned to offset zero.
        parsed = new DateTimeOffset(
            DateTime.SpecifyKind(dateTime, DateTimeKind.Unspecified),
            TimeSpan.Zero);
        return true;
    }

    public static string Normalize(string value)
    {
        if (!TryParse(value, out var parsed))
        {
            throw new ArgumentException("UTC RFC3339 timestamp is invalid.", nameof(value));
        }

        // Output always has seven fraction digits and a trailing Z, so an input ending ".5+00:00"
        // comes back ending ".5000000Z".
        return parsed.UtcDateTime.ToString("O", CultureInfo.InvariantCulture);
    }
}
