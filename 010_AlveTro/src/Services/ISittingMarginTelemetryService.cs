using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.DTO;

namespace AlveTro.Services
{
    public interface ISittingMarginTelemetryService
    {
        /// <summary>
        /// The scope string labels the store summary in the telemetry record.
        /// </summary>
        StrategyExecutionStoreSummaryDto MapStoreSummary(StoreChangeSummary s, string scope);
    }
}
