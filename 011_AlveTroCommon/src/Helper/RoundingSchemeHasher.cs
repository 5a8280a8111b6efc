using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.Rounding;


namespace AlveTro.Common.Helper {
    public static class RoundingSchemeHasher {
        /// <summary>
        /// The current generation version of the rounding schemes. Persisted
        /// <see cref="RoundingSchemeChecksum"/> rows with a different
        /// <see cref="RoundingSchemeChecksum.GenerationVersion"/> need regeneration,
        /// even when the stored configuration hash matches.
        /// </summary>
        private const int CurrentGenerationVersion = 3;

        /// <summary>
        /// Calculates a deterministic hash of the configuration settings from persisted records.
        /// Used to detect configuration drift.
        /// </summary>
        public static string CalculateConfigurationHash(List<GlobalFileConfig>? configRecords) {
            // Empty or null input yields an empty string rather than a hash of nothing.
            if (configRecords == null || configRecords.Count == 0) {
                return string.Empty;
            }

            // Ordinal sorting by key and then value makes the hash independent of record order and
            // of culture.
            List<GlobalFileConfig> sorted_configs = configRecords
                                           .OrderBy(r => r.Key, StringComparer.Ordinal)
                                           .ThenBy(r => r.Value, StringComparer.Ordinal)
                                           .ToList();

            StringBuilder config_string = new StringBuilder();

            foreach (GlobalFileConfig record in sorted_configs) {
                // Each record becomes "Key:Value;", so keys "A" and "B" with values "1" and "2"
                // give "A:1;B:2;".
                _ = config_string.Append($"{record.Key}:{record.Value};");
            }

            return ComputeSha256(config_string.ToString());
        }

        /// <summary>
        /// Calculates a deterministic hash of the generated rounding level values (From, To, Set).
        /// </summary>
        public static string CalculatePointsHash(List<RoundingLevel>? roundingLevels) {
            // Levels are hashed in list order, so the caller's order must match LevelIndex order
            // for the hash to equal CalculatePointsHashFromDetails.
            if (roundingLevels == null || roundingLevels.Count == 0) {
                return string.Empty;
            }

            StringBuilder points_string = new StringBuilder();

            foreach (RoundingLevel level in roundingLevels) {
                // This format must stay identical to the one in CalculatePointsHashFromDetails, or
                // PointsMatch never succeeds.
                _ = points_string.Append($"{level.FromValue:G}|{level.ToValue:G}|{level.SetValue:G};");
            }

            return ComputeSha256(points_string.ToString());
        }

        /// <summary>
        /// Calculates a deterministic hash from the persisted
        /// <see cref="RoundingSchemeDetail"/> rows. Walks the details in <c>LevelIndex</c>
        /// order and builds the same <c>From|To|Set;</c> string format that
        /// <see cref="CalculatePointsHash"/> produces.
        /// </summary>
        public static string CalculatePointsHashFromDetails(List<RoundingSchemeDetail>? details) {
            if (details == null || details.Count == 0) {
                return string.Empty;
            }

            List<RoundingSchemeDetail> ordered = details.OrderBy(d => d.LevelIndex).ToList();

            StringBuilder points_string = new StringBuilder();
            foreach (RoundingSchemeDetail record in ordered) {
                _ = points_string.Append($"{record.FromAmount:G}|{record.ToAmount:G}|{record.SetAmount:G};");
            }

            return ComputeSha256(points_string.ToString());
        }

        /// <summary>
        /// Creates a new RoundingSchemeChecksum record.
        /// </summary>
        public static RoundingSchemeChecksum CreateChecksum(
                                                            string schemeName, List<GlobalFileConfig>? configRecords,
                                                            List<RoundingLevel>? roundingLevels, decimal upperLimit
        ) =>
            new RoundingSchemeChecksum {
                                           SchemeName = schemeName,
                                           ConfigurationHash = CalculateConfigurationHash(configRecords),
                                           PointsHash = CalculatePointsHash(roundingLevels),
                                           PointCount = roundingLevels?.Count ?? 0,
                                           UpperLimit = upperLimit,
                                           LastValidated = DateTime.UtcNow,
                                           GenerationVersion = CurrentGenerationVersion
                                       };

        /// <summary>
        /// Compares two rounding level lists to verify they match.
        /// Used to validate generated points against stored points.
        /// </summary>
        public static bool PointsMatch(List<RoundingLevel>? generated, List<RoundingSchemeDetail>? database) {
            // A missing list on either side counts as a mismatch, even when both are null.
            if (generated == null || database == null) {
                return false;
            }

            // Comparing counts first skips hashing when the lengths already differ.
            if (generated.Count != database.Count) {
                return false;
            }

            string generated_hash = CalculatePointsHash(generated);
            string database_hash = CalculatePointsHashFromDetails(database);

            return generated_hash.Equals(database_hash, StringComparison.Ordinal);
        }

        /// <summary>
        /// Calculates a SHA256 hash of the input string.
        /// </summary>
        private static string ComputeSha256(string input) {
            // Keeps the empty-input result as an empty string, matching the callers' empty cases.
            if (string.IsNullOrEmpty(input)) {
                return string.Empty;
            }

            using SHA256 sha256 = SHA256.Create();
            byte[] bytes = Encoding.UTF8.GetBytes(input);
            byte[] hash = sha256.ComputeHash(bytes);

            // Base64 of the 32-byte digest is always 44 characters long.
            return Convert.ToBase64String(hash);
        }

        /// <summary>
        /// Determines if regeneration is needed based on persisted checksum comparison.
        /// Regeneration is needed when:
        /// 1. No checksum record exists
        /// 2. Configuration hash differs from persisted value
        /// 3. The stored generation version differs from the current one
        /// </summary>
        public static bool NeedsRegeneration(RoundingSchemeChecksum? stored, string currentConfigHash) {
            if (stored == null) {
                return true; // No stored checksum, regeneration needed
            }

            if (!stored.ConfigurationMatches(currentConfigHash)) {
                return true; // Configuration changed
            }

            // A different generation version means the row must be regenerated
            // even when the configuration hash matches.
            if (stored.GenerationVersion != CurrentGenerationVersion) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Determines if the database content has drifted from the persisted checksum.
        /// Compares the actual rounding level details in the database against stored checksum values.
        /// </summary>
        public static bool DatabaseOutOfSync(RoundingSchemeChecksum? stored, List<RoundingSchemeDetail>? databaseDetails) {
            // With no checksum or no detail rows, the database is treated as out of sync.
            if (stored == null || databaseDetails == null) {
                return true;
            }

            string current_points_hash = CalculatePointsHashFromDetails(databaseDetails);

            return !stored.PointsMatch(current_points_hash, databaseDetails.Count);
        }
    }
}
