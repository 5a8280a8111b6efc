/*
 * Decides whether a rounding scheme saved in the RoundingScheme tables still agrees with its
 * definition rows in the ROUNDING section of GlobalFileConfig. It reports the answer as a
 * SchemeValidationResult that says whether a rebuild is needed. ValidateSchemeAsync runs the
 * checks from cheapest to dearest. It loads the scheme's summary row and config rows, hashes the
 * config, and stops early when that hash equals the one saved by an earlier run. Otherwise it
 * compares row counts with a tolerance and probes the detail table at fixed prices. When all pass,
 * it saves the new hash so the next run can take the shortcut.
 */
using Dapper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Text;

namespace AlveTro.Services
{
    /// <summary>
    /// Result of a rounding scheme validation
    /// </summary>
    public class SchemeValidationResult
    {
        public bool IsValid { get; set; }
        public bool NeedsUpdate { get; set; }
        public string Message { get; set; } = string.Empty;
        public ValidationIssueType Issue { get; set; }

        public enum ValidationIssueType
        {
            None,
            MissingDatabaseRecord,
            MissingDetails,
            CountMismatch,
            ConfigurationChanged,
            ChecksumMismatch,
            SamplePointsMismatch
        }

        /// <summary>
        /// The two factories always set IsValid and NeedsUpdate to opposite values; Valid uses
        /// Issue None, while NeedsRebuild takes the issue from its caller, which may also be None.
        /// </summary>
        public static SchemeValidationResult Valid(string message = "Validation passed") =>
            new SchemeValidationResult { IsValid = true, NeedsUpdate = false, Issue = ValidationIssueType.None, Message = message };

        public static SchemeValidationResult NeedsRebuild(ValidationIssueType issue, string message) =>
            new SchemeValidationResult { IsValid = false, NeedsUpdate = true, Issue = issue, Message = message };
    }

    public class RoundingSchemeValidationService : IRoundingSchemeValidationService
    {
        private readonly ILogger<RoundingSchemeValidationService> logger;
        private readonly DatabaseService databaseService;
        private readonly IGlobalFileConfigService globalFileConfigService;

        public RoundingSchemeValidationService(
            ILogger<RoundingSchemeValidationService> logger,
            DatabaseService databaseService,
            IGlobalFileConfigService globalFileConfigService)
        {
            this.logger = logger;
            this.databaseService = databaseService;
            this.globalFileConfigService = globalFileConfigService;
        }

        public async Task<SchemeValidationResult> ValidateSchemeAsync(string schemeName)
        {
            try
            {
                // A blank name gets a rebuild result with Issue None rather than a specific issue
                // type.
                if (string.IsNullOrWhiteSpace(schemeName))
                    return SchemeValidationResult.NeedsRebuild(SchemeValidationResult.ValidationIssueType.None, "Invalid scheme name");

                // 1. Get database record
                var dbRecord = await GetSchemeSummaryAsync(schemeName);
                if (dbRecord == null)
                    return SchemeValidationResult.NeedsRebuild(SchemeValidationResult.ValidationIssueType.MissingDatabaseRecord, "No database record found");

                // 2. Get config records
                var configRecords = await GetConfigRecordsAsync(schemeName);
                // With no config rows there is nothing to compare against, so the scheme is
                // reported valid and no checksum is stored.
                if (configRecords == null || !configRecords.Any())
                    return SchemeValidationResult.Valid("No configuration to validate");

                // 3. Calculate config checksum
                var currentConfigChecksum = CalculateConfigChecksum(configRecords);

                // 4. Compare with stored checksum
                var storedChecksum = await GetStoredChecksumAsync(schemeName);
                // An absent stored hash never matches, so a scheme with no saved hash always goes
                // on to the full checks below.
                if (!string.IsNullOrEmpty(storedChecksum) && currentConfigChecksum == storedChecksum)
                {
                    logger.LogDebug("✅ Scheme {SchemeName} validation passed via checksum match", schemeName);
                    return SchemeValidationResult.Valid("Checksum match - no changes detected");
                }

                // 5. Compare details count
                var configDefinitionCount = CountDefinitionRows(configRecords);
                // Counts may differ by up to 100 before a rebuild is demanded. Config=250 against
                // DB=120 differs by 130 and fails; 200 against 150 differs by 50 and moves on.
                if (Math.Abs(configDefinitionCount - dbRecord.Count) > 100)
                    return SchemeValidationResult.NeedsRebuild(SchemeValidationResult.ValidationIssueType.CountMismatch, $"Significant count difference: Config={configDefinitionCount}, DB={dbRecord.Count}");

                // 6. Validate sample points against database logic
                var sampleResult = await ValidateSamplePointsAsync(schemeName, dbRecord.ID);
                if (!sampleResult.IsValid)
                    return sampleResult;

                // 7. Store checksum for future fast validation
                await StoreValidationChecksumAsync(schemeName, currentConfigChecksum);

                // The hash is saved only after every check has passed, so a scheme that failed
                // keeps being fully checked on later runs.
                logger.LogInformation("✅ Scheme {SchemeName} validated successfully", schemeName);
                return SchemeValidationResult.Valid("Full validation passed");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error validating scheme: {SchemeName}", schemeName);
                // Any exception in the steps above becomes a rebuild result labelled
                // ChecksumMismatch, carrying the exception message.
                return SchemeValidationResult.NeedsRebuild(SchemeValidationResult.ValidationIssueType.ChecksumMismatch, $"Validation error: {ex.Message}");
            }
        }


        private async Task<SchemeSummary?> GetSchemeSummaryAsync(string schemeName)
        {
            // Levels is aliased to Count to fill SchemeSummary; with no row for the name, the
            // result is null.
            return await databaseService.QueryFirstOrDefaultAsync<SchemeSummary>(@"
            SELECT ID, Levels as Count, FromSum, ToSum, SetSum 
            FROM RoundingScheme 
            WHERE SchemeName = @SchemeName", new { SchemeName = schemeName });
        }

        private async Task<List<GlobalFileConfig>> GetConfigRecordsAsync(string schemeName)
        {
            var results = await databaseService.QueryAsync<GlobalFileConfig>(@"
            SELECT * FROM GlobalFileConfig 
            WHERE [Section] = 'ROUNDING' AND [Name] = @SchemeName 
            ORDER BY [Key]", new { SchemeName = schemeName });
            // A null query result becomes an empty list, so callers only need to test for
            // emptiness.
            return results?.ToList() ?? new List<GlobalFileConfig>();
        }


        private int CountDefinitionRows(List<GlobalFileConfig> configRecords)
        {
            // Rows keyed E or S, in any case, are left out of the count; keys 1, 2, 3, e and S
            // give 3.
            return configRecords.Count(r => !string.Equals(r.Key, "E", StringComparison.OrdinalIgnoreCase) && !string.Equals(r.Key, "S", StringComparison.OrdinalIgnoreCase));
        }

        private string CalculateConfigChecksum(List<GlobalFileConfig> configRecords)
        {
            var sb = new StringBuilder();
            // Rows are sorted by Key then Value before hashing, so the hash depends on the set of
            // pairs and not on the order the query returned them. Each pair adds Key:Value; to the
            // string, and the SHA-256 digest is returned as Base64.
            foreach (var r in configRecords.OrderBy(r => r.Key).ThenBy(r => r.Value))
                sb.Append($"{r.Key}:{r.Value};");
            return Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
        }

        public async Task<string?> GetStoredChecksumAsync(string schemeName)
        {
            // Reads its own key in the section shared with RoundingSchemeChecksumService and
            // expects a bare hash string.
            return await globalFileConfigService.GetValueAsync<string>("ROUNDING_CHECKSUMS", schemeName, "VALIDATION_CHECKSUM");
        }

        public async Task<bool> StoreValidationChecksumAsync(string schemeName, string checksum)
        {
            // Overwrites the value GetStoredChecksumAsync reads, storing the bare hash string
            // rather than JSON.
            return await globalFileConfigService.SetValueAsync("ROUNDING_CHECKSUMS", schemeName, "VALIDATION_CHECKSUM", checksum);
        }

        private async Task<SchemeValidationResult> ValidateSamplePointsAsync(string schemeName, int schemeId)
        {
            try
            {
                // Sample points covering thresholds: 0.01, 0.99, 1.00, 4.99, 9.99, 19.99, 49.99, 99.99
                var samplePoints = new[] { 0.01m, 0.99m, 1.00m, 4.99m, 9.99m, 19.99m, 49.99m, 99.99m };

                // For each sample price, the query takes the lowest-starting detail row of this
                // scheme whose From-to-To range contains the price; any further overlapping rows
                // are not examined.
                foreach (var price in samplePoints)
                {
                    // Find matching detail from database
                    var entry = await databaseService.QueryFirstOrDefaultAsync<RoundingSchemeDetailSample>(@"
                SELECT FromAmount, ToAmount, SetAmount 
                FROM RoundingSchemeDetail 
                WHERE RoundingScheme_ID = @SchemeId 
                    AND FromAmount <= @Price 
                    AND ToAmount >= @Price
                ORDER BY FromAmount
                OFFSET 0 ROWS FETCH NEXT 1 ROWS ONLY", new { SchemeId = schemeId, Price = price });

                    // The loop returns at the first failing price, so later points are not
                    // checked.
                    if (entry == null)
                    {
                        logger.LogWarning("Missing detail record for price {Price} in scheme {SchemeName}", price, schemeName);
                        return SchemeValidationResult.NeedsRebuild(SchemeValidationResult.ValidationIssueType.SamplePointsMismatch, $"Missing detail for sample point {price:C}");
                    }

                    // Validate basic logic: From <= Set <= To
                    if (entry.SetAmount < entry.FromAmount || entry.SetAmount > entry.ToAmount)
                    {
                        // Reached when the set amount lies outside its own row, for example
                        // From=1.00, To=4.99, Set=5.00.
                        logger.LogWarning("Invalid detail logic for price {Price}: From={From}, To={To}, Set={Set}",
                            price, entry.FromAmount, entry.ToAmount, entry.SetAmount);
                        return SchemeValidationResult.NeedsRebuild(SchemeValidationResult.ValidationIssueType.SamplePointsMismatch, $"Invalid detail logic at {price:C}");
                    }
                }

                logger.LogDebug("Sample point validation passed for {SchemeName}", schemeName);
                return SchemeValidationResult.Valid("Sample points validated");
            }
            catch (Exception ex)
            {
                // Query errors here become a SamplePointsMismatch result instead of reaching the
                // outer catch in ValidateSchemeAsync.
                logger.LogError(ex, "Error in sample point validation for {SchemeName}", schemeName);
                return SchemeValidationResult.NeedsRebuild(SchemeValidationResult.ValidationIssueType.SamplePointsMismatch, $"Sample validation error: {ex.Message}");
            }
        }

        // DTOs for validation queries
        private class SchemeSummary
        {
            /// <summary>
            /// Only ID and Count are read by the validation; the three sums are filled by the query
            /// but not used here.
            /// </summary>
            public int ID { get; set; }
            public int Count { get; set; }
            public decimal FromSum { get; set; }
            public decimal ToSum { get; set; }
            public decimal SetSum { get; set; }
        }

        private class RoundingSchemeDetailSample
        {
            public decimal FromAmount { get; set; }
            public decimal ToAmount { get; set; }
            public decimal SetAmount { get; set; }
        }
    }
}
