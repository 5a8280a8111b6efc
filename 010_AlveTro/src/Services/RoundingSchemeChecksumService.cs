/*
 * Stores one RoundingSchemeChecksum per scheme as a JSON string under the CHECKSUM key in the
 * ROUNDING_CHECKSUMS section of the global file configuration, and reads, deletes and replaces it.
 * Every operation catches its own exceptions, logs them and reports failure as null or false
 * instead of throwing.
 */
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace AlveTro.Services
{
    /// <summary>
    /// Service for managing rounding scheme checksums in GlobalFileConfig
    /// </summary>
    public class RoundingSchemeChecksumService : IRoundingSchemeChecksumService
    {
        private readonly IGlobalFileConfigService globalFileConfigService;
        private readonly ILogger<RoundingSchemeChecksumService> logger;
        /// <summary>
        /// Each scheme name is the entry name within this section, always paired with the fixed key
        /// CHECKSUM.
        /// </summary>
        private const string Section = "ROUNDING_CHECKSUMS";

        public RoundingSchemeChecksumService(
            IGlobalFileConfigService globalFileConfigService,
            ILogger<RoundingSchemeChecksumService> logger)
        {
            this.globalFileConfigService = globalFileConfigService;
            this.logger = logger;
        }

        /// <summary>
        /// Get stored checksum for a scheme (e.g., "SS_2026")
        /// </summary>
        public async Task<RoundingSchemeChecksum?> GetChecksumAsync(string schemeName)
        {
            try
            {
                // An absent entry comes back as the empty default and maps to null. Stored text
                // that is not valid JSON for the model throws inside the try, so it is logged and
                // also yields null.
                var value = await globalFileConfigService.GetValueAsync<string>(
                    Section,
                    schemeName,
                    "CHECKSUM",
                    string.Empty);
                if (string.IsNullOrEmpty(value)) return null;

                return JsonConvert.DeserializeObject<RoundingSchemeChecksum>(value);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error retrieving checksum for scheme: {SchemeName}", schemeName);
                return null;
            }
        }

        /// <summary>
        /// Store checksum for a scheme
        /// </summary>
        public async Task<bool> StoreChecksumAsync(RoundingSchemeChecksum checksum)
        {
            try
            {
                // A null checksum or one without a scheme name is rejected before anything is
                // written, because the scheme name is the entry's name.
                if (checksum == null || string.IsNullOrEmpty(checksum.SchemeName)) return false;

                var jsonValue = JsonConvert.SerializeObject(checksum, Formatting.None);
                var result = await globalFileConfigService.SetValueAsync(
                    Section,
                    checksum.SchemeName,
                    "CHECKSUM",
                    jsonValue);

                if (result)
                {
                    // Only the first eight characters of each hash are logged; Math.Min keeps
                    // Substring in range when a hash is shorter.
                    logger.LogDebug("✅ Stored checksum for scheme: {SchemeName} (Config: {ConfigHash:8}, Points: {PointsHash:8}, Count: {Count})",
                        checksum.SchemeName, 
                        checksum.ConfigurationHash.Substring(0, Math.Min(8, checksum.ConfigurationHash.Length)),
                        checksum.PointsHash.Substring(0, Math.Min(8, checksum.PointsHash.Length)),
                        checksum.PointCount);
                }

                return result;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error storing checksum for scheme: {SchemeName}", checksum?.SchemeName);
                return false;
            }
        }

        /// <summary>
        /// Delete checksum for a scheme
        /// </summary>
        public async Task<bool> DeleteChecksumAsync(string schemeName)
        {
            try
            {
                return await globalFileConfigService.DeleteKeyAsync(Section, schemeName, "CHECKSUM");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error deleting checksum for scheme: {SchemeName}", schemeName);
                return false;
            }
        }

        /// <summary>
        /// Update existing checksum (delete old, store new)
        /// </summary>
        public async Task<bool> UpdateChecksumAsync(string schemeName, RoundingSchemeChecksum checksum)
        {
            // The delete's result is ignored. The old entry is removed under schemeName while the
            // new one is stored under checksum.SchemeName, so the two can differ; if storing
            // fails, the old entry stays deleted.
            await DeleteChecksumAsync(schemeName);
            return await StoreChecksumAsync(checksum);
        }
    }
}
