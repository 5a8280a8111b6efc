/*
 * Declares the rounding-scheme service. It rounds a decimal under a scheme, builds level and point
 * lists up to an upper limit, and loads, saves, copies, renames, deletes and lists schemes, many
 * of them in matching sync and async pairs. It also holds shared state: cached scheme names and
 * models, the active scheme and its name, a default name, and an apply flag. It raises
 * RoundingSchemeChanged. ActiveSchemeName has only a getter, so changing the active scheme by name
 * goes through SetActiveSchemeNameAsync.
 */
using System.Threading.Tasks;
using System.Collections.Generic;

namespace AlveTro.Services
{
    using AlveTro.Common.Models.DapperModels;
    using AlveTro.Common.Models.Rounding;

    public interface IRoundingSchemeService
    {
        string RemoveDuplicateRoundingSchemesSql { get; }
        Task<bool> SetActiveSchemeNameAsync(string schemeName, bool isNameOnly = false);
        decimal RoundValue(decimal valueToRound, RoundingSchemeData schemeData);
        /// <summary>
        /// Overload that also returns a roundingDrivers string and a max value through out
        /// parameters, alongside the rounded decimal.
        /// </summary>
        decimal RoundValue(decimal valueToRound, RoundingSchemeData schemeData, out string roundingDrivers, out decimal max);
        /// <summary>
        /// upperLimit defaults to 1000.0m when the caller omits it.
        /// </summary>
        List<RoundingLevel> GenerateRoundingLevelList(RoundingSchemeData schemeData, decimal upperLimit = 1000.0m);
        /// <summary>
        /// Takes the scheme data and a DatabaseService explicitly.
        /// GenerateRoundingPointListFromActiveScheme below takes only the limit.
        /// </summary>
        List<RoundingPoint> GenerateRoundingPointList(RoundingSchemeData schemeData, decimal upperLimit, DatabaseService databaseService);
        List<RoundingPoint> GenerateRoundingPointListFromActiveScheme(decimal upperLimit);
        RoundingSchemeModel GetSchemeModel(string schemeName);
        Task<RoundingSchemeModel> GetRoundingSchemeModelAsync(string schemeName);
        Task<bool> SaveSchemeModelAsync(RoundingSchemeModel schemeModel);
        Task<bool> UpdateSchemeModelAsync(RoundingSchemeModel schemeModel, List<RoundingLevel> roundingLevels);
        Task<bool> CopySchemeAsync(string oldSchemeName, string newSchemeName);
        Task<bool> RenameSchemeAsync(string oldSchemeName, string newSchemeName);
        Task<RoundingSchemeModel> CreateNewSchemeAsync(string schemeName);
        Task<RoundingSchemeModel> CreateStaticSchemeAsync(string schemeName);
        Task<bool> DeleteSchemeByNameAsync(string schemeName);
        /// <summary>
        /// Returns a Result&lt;bool&gt; instead of the plain bool that the neighbouring
        /// scheme-changing methods return.
        /// </summary>
        Task<Common.Models.Result<bool>> RefreshSchemeCacheAsync();
        bool DeleteSchemeFromDatabase(string schemeName);
        Task<bool> DeleteSchemeFromDatabaseAsync(string schemeName);
        /// <summary>
        /// These getters and lists return RoundingSchemeOld, a separate type from the
        /// RoundingSchemeModel used by GetSchemeModel and the save methods.
        /// </summary>
        RoundingSchemeOld GetRoundingScheme(string schemeName);
        Task<RoundingSchemeOld> GetRoundingSchemeAsync(string schemeName);
        List<RoundingSchemeOld> GetRoundingSchemeList();
        Task<List<RoundingSchemeOld>> GetRoundingSchemeListAsync();
        List<string> GetRoundingSchemeNameList();
        Task<List<string>> GetRoundingSchemeNameListAsync();
        RoundingSchemeSummary GetRoundingSchemeSummary(string schemeName);
        Task<RoundingSchemeSummary> GetRoundingSchemeSummaryAsync(string schemeName);
        decimal GetUpperLimit(string schemeName);
        Task<decimal> GetUpperLimitAsync(string schemeName);
        bool RemoveDuplicateEntries(List<GlobalFileConfig> roundingInfo);
        Task<bool> RemoveDuplicateEntriesAsync(List<GlobalFileConfig> roundingInfo);
        Task UpdateDatabaseAsync();
        Task<bool> UpdateRoundingSchemeAsync(RoundingSchemeSummary roundingSchemeSummary, List<RoundingLevel> roundingLevels);
        List<string> RoundingSchemeNames { get; }
        List<RoundingSchemeModel> RoundingSchemes { get; }
        bool ApplyRoundingScheme { get; set; }
        string ActiveSchemeName { get; }
        RoundingSchemeModel ActiveScheme { get; set; }
        string DefaultRoundingSchemeName { get; set; }
        event System.EventHandler<AlveTro.Common.RoundingSchemeChangedEventArgs> RoundingSchemeChanged;
        bool SchemeNameExists(string name);
        string[] KnowSchemeNamesArray { get; }
    }
}
