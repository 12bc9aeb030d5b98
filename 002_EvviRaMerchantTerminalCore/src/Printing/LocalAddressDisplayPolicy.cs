/*
 * Turns a raw address string into printable text. Whitespace is collapsed, empty input becomes the
 * Unavailable placeholder, and a verified address is returned whole. An unverified address loses
 * its leading administrative part, the text carrying suffixes such as 省, 市, 区 or 自治区, so that only
 * the local remainder is shown. LooksLikeAdministrativePrefix first decides whether such a prefix
 * is present; ProjectLocalAddressByText then walks whitespace- and separator-delimited segments,
 * asks TextAdministrativeSegmentEnd how much of each one is administrative, and checks the
 * remainder again. Both detectors share the same suffix tables and predicates, look at no more
 * than the first 20 characters of a segment, and keep no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace EvviRa.MerchantTerminal.Printing;

public static class LocalAddressDisplayPolicy
{
    /// <summary>
    /// Returned instead of address text when the input is empty, when stripping leaves nothing, or
    /// when what is left still looks administrative.
    /// </summary>
    public const string Unavailable = "地址待同步";

    /// <summary>
    /// Example: "  科技路 1号 " with verified true comes back as "科技路 1号". With verified false it also
    /// comes back unchanged, because no segment carries an administrative suffix.
    /// </summary>
    public static string ForDisplay(string value, bool verified = false)
    {
        var normalized = Normalize(value);
        if (normalized.Length == 0)
        {
            return Unavailable;
        }

        if (verified)
        {
            return normalized;
        }

        return ProjectLocalAddressByText(normalized);
    }

    /// <summary>
    /// Trims both ends and collapses every inner run of whitespace to one ASCII space, so "a \t\n
    /// b" becomes "a b". Null or all-whitespace input gives an empty string.
    /// </summary>
    private static string Normalize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(value.Trim().Length);
        var pendingSpace = false;
        foreach (var character in value.Trim())
        {
            if (char.IsWhiteSpace(character))
            {
                // A space is owed only once something has been written, and it is emitted lazily
                // before the next visible character, so no run of whitespace ever yields two
                // spaces.
                pendingSpace = builder.Length > 0;
                continue;
            }

            if (pendingSpace)
            {
                builder.Append(' ');
                pendingSpace = false;
            }

            builder.Append(character);
        }

        return builder.ToString();
    }

    /// <summary>
    /// True when the text starts with one of the six listed names, or when its leading segments
    /// show a strong suffix, two ambiguous suffixes in one segment, a confident match, or two
    /// ambiguous suffixes spread over consecutive segments.
    /// </summary>
    private static bool LooksLikeAdministrativePrefix(string value)
    {
        if (value.StartsWith("北京市", StringComparison.Ordinal) ||
            value.StartsWith("天津市", StringComparison.Ordinal) ||
            value.StartsWith("上海市", StringComparison.Ordinal) ||
            value.StartsWith("重庆市", StringComparison.Ordinal) ||
            value.StartsWith("香港特别行政区", StringComparison.Ordinal) ||
            value.StartsWith("澳门特别行政区", StringComparison.Ordinal))
        {
            return true;
        }

        var segments = SplitInitialSegments(value);
        var ambiguousCount = 0;
        foreach (var segment in segments)
        {
            var scan = ScanAdministrativeSegment(segment);
            if (scan.Strong || scan.AmbiguousCount >= 2 || scan.Confident)
            {
                return true;
            }
            // The first segment with no ambiguous suffix ends the scan, so administrative-looking
            // words later in the address do not count.
            if (scan.AmbiguousCount == 0)
            {
                break;
            }
            ambiguousCount += scan.AmbiguousCount;
            if (ambiguousCount >= 2)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Trace for "广东省深圳市南山区科技路1号": TextAdministrativeSegmentEnd returns 9, ending after 南山区. The
    /// next pass over "科技路1号" consumes 0, so the loop stops at index 9, and "科技路1号" is returned
    /// because it no longer looks administrative.
    /// </summary>
    private static string ProjectLocalAddressByText(string value)
    {
        if (!LooksLikeAdministrativePrefix(value))
        {
            return value;
        }

        var index = 0;
        while (index < value.Length)
        {
            while (index < value.Length &&
                   (char.IsWhiteSpace(value[index]) || IsAddressSeparator(value[index])))
            {
                index++;
            }

            // Only separators after the administrative part means there is no local part to print.
            if (index >= value.Length)
            {
                return Unavailable;
            }

            var segmentStart = index;
            while (index < value.Length &&
                   !char.IsWhiteSpace(value[index]) &&
                   !IsAddressSeparator(value[index]))
            {
                index++;
            }

            // Only the current segment is passed, so the consumed count is relative to
            // segmentStart.
            var consumed = TextAdministrativeSegmentEnd(
                value.Substring(segmentStart, index - segmentStart));
            if (consumed == 0)
            {
                // Rewinding to the segment start keeps this non-administrative segment in the
                // remainder.
                index = segmentStart;
                break;
            }

            // Consumed can stop inside the segment; the next pass then starts mid-segment with the
            // rest of it, because there are no separators to skip.
            index = segmentStart + consumed;
        }

        // Index 0 means the prefix check fired but nothing could be stripped. Reaching the end
        // means everything was administrative. Both cases give Unavailable rather than the full
        // address.
        if (index == 0 || index >= value.Length)
        {
            return Unavailable;
        }

        var remainder = value.Substring(index).Trim();
        // This character list matches IsAddressSeparator; the two must stay in step.
        remainder = remainder.TrimStart(
            ',', '，', ';', '；', '/', '|', '、', ':', '：', '-', '－', '—');
        remainder = Normalize(remainder);
        // A remainder that still looks administrative is withheld as well, so a partly stripped
        // prefix is never printed.
        if (remainder.Length == 0 || LooksLikeAdministrativePrefix(remainder))
        {
            return Unavailable;
        }

        return remainder;
    }

    /// <summary>
    /// Returns the end of the furthest accepted suffix within the first 20 characters, or 0 when
    /// none is accepted. Unlike ScanAdministrativeSegment, the stem here is always everything
    /// before the suffix, not only the text since the previous suffix.
    /// </summary>
    private static int TextAdministrativeSegmentEnd(string segment)
    {
        var limit = Math.Min(segment.Length, 20);
        var end = 0;
        // Starting at 1 means a suffix character at position 0 never counts.
        for (var index = 1; index < limit; index++)
        {
            var suffix = AdministrativeSuffixLength(segment, index, limit);
            if (suffix == 0)
            {
                continue;
            }

            var suffixText = segment.Substring(index, suffix);
            var stem = segment.Substring(0, index);
            // Once detail text appears before a suffix, scanning stops and later suffixes stay in
            // the local part. The one exception is a 市 whose stem LikelyAdministrativeCityStem
            // accepts.
            if (ContainsAddressDetailMarker(stem) &&
                !(suffixText == "市" && LikelyAdministrativeCityStem(stem, segment.Substring(index + suffix))))
            {
                break;
            }
            // Local labels such as 开发区 are skipped without ending the scan, so a real suffix after
            // them can still extend the end.
            if (stem.Length == 0 || IsLikelyLocalLabel(stem, suffixText[0]))
            {
                continue;
            }
            if (IsStrongAdministrativeSuffix(segment, index, limit))
            {
                end = index + suffix;
                continue;
            }
            if (suffixText == "县" && stem.Length >= 2)
            {
                end = index + suffix;
                continue;
            }
            if (suffixText == "市" &&
                IsKnownMunicipality(segment.Substring(0, index + suffix)))
            {
                end = index + suffix;
                continue;
            }
            // An ambiguous suffix that closes the segment is accepted without further evidence.
            if (index + suffix >= segment.Length)
            {
                end = index + suffix;
                continue;
            }

            var tail = segment.Substring(index + suffix);
            // A mid-segment 市, 区 or 旗 is accepted only with a stem of two or more characters and
            // detail text after it; otherwise it stays in the local part.
            if ((suffixText == "市" || suffixText == "区" || suffixText == "旗") &&
                stem.Length >= 2 &&
                ContainsAddressDetailMarker(tail))
            {
                end = index + suffix;
            }
        }

        return end;
    }

    /// <summary>
    /// Result of ScanAdministrativeSegment. Strong marks a strong suffix, AmbiguousCount counts the
    /// accepted 市, 县, 区 or 旗 suffixes found before it, and Confident marks evidence that one of
    /// them is administrative.
    /// </summary>
    private struct AdministrativeSegmentScan
    {
        public AdministrativeSegmentScan(
            bool strong, int ambiguousCount, bool confident)
        {
            Strong = strong;
            AmbiguousCount = ambiguousCount;
            Confident = confident;
        }

        public bool Strong { get; }
        public int AmbiguousCount { get; }
        public bool Confident { get; }
    }

    /// <summary>
    /// Splits on whitespace and IsAddressSeparator characters and drops empty pieces, so "a,,b c"
    /// gives three segments.
    /// </summary>
    private static List<string> SplitInitialSegments(string value)
    {
        var segments = new List<string>();
        var start = 0;
        for (var index = 0; index < value.Length; index++)
        {
            if (char.IsWhiteSpace(value[index]) || IsAddressSeparator(value[index]))
            {
                if (index > start)
                {
                    segments.Add(value.Substring(start, index - start));
                }
                start = index + 1;
            }
        }
        if (start < value.Length)
        {
            segments.Add(value.Substring(start));
        }
        return segments;
    }

    /// <summary>
    /// Walks the first 20 characters and measures each stem from just after the previous suffix. A
    /// strong suffix returns at once; each ambiguous suffix adds to the count and may set
    /// Confident.
    /// </summary>
    private static AdministrativeSegmentScan ScanAdministrativeSegment(string segment)
    {
        // A single character cannot hold both a stem and a suffix.
        if (segment.Length < 2)
        {
            return new AdministrativeSegmentScan(false, 0, false);
        }

        var limit = Math.Min(segment.Length, 20);
        var start = 0;
        var ambiguousCount = 0;
        var confident = false;
        for (var index = 0; index < limit; index++)
        {
            var character = segment[index];
            if (!(character == '市' ||
                  character == '县' ||
                  character == '区' ||
                  character == '旗' ||
                  IsStrongAdministrativeSuffix(segment, index, limit)))
            {
                continue;
            }

            var suffix = AdministrativeSuffixLength(segment, index, limit);
            if (suffix == 0)
            {
                continue;
            }

            var stem = segment.Substring(start, index - start);
            if (stem.Length == 0 || IsLikelyLocalLabel(stem, character))
            {
                // Moving past the whole suffix keeps its characters out of the next stem. The
                // minus one offsets the loop increment.
                start = index + suffix;
                index += suffix - 1;
                continue;
            }

            var tail = segment.Substring(index + suffix);
            if (ContainsAddressDetailMarker(stem) &&
                !(character == '市' && LikelyAdministrativeCityStem(stem, tail)))
            {
                // Detail text in the stem ends the scan with whatever has been counted so far.
                break;
            }
            if (IsStrongAdministrativeSuffix(segment, index, limit))
            {
                return new AdministrativeSegmentScan(true, ambiguousCount, true);
            }

            ambiguousCount++;
            // A 县 followed by more text is enough on its own to count as confident.
            if (character == '县' && tail.Length > 0)
            {
                confident = true;
            }
            if (index + suffix >= segment.Length ||
                IsKnownMunicipality(segment.Substring(0, index + suffix)) ||
                ((character == '市' || character == '区' || character == '旗')
                    && stem.Length >= 2 && ContainsAddressDetailMarker(tail)))
            {
                confident = true;
            }
            start = index + suffix;
            index += suffix - 1;
        }

        return new AdministrativeSegmentScan(false, ambiguousCount, confident);
    }

    /// <summary>
    /// True when one of the listed suffixes starts at index, compared ordinally, and fits inside
    /// limit.
    /// </summary>
    private static bool IsStrongAdministrativeSuffix(
        string value, int index, int limit)
    {
        var suffixes = new[]
        {
            "特别行政区", "自治区", "自治州", "地区", "盟", "省"
        };
        foreach (var suffix in suffixes)
        {
            if (index + suffix.Length <= limit &&
                string.Compare(value, index, suffix, 0, suffix.Length, StringComparison.Ordinal) == 0)
            {
                return true;
            }
        }
        return false;
    }

    private static int AdministrativeSuffixLength(string value, int index, int limit)
    {
        // Same list as in IsStrongAdministrativeSuffix; the two must stay identical. These
        // multi-character forms are tried before the single characters 市, 县, 区 and 旗, which give
        // 1.
        var suffixes = new[]
        {
            "特别行政区", "自治区", "自治州", "地区", "盟", "省"
        };
        foreach (var suffix in suffixes)
        {
            if (index + suffix.Length <= limit &&
                string.Compare(value, index, suffix, 0, suffix.Length, StringComparison.Ordinal) == 0)
            {
                return suffix.Length;
            }
        }
        return index < limit && (value[index] == '市' || value[index] == '县' ||
            value[index] == '区' || value[index] == '旗') ? 1 : 0;
    }

    private static bool IsKnownMunicipality(string value)
    {
        return value.StartsWith("北京市", StringComparison.Ordinal) ||
               value.StartsWith("上海市", StringComparison.Ordinal) ||
               value.StartsWith("天津市", StringComparison.Ordinal) ||
               value.StartsWith("重庆市", StringComparison.Ordinal);
    }

    /// <summary>
    /// A 市 after detail text still counts as a city when the stem has two or more characters and
    /// either ends in 庄, itself a detail marker, or is followed by another suffix or detail text.
    /// </summary>
    private static bool LikelyAdministrativeCityStem(string stem, string tail)
    {
        if (stem.Length < 2)
        {
            return false;
        }

        if (stem.EndsWith("庄", StringComparison.Ordinal))
        {
            return true;
        }

        return ContainsAdministrativeSuffix(tail) || ContainsAddressDetailMarker(tail);
    }

    /// <summary>
    /// Checks every position of the whole string, not only the first 20 characters.
    /// </summary>
    private static bool ContainsAdministrativeSuffix(string value)
    {
        for (var index = 0; index < value.Length; index++)
        {
            if (AdministrativeSuffixLength(value, index, value.Length) > 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// This is an ordinal substring test, so a single-character marker such as 道 counts even inside
    /// a longer word.
    /// </summary>
    private static bool ContainsAddressDetailMarker(string value)
    {
        var markers = new[]
        {
            "路", "街", "道", "巷", "弄", "号", "栋", "单元", "室", "村",
            "屯", "庄", "楼", "座", "小区", "社区", "花园", "嘉园", "家园",
            "公寓", "大厦", "广场", "园区", "市场", "商场", "学校", "医院",
            "酒店", "中心", "门店", "小镇", "别墅", "景区"
        };
        foreach (var marker in markers)
        {
            if (value.IndexOf(marker, StringComparison.Ordinal) >= 0)
            {
                return true;
            }
        }
        return false;
    }

    private static bool IsAddressSeparator(char value)
    {
        return value == ',' || value == '，' || value == ';' || value == '；' ||
               value == '/' || value == '|' || value == '、' ||
               value == ':' || value == '：' ||
               value == '-' || value == '－' || value == '—';
    }

    /// <summary>
    /// Only 区 can form a local label. A stem ending in one of the six listed characters, or a stem
    /// plus 区 ending in a listed label, marks an area inside a city rather than a district.
    /// </summary>
    private static bool IsLikelyLocalLabel(string stem, char suffix)
    {
        if (suffix != '区')
        {
            return false;
        }
        if (stem.EndsWith("小", StringComparison.Ordinal) ||
            stem.EndsWith("社", StringComparison.Ordinal) ||
            stem.EndsWith("园", StringComparison.Ordinal) ||
            stem.EndsWith("校", StringComparison.Ordinal) ||
            stem.EndsWith("厂", StringComparison.Ordinal) ||
            stem.EndsWith("景", StringComparison.Ordinal))
        {
            return true;
        }
        var whole = stem + suffix.ToString();
        var localLabels = new[]
        {
            "商业区", "开发区", "经济开发区", "高新区", "功能区", "生活区",
            "住宅区", "商贸区", "产业园区", "科技园区", "工业园区",
        };
        foreach (var label in localLabels)
        {
            if (whole.EndsWith(label, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }
}
