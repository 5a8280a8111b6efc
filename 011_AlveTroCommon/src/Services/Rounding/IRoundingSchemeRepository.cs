/*
 * Async repository of rounding schemes keyed by name; it returns whole models or summaries,
 * reports save and delete outcomes as booleans, and exposes a per-scheme upper limit.
 */
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.Rounding;

namespace AlveTro.Common.Services.Rounding
{
    public interface IRoundingSchemeRepository
    {
        /// <summary>
        /// The nullable return covers a name with no scheme.
        /// </summary>
        Task<RoundingSchemeModel?> GetSchemeAsync(string schemeName);
        Task<List<RoundingSchemeModel>> GetAllSchemesAsync();
        Task<bool> SaveSchemeAsync(RoundingSchemeModel scheme);
        Task<bool> DeleteSchemeAsync(string schemeName);
        Task<RoundingSchemeSummary?> GetSchemeSummaryAsync(string schemeName);
        Task<decimal> GetUpperLimitAsync(string schemeName);
        Task<bool> SchemeExistsAsync(string schemeName);
        Task<List<string>> GetSchemeNamesAsync();
    }
}
