using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.DTO;

namespace AlveTro.Services
{
    public interface ISittingMarginTelemetryService
    {
        /// <summary>
        /// The summary group ("Store" or "Group") labels the store summary in the telemetry record.
        /// </summary>
        StrategyExecutionStoreSummaryDto MapStoreSummary(StoreChangeSummary s, string summaryGroup);
    }
}
