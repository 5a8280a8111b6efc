/*
 * Declares calls for pricing equation profiles: listing, loading, saving and deleting them by
 * name. It also analyzes a main table by segment field against an anchor price level, writes a
 * profile into formula columns, and builds a profile's SQL text for a main table.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AlveTro.Common.Models.PricingEquation;

namespace AlveTro.Services
{
    public interface IPricingEquationService
    {
        Task<List<string>> GetProfileNamesAsync();
        Task<PricingEquationProfile?> GetProfileAsync(string profileName);
        Task<bool> SaveProfileAsync(PricingEquationProfile profile);
        Task<bool> DeleteProfileAsync(string profileName);
        /// <summary>
        /// By default there is no where clause, the minimum sample size is 20 and there is no
        /// progress reporter. Progress reports carry a phase name with current and total counts.
        /// </summary>
        Task<(List<SegmentAnalysisResult> SegmentResults, PricingEquationEvaluationSummary Summary)> AnalyzeAsync(
            string segmentField,
            string anchorPriceLevel,
            string mainTableName,
            string selectionWhereClause = "",
            int minSampleSize = 20,
            System.IProgress<(string Phase, int Current, int Total)>? progress = null);
        Task<int> WriteToFormulaColumnsAsync(
            PricingEquationProfile profile,
            string mainTableName,
            string selectionWhereClause = "",
            System.IProgress<(string Phase, int Current, int Total)>? progress = null);
        string BuildPricingEquationSQL(PricingEquationProfile profile, string mainTableName);
    }
}
