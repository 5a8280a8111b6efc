/*
 * Formats a duration as a single whole unit, truncating rather than rounding. For example, 90
 * seconds gives "1 minute" and 36 hours gives "1 day".
 */
namespace AlveTro.Common.Extensions
{
    using System;
    public static class TimeSpanExtensions
    {
        public static string ToHumanReadableString(this TimeSpan timespan)
        {
            // Spans under one second, including negative ones, are shown with two decimals, such
            // as "0.50 seconds".
            if (timespan.TotalSeconds < 1)
            {
                return $"{timespan.TotalSeconds:F2} seconds";
            }

            if (timespan.TotalMinutes < 1)
            {
                return $"{(int)timespan.TotalSeconds} second{(((int)timespan.TotalSeconds == 1) ? "" : "s")}";
            }

            if (timespan.TotalHours < 1)
            {
                return $"{(int)timespan.TotalMinutes} minute{(((int)timespan.TotalMinutes == 1) ? "" : "s")}";
            }

            if (timespan.TotalDays < 1)
            {
                return $"{(int)timespan.TotalHours} hour{(((int)timespan.TotalHours == 1) ? "" : "s")}";
            }

            return $"{(int)timespan.TotalDays} day{(((int)timespan.TotalDays == 1) ? "" : "s")}";
        }
    }
}
