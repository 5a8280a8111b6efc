/*
 * Maps a store change summary row onto the strategy execution store summary DTO, copying
 * increases, decreases, average change, inventory value and the twelve H fields unchanged.
 */
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.DTO;

namespace AlveTro.Services;

public class SittingMarginTelemetryService : ISittingMarginTelemetryService
{
    public StrategyExecutionStoreSummaryDto MapStoreSummary(StoreChangeSummary s, string scope)
    {
        // Only a scope of exactly "Store" keeps StoreNumber and only "Group" keeps GroupName; any
        // other scope leaves both null.
        return new StrategyExecutionStoreSummaryDto
        {
            Scope = scope,
            StoreNumber = scope == "Store" ? s.StoreNumber : null,
            GroupName = scope == "Group" ? s.GroupName : null,
            Increases = s.Increases,
            Decreases = s.Decreases,
            AvgChange = s.AvgChg,
            InventoryValue = s.InvValue,
            H1 = s.H1,
            H2 = s.H2,
            H3 = s.H3,
            H4 = s.H4,
            H5 = s.H5,
            H6 = s.H6,
            H7 = s.H7,
            H8 = s.H8,
            H9 = s.H9,
            H10 = s.H10,
            H11 = s.H11,
            H12 = s.H12
        };
    }
}
