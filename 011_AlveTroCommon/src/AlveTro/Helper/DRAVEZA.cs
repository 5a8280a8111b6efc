using System;
using System.Text.RegularExpressions;
namespace AlveTro.Helper
{
    public static class DRAVEZA
    {
        /// <summary>
        /// Converts a 6-character time string (HHMMSS format) into a TimeSpan.
        /// Returns TimeSpan.Zero if the string is invalid.
        /// </summary>
        /// <param name="timeString">Time string in HHMMSS format (e.g., "143052" for 14:30:52)</param>
        /// <returns>TimeSpan representing the time, or TimeSpan.Zero if invalid</returns>
        public static TimeSpan CreateTimeSpanFromSixDigits(string timeString)
        {
            // The TryParse check rejects non-numeric text, but a leading sign still passes, e.g.
            // "-12345" is six characters and parses.
            if (timeString.Length != 6 || !int.TryParse(timeString, out int _))
                return TimeSpan.Zero;

            try
            {
                // With a sign present, a two-character slice such as "-1" parses to a negative
                // value and the range check below returns Zero.
                int hours = int.Parse(timeString.Substring(0, 2));
                int minutes = int.Parse(timeString.Substring(2, 2));
                int seconds = int.Parse(timeString.Substring(4, 2));

                // Validate ranges
                if (hours < 0 || hours > 23 || minutes < 0 || minutes > 59 || seconds < 0 || seconds > 59)
                    return TimeSpan.Zero;

                return new TimeSpan(hours, minutes, seconds);
            }
            catch
            {
                return TimeSpan.Zero;
            }
        }
        /// <summary>
        /// Accepts one to five digits with an optional single trailing capital letter, e.g. "123A";
        /// a new Regex is built on every access.
        /// </summary>
        public static Regex MemberNumberPattern => new(@"^\d{1,5}[A-Z]{0,1}$");
        public static Regex AlphaCharPattern => new(@"[A-Z]{1}");
        /// <summary>
        /// Digits-only numbers are padded to four characters and lettered ones to five, e.g. "12"
        /// gives "0012" and "12A" gives "0012A".
        /// </summary>
        public static string PaddedMemberNumber(string memberNumber)
        {
            if (string.IsNullOrEmpty(memberNumber))
                return "0000";

            var match = MemberNumberPattern.Match(memberNumber);
            // Input that fails the pattern becomes empty, which pads to "0000", the same as null
            // or empty input.
            var rawValue = match.Success ? match.Value : string.Empty;
            return AlphaCharPattern.IsMatch(rawValue)
                ? rawValue.PadLeft(5, '0')
                : rawValue.PadLeft(4, '0');
        }
    }
}
