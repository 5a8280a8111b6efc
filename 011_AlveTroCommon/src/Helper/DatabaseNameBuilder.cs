using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace AlveTro.Common.Helper
{
    /// <summary>
    /// Builds readable database names for generated stores and checks user-chosen names.
    /// </summary>
    public static class DatabaseNameBuilder
    {
        public const int MaxLength = 128;
        public const string DefaultDatabaseName = "AlveTro3";
        private static readonly string[] ReservedNames = { "master", "model", "msdb", "tempdb" };

        /// <summary>
        /// Builds VendorShort_StoreNumber_StoreName_DatabaseType.
        /// Returns an empty string when the main support details are not available yet.
        /// </summary>
        public static string BuildStoreDatabaseName(string vendorShort, string storeNumber, string storeName, string posTypeName)
        {
            if (string.IsNullOrWhiteSpace(vendorShort) ||
                string.IsNullOrWhiteSpace(storeNumber) ||
                string.IsNullOrWhiteSpace(storeName) ||
                string.IsNullOrWhiteSpace(posTypeName))
            {
                return string.Empty;
            }

            // Lowercasing first lets ToTitleCase recase all-caps words, so "BIG MART" becomes "Big
            // Mart". The result follows the current culture.
            var cleanedStoreName = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(Regex.Replace(storeName.ToLowerInvariant(), @"[^A-Za-z0-9 ]", string.Empty));
            var cleanedVendor = Regex.Replace(vendorShort, @"[^A-Za-z0-9]", string.Empty);
            var cleanedStoreNumber = Regex.Replace(storeNumber, @"[^A-Za-z0-9]", string.Empty);
            var cleanedPosType = Regex.Replace(posTypeName, @"[^A-Za-z0-9]", string.Empty);

            // A store name made only of symbols cleans to blanks, so this second check catches
            // what the whitespace check above lets through.
            if (cleanedVendor.Length == 0 || cleanedStoreNumber.Length == 0 || cleanedStoreName.Trim().Length == 0 || cleanedPosType.Length == 0)
            {
                return string.Empty;
            }

            var name = $"{cleanedVendor}_{cleanedStoreNumber}_{cleanedStoreName}_{cleanedPosType}";

            // Spaces become underscores; collapse any run of underscores and trim stray ones.
            name = Regex.Replace(name.Replace(' ', '_'), @"_{2,}", "_").Trim('_');

            // Truncation may end the name on an underscore, or cut into the store name or type.
            return name.Length <= MaxLength ? name : name.Substring(0, MaxLength);
        }

        /// <summary>
        /// Returns baseName if it is not already used; otherwise adds the lowest free -1 .. -100 suffix,
        /// then falls back to the supplied suffix or a timestamp.
        /// </summary>
        public static string MakeUnique(string baseName, IEnumerable<string>? existingNames, string? fallbackSuffix = null)
        {
            // Comparison ignores case, so "Store" and "store" clash.
            var existing = new HashSet<string>(existingNames ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            if (!existing.Contains(baseName))
            {
                return baseName;
            }

            for (var i = 1; i <= 100; i++)
            {
                var candidate = $"{baseName}-{i}";
                if (!existing.Contains(candidate)) return candidate;
            }

            // The -1 to -100 loop checks existing names, but this fallback is returned without
            // that check.
            return baseName + "-" + (fallbackSuffix ?? DateTime.Now.ToString("HHmmss"));
        }

        /// <summary>
        /// True when a database name is safe and usable by AlveTro (no prefix or suffix is ever added).
        /// </summary>
        public static bool IsValidDatabaseName(string? name)
        {
            return DescribeInvalidName(name) == null;
        }

        /// <summary>
        /// A short user-facing reason a name is not valid, or null when the name is valid.
        /// </summary>
        public static string? DescribeInvalidName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return "Enter a database name.";
            }

            // Checked before length and pattern so that stray spaces get their own message.
            if (name != name.Trim())
            {
                return "A database name cannot start or end with a space.";
            }

            if (name.Length > MaxLength)
            {
                return $"A database name cannot be longer than {MaxLength} characters.";
            }

            // Spaces, '-' and '.' are allowed inside a name but not as its first character.
            if (!Regex.IsMatch(name, @"^[A-Za-z0-9_]"))
            {
                return "A database name must start with a letter, a number, or an underscore.";
            }

            if (!Regex.IsMatch(name, @"^[A-Za-z0-9_\-. ]+$"))
            {
                return "A database name can only contain letters, numbers, spaces, and the characters _ - and .";
            }

            if (ReservedNames.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                return "'" + name + "' is a reserved SQL Server database name.";
            }

            return null;
        }

        /// <summary>
        /// True for names that are empty, the generic starter name, or the timestamped demo TEST names
        /// (AlveTro3_yyyyMMdd_HHmmss) — the ones that indicate the program has not been set up yet.
        /// </summary>
        public static bool IsGenericDatabaseName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return true;
            }

            if (name.Equals(DefaultDatabaseName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Any name ending in _8 digits_6 digits counts as generic, whatever comes before it.
            return Regex.IsMatch(name, @"_\d{8}_\d{6}$");
        }

        /// <summary>
        /// Reads the vendor short name and store number back out of a name built by
        /// BuildStoreDatabaseName (VendorShort_StoreNumber_StoreName_DatabaseType).
        /// Returns false for the generic starter names or anything without that pattern.
        /// </summary>
        public static bool TryParseStoreDatabaseName(string? name, out string vendorShort, out string storeNumber)
        {
            vendorShort = string.Empty;
            storeNumber = string.Empty;

            if (string.IsNullOrWhiteSpace(name) || IsGenericDatabaseName(name))
            {
                return false;
            }

            var match = Regex.Match(name.Trim(), @"^([A-Za-z0-9]+)_([A-Za-z0-9]+)_");
            if (!match.Success)
            {
                return false;
            }

            // The vendor part must hold at least one letter and the store part only digits, so a
            // timestamp-like or purely numeric lead is rejected.
            if (!Regex.IsMatch(match.Groups[1].Value, "[A-Za-z]"))
            {
                return false;
            }

            if (!Regex.IsMatch(match.Groups[2].Value, @"^\d+$"))
            {
                return false;
            }

            vendorShort = match.Groups[1].Value;
            storeNumber = match.Groups[2].Value;
            return true;
        }
    }
}
