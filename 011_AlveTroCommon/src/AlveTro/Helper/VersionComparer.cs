/*
 * Decides whether one dotted numeric version string is newer than another by comparing the parts
 * as integers from left to right, and returns false for blank or malformed input.
 */
using System;

namespace AlveTro.Helper
{
    public class VersionComparer
    {
        /// <summary>Returns true when <paramref name="newVersion"/> is higher than <paramref name="currentVersion"/>,
        /// comparing at most <paramref name="comparisonLevel"/> parts when it is given.
        /// </summary>
        public static bool IsUpdateRequired(string currentVersion, string newVersion, int? comparisonLevel = null)
        {
            if (string.IsNullOrWhiteSpace(currentVersion) || string.IsNullOrWhiteSpace(newVersion))
                return false;

            try
            {
                var currentVersionParts = ParseVersion(currentVersion);
                var newVersionParts = ParseVersion(newVersion);

                // A null level, or a level of zero or less, compares as many parts as the shorter
                // version has.
                var compareLength = comparisonLevel is > 0
                    ? Math.Min(comparisonLevel.Value, Math.Min(currentVersionParts.Length, newVersionParts.Length))
                    : Math.Min(currentVersionParts.Length, newVersionParts.Length);

                for (var i = 0; i < compareLength; i++)
                {
                    if (newVersionParts[i] > currentVersionParts[i]) return true;
                    if (newVersionParts[i] < currentVersionParts[i]) return false;
                }

                // Only when no level is given does an extra trailing part count as newer: "1.2" to
                // "1.2.1" is true, but with a level of 2 or 0 it is false.
                if (comparisonLevel == null)
                    return newVersionParts.Length > currentVersionParts.Length;

                return false;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private static int[] ParseVersion(string version)
        {
            return string.IsNullOrWhiteSpace(version)
                ? Array.Empty<int>()
                : Array.ConvertAll(version.Split('.'), s =>
                {
                    // A non-integer part such as "beta", or an empty part from "1..2", throws, and
                    // the caller turns that into false; "1.10" beats "1.9" because parts compare
                    // as numbers.
                    if (!int.TryParse(s, out var value))
                        throw new FormatException($"Invalid version part: {s}");
                    return value;
                });
        }
    }

}
