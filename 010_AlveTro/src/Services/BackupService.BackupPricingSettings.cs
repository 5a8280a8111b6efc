/*
 * Reads pricing-related settings from the database and turns them into backup model lists, one
 * private async helper per kind of setting. Cost breaks and min/max strategies come from
 * GlobalFileConfig rows picked by Section and Name, minimum margins from MinimumMargins, and
 * custom sort orders from ApplicationSettings. The helpers share only databaseService and logger,
 * so they can be called in any order. Rows with unreadable JSON are either kept with default dates
 * or skipped, so one bad row does not stop the backup.
 */
using System.IO.Compression;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Models;
using Newtonsoft.Json;

namespace AlveTro.Services;

public partial class BackupService : IBackupService
{
    private async Task<List<BackupCostBreak>> BackupCostBreaksAsync()
    {
        var rows = await databaseService.QueryAsync<dynamic>(
            "SELECT [Key], [Value] FROM GlobalFileConfig WHERE Section = 'COSTBREAKVIEW' AND Name = 'MODELS' ORDER BY [Key]");

        // A null query result becomes an empty list rather than an exception.
        var result = (rows ?? []).Select(r =>
        {
            string key = (string)r.Key;
            string value = (string)r.Value ?? string.Empty;
            DateTime createDate = DateTime.MinValue;
            DateTime? lastUpdate = null;
            // The JSON is parsed only to pull out the two dates. If the value is malformed, for
            // example "not json", the empty catch keeps CreateDate at DateTime.MinValue and
            // LastUpdate at null, and the row is still backed up.
            try
            {
                dynamic? gfc = JsonConvert.DeserializeObject<dynamic>(value);
                if (gfc?.CreateDate != null)
                    createDate = (DateTime)gfc.CreateDate;
                if (gfc?.LastUpdate != null)
                    lastUpdate = (DateTime?)gfc.LastUpdate;
            }
            catch { }
            // Active is always true here, and RawGfcValue keeps the stored text exactly as read.
            return new BackupCostBreak { Name = key, CreateDate = createDate, LastUpdate = lastUpdate, Active = true, RawGfcValue = value };
        }).ToList();

        // The IsEnabled check skips building the log call when Debug logging is off.
        if (logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug("Backed up {Count} cost breaks", result.Count);
        }

        return result;
    }

    private async Task<List<BackupMinMaxStrategy>> BackupMinMaxStrategiesAsync()
    {
        var strategies = new List<BackupMinMaxStrategy>();
        var rows = await databaseService.QueryAsync<dynamic>(
            "SELECT Value FROM GlobalFileConfig WHERE Section = 'MINMAXSTRATEGIES' AND Name = 'MODELS'");
        foreach (var row in rows)
        {
            string json = (string)row.Value;
            // Null or empty values are skipped without a warning. JSON that deserializes to null,
            // such as the literal "null", is also dropped. A parse exception is logged as a
            // warning and only that row is lost.
            if (!string.IsNullOrEmpty(json))
            {
                try
                {
                    var strategy = JsonConvert.DeserializeObject<BackupMinMaxStrategy>(json);
                    if (strategy != null)
                        strategies.Add(strategy);
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Failed to deserialize MinMax strategy from GlobalFileConfig");
                }
            }
        }

        if (logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug("Backed up {Count} min/max strategies", strategies.Count);
        }

        return strategies;
    }

    private async Task<List<BackupMinimumMargin>> BackupMinimumMarginsAsync()
    {
        var margins = new List<BackupMinimumMargin>();
        var rows = await databaseService.QueryAsync<dynamic>(
            "SELECT Sku, StoreNumber, SkuMinMargin FROM MinimumMargins");
        foreach (var row in rows)
        {
            // Sku and StoreNumber fall back to empty strings, but SkuMinMargin stays a string that
            // may be null.
            margins.Add(new BackupMinimumMargin
            {
                Sku = (string)row.Sku ?? string.Empty,
                StoreNumber = (string)row.StoreNumber ?? string.Empty,
                SkuMinMargin = (string)row.SkuMinMargin
            });
        }

        if (logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug("Backed up {Count} minimum margins", margins.Count);
        }

        return margins;
    }

    private async Task<List<BackupCustomSortOrder>> BackupCustomSortOrdersAsync()
    {
        var sortOrders = new List<BackupCustomSortOrder>();
        var rows = await databaseService.QueryAsync<dynamic>(
            @"SELECT Setting, Value FROM ApplicationSettings
              WHERE Setting LIKE 'PresetSortSequence%' OR Setting = 'ActiveSortSequence'");
        foreach (var row in rows)
        {
            string setting = (string)row.Setting ?? string.Empty;
            string value = (string)row.Value ?? string.Empty;
            if (!string.IsNullOrEmpty(value))
            {
                if (setting.Equals("ActiveSortSequence", StringComparison.OrdinalIgnoreCase))
                {
                    // The active sequence is stored under PresetIndex 0.
                    sortOrders.Add(new BackupCustomSortOrder { PresetIndex = 0, JsonValue = value });
                }
                else if (setting.StartsWith("PresetSortSequence", StringComparison.OrdinalIgnoreCase))
                {
                    // The index is whatever remains after removing the prefix, so
                    // "PresetSortSequence3" gives 3. A non-numeric remainder drops the row.
                    // Replace is case-sensitive while StartsWith is not, so "presetsortsequence2"
                    // keeps its prefix, fails to parse and is dropped.
                    if (int.TryParse(setting.Replace("PresetSortSequence", ""), out int idx))
                        sortOrders.Add(new BackupCustomSortOrder { PresetIndex = idx, JsonValue = value });
                }
            }
        }

        if (logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug("Backed up {Count} custom sort orders", sortOrders.Count);
        }

        return sortOrders;
    }
}
