using System.Linq;
using AlveTro.Common.Constants;
using AlveTro.Common.Enums;
using AlveTro.Models;
using AlveTro.Common.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services;

/// <summary>
/// Runs the bucket query once per main table and concatenates the rows from all of them.
/// </summary>
public class SittingMarginQueryService(
    ILogger<SittingMarginQueryService> logger,
    DatabaseService databaseService,
    ISelectionService selectionService,
    ApplicationSettingsService applicationSettingsService) : ISittingMarginQueryService
{
    public async Task<List<ProfitAnalyzerSqlResult>> GetRowsAsync(
        Dictionary<string, List<string>> selectionFilters,
        CancellationToken cancellationToken = default)
    {
        var rows = new List<ProfitAnalyzerSqlResult>();

        // No tables yields an empty list and no query is run.
        var mainTablessToSearch = await databaseService.GetMainTablesToSearchAsync(selectionFilters);
        if (mainTablessToSearch == null || mainTablessToSearch.Count == 0)
        {
            return rows;
        }

        // Usually group (elspm, item master) drop table names don't have a store number, so this query will
        // query each group drop table, which gives a sit margin per group.
        // However for retailer stores, the store filter matters in this query because each group drop table
        // has data for all stores so we respect the selection in the query.
        if (applicationSettingsService.PointOfSaleSystemType != PointOfSaleSystemTypeEnum.Retailer)
        {
            // This changes the caller's selectionFilters dictionary in place, and it must happen
            // before the WHERE clause is built below.
            databaseService.RemoveStoreRoutingFilters(selectionFilters, mainTablessToSearch);
        }

        // Limits are margin fractions, so 0.95 means 95%.
        var excludeMarginsAbove = applicationSettingsService.GetValue(ApplicationSettingKey.ExcludeMarginsAbove, 0.95m);
        var excludeMarginsBelow = applicationSettingsService.GetValue(ApplicationSettingKey.ExcludeMarginsBelow, 0.05m);

        // Built once and reused for every table, so the predicate must not depend on the table.
        var whereSql = selectionService.WhereMainTableSQL(selectionFilters, "");

        foreach (var mainTableName in mainTablessToSearch)
        {
            // Cancellation is checked only between tables; a query already running is not
            // interrupted by the token.
            cancellationToken.ThrowIfCancellationRequested();

            // A failing table is logged and skipped, so the result may hold rows from only some
            // tables.
            try
            {
                var storeOrGroupNumber = GetStoreOrGroupNumberFromTableName(mainTableName);
                var sql = SittingMarginQueryBuilder.BuildBucketQuery(
                    mainTableName,
                    storeOrGroupNumber,
                    whereSql,
                    excludeMarginsAbove,
                    excludeMarginsBelow);

                var data = await databaseService.QueryAsync<ProfitAnalyzerSqlResult>(
                    sql,
                    null,
                    300,
                    false);

                if (data != null && data.Count > 0)
                {
                    rows.AddRange(data);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Sitting-margin query failed for main table {MainTable}.", mainTableName);
            }
        }

        return rows;
    }

    /// <summary>
    /// A single consolidated main table (<see cref="SingleMainTablePolicy"/>) is attributed to
    /// the <c>ALL</c> bucket; otherwise the part after the first underscore of the table name
    /// is used, or the whole name when it has no underscore.
    /// </summary>
    internal static string GetStoreOrGroupNumberFromTableName(string mainTableName)
    {
        if (SingleMainTablePolicy.IsSingleMainTable(mainTableName))
        {
            return "ALL";
        }
        // "Main_012" gives "012"; "A_B_C" gives "B", because later parts are ignored.
        return mainTableName.Contains('_') ? mainTableName.Split('_')[1] : mainTableName;
    }
}
