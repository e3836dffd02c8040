/*
 * Recovers a UTC timestamp for a file from a date and time written in its name, falling back to
 * the file's last write time in UTC. It also offers a culture-invariant check for whether a value
 * is numeric.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SyvoMex.Common.Infrastructure
{
    public static class HelperMethods
    {
        public static DateTime GetUtcDateTimeFromFileInfo(this FileInfo fileInfo)
        {
            // A name ending in Z is taken as already UTC; the next pattern also matches such
            // names, so this one must be tried first.
            var acquisitionDateRegex = new Regex(@"\d{4}-\d{2}-\d{2}T\d{2}-\d{2}-\d{2}-\d{3}Z");

            var acquisitionTimeRegex = new Regex(@"\d{4}-\d{2}-\d{2}T\d{2}-\d{2}-\d{2}-\d{3}");
            // An A or B after the hour marks local time. Inside an ambiguous fall-back hour, A
            // resolves with the daylight offset and B with the standard offset.
            var acquisitionTimeRegexLocalTime = new Regex(@"\d{4}-\d{2}-\d{2}T\d{2}A-\d{2}-\d{2}-\d{3}");
            var acquisitionTimeRegexLocalTimeAlternate = new Regex(@"\d{4}-\d{2}-\d{2}T\d{2}B-\d{2}-\d{2}-\d{3}");

            var acquisitionDateMatch = acquisitionDateRegex.Match(fileInfo.Name);

            if (acquisitionDateMatch.Success)
            {
                // The parsed value has Kind Unspecified and is returned as UTC without any
                // conversion; if parsing fails, the local-time patterns are tried next.
                if (DateTime.TryParseExact(acquisitionDateMatch.Value.Replace("Z", ""), "yyyy-MM-ddTHH-mm-ss-fff", CultureInfo.InvariantCulture, DateTimeStyles.None, out var utcAcquisitionDateTime))
                    return utcAcquisitionDateTime;
            }

            var acquisitionTimeNormalMatch = acquisitionTimeRegex.Match(fileInfo.Name);

            var fileDateTime = DateTime.MinValue;

            if (acquisitionTimeNormalMatch.Success)
            {
                // No marker means null is passed, so an ambiguous hour is treated as standard
                // time.
                fileDateTime = GetUtcDateTimeFromString(acquisitionTimeNormalMatch.Value);
            }
            else
            {
                var acquisitionTimeDaylightMatch = acquisitionTimeRegexLocalTime.Match(fileInfo.Name);
                var acquisitionTimeStandardMatch = acquisitionTimeRegexLocalTimeAlternate.Match(fileInfo.Name);

                if (acquisitionTimeDaylightMatch.Success)
                {
                    fileDateTime = GetUtcDateTimeFromString(acquisitionTimeDaylightMatch.Value.Replace("A", ""), false);
                }
                else if (acquisitionTimeStandardMatch.Success)
                {
                    fileDateTime = GetUtcDateTimeFromString(acquisitionTimeStandardMatch.Value.Replace("B", ""), true);
                }
            }

            // DateTime.MinValue means nothing parsed, e.g. no pattern matched or a match such as
            // month 13 failed parsing.
            return fileDateTime > DateTime.MinValue ? fileDateTime : fileInfo.LastWriteTimeUtc;
        }

        private static DateTime GetUtcDateTimeFromString(string dateTimeString, bool? ambiguousTimeIsStandardTime = null)
        {
            var ambiguousIsStandardTime = ambiguousTimeIsStandardTime ?? true;

            if (DateTime.TryParseExact(dateTimeString, "yyyy-MM-ddTHH-mm-ss-fff", CultureInfo.InvariantCulture, DateTimeStyles.None, out var localizedDateTime))
            {
                if (TimeZoneInfo.Local.IsAmbiguousTime(localizedDateTime))
                {
                    // E.g. with a base offset of +01:00 and ambiguous offsets of +01:00 and
                    // +02:00, local 02:30 becomes 01:30 as standard or 00:30 as daylight.
                    return ambiguousIsStandardTime ? localizedDateTime - TimeZoneInfo.Local.BaseUtcOffset : localizedDateTime - TimeZoneInfo.Local.GetAmbiguousTimeOffsets(localizedDateTime).Where(ambiguousTimeOffset => ambiguousTimeOffset != TimeZoneInfo.Local.BaseUtcOffset).First();
                }

                // Unambiguous times are converted with the local zone's rules through the TimeZone
                // API.
                return TimeZone.CurrentTimeZone.ToUniversalTime(localizedDateTime);
            }

            return DateTime.MinValue;
        }

        /// <summary>
        /// Converts the object to its invariant string and parses it with NumberStyles.Any; a
        /// non-null value that fails gives false with value 0, not null.
        /// </summary>
        public static bool IsNumeric(object expression, out double? value)
        {
            if (expression == null)
            {
                value = null;
                return false;
            }

            var valueChecked = double.TryParse(Convert.ToString(expression, CultureInfo.InvariantCulture), NumberStyles.Any, NumberFormatInfo.InvariantInfo, out var number);

            value = number;

            return valueChecked;
        }
    }
}
