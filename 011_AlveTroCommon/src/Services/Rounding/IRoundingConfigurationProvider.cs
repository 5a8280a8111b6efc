/*
 * Async, name-keyed store for rounding scheme configuration, saved from a RoundingSchemeModel but
 * read back as GlobalFileConfig entries.
 */
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.Rounding;

namespace AlveTro.Common.Services.Rounding
{
    public interface IRoundingConfigurationProvider
    {
        Task<List<GlobalFileConfig>> GetSchemeConfigurationAsync(string schemeName);
        Task SaveSchemeConfigurationAsync(string schemeName, RoundingSchemeModel model);
        Task DeleteSchemeConfigurationAsync(string schemeName);
        /// <summary>
        /// The nullable result allows for a scheme with no stored checksum.
        /// </summary>
        Task<string?> GetStoredChecksumAsync(string schemeName);
        Task<bool> StoreChecksumAsync(string schemeName, string checksum);
    }
}
