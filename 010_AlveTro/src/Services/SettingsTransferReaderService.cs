/*
 * Builds a snapshot of a SQL Server database's settings as a BackupDataModelV2, and separately
 * checks that a database has the tables the transfer expects. ReadSettingsFromDatabaseAsync opens
 * one connection and passes it to each private reader in turn: pricing strategies, application
 * settings, global file configs, store groups and import processings. Each reader catches its own
 * exceptions, logs a warning and returns whatever it had collected, so one failing section leaves
 * the others intact. Only a failure to open the connection reaches the caller.
 */
using System.Reflection;
using Dapper;
using AlveTro.Common.Constants;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services;

/// <summary>
/// Reads settings from a source database using Dapper raw SQL for settings transfer
/// </summary>
public class SettingsTransferReaderService : ISettingsTransferReaderService
{
    /// <summary>
    /// Only ValidateSourceDatabaseAsync checks these names. StoreGroups and ImportProcessing are
    /// optional and are checked for inside their own readers.
    /// </summary>
    private static readonly string[] RequiredTables =
    [
        "ApplicationSettings", "GlobalFileConfig", "PricingStrategies", "RoundingSchemes"
    ];

    private readonly ILogger<SettingsTransferReaderService> _logger;

    public SettingsTransferReaderService(ILogger<SettingsTransferReaderService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Returns (true, null) when all four required tables exist. Otherwise it returns false with a
    /// message listing the missing tables or describing the connection error, and it never throws.
    /// </summary>
    public async Task<(bool isValid, string? errorMessage)> ValidateSourceDatabaseAsync(string connectionString)
    {
        try
        {
            using var connection = new SqlConnection(connectionString);
            await connection.OpenAsync();

            // Check for required tables
            var sql = """
                SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES
                WHERE TABLE_NAME IN @TableNames AND TABLE_TYPE = 'BASE TABLE'
                """;

            // Dapper expands the array into one parameter per name, so the IN list becomes four
            // parameters.
            var foundTables = (await connection.QueryAsync<string>(sql, new { TableNames = RequiredTables })).ToList();

            // If three of the four tables are found, Except removes those names without regard to
            // case, and the message reads like "Missing tables: RoundingSchemes".
            if (foundTables.Count < RequiredTables.Length)
            {
                var missing = RequiredTables.Except(foundTables, StringComparer.OrdinalIgnoreCase);
                return (false, $"Missing tables: {string.Join(", ", missing)}");
            }

            return (true, null);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error validating source database");
            // Exceptions are turned into a failed result carrying the exception text, so callers
            // only inspect the tuple.
            return (false, $"Connection failed: {ex.Message}");
        }
    }

    public async Task<BackupDataModelV2?> ReadSettingsFromDatabaseAsync(string connectionString)
    {
        // The connection is disposed in the finally block, so it is released whether OpenAsync, a
        // reader or model building throws.
        var connection = new SqlConnection(connectionString);
        try
        {
            // OpenAsync sits outside any catch, so an unreachable database throws to the caller
            // instead of producing an empty model.
            await connection.OpenAsync();

            // The creation time uses local time, and ApplicationVersion falls back to "Unknown"
            // when the executing assembly carries no version.
            var model = new BackupDataModelV2
            {
                FormatVersion = 2,
                CreateDate = DateTime.Now,
                CreatedOnComputerName = Environment.MachineName,
                ApplicationVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "Unknown"
            };

            // Read store metadata from the About table
            try
            {
                // A missing About table only loses the store metadata. The catch below logs it,
                // leaves those properties at their defaults and lets the rest of the read
                // continue.
                var aboutRows = await connection.QueryAsync("SELECT Setting, Value FROM About");
                foreach (var row in aboutRows)
                {
                    // Value is null-coalesced to an empty string, but Setting is cast as is.
                    // Unrecognised settings are ignored, and if a setting appears twice the later
                    // row overwrites the earlier one.
                    var setting = (string)row.Setting!;
                    var value = (string)(row.Value ?? string.Empty);
                    switch (setting)
                    {
                        case "StoreNumber": model.StoreNumber = value; break;
                        case "StoreName": model.StoreName = value; break;
                        case "VendorName": model.VendorName = value; break;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not read About table for metadata");
            }

            // Pricing strategies with steps, custom groups, and SKU level exceptions
            model.BackupPricingStrategies = await ReadPricingStrategiesAsync(connection);

            // Application settings
            model.BackupApplicationSettings = await ReadApplicationSettingsAsync(connection);

            // Global file configs (separated into views vs other)
            var (views, globalFileConfigs) = await ReadGlobalFileConfigsAsync(connection);
            model.BackupViews = views;
            model.BackupGlobalFileConfigs = globalFileConfigs;

            // Store groups with details
            model.BackupStoreGroups = await ReadStoreGroupsAsync(connection);

            // Import processings
            model.BackupImportProcessings = await ReadImportProcessingsAsync(connection);

            // Only the strategy and application-setting counts are logged. The other sections are
            // not summarised.
            _logger.LogInformation("Read settings from source database: {Strategies} strategies, {Settings} app settings",
                model.BackupPricingStrategies.Count, model.BackupApplicationSettings.Count);

            return model;
        }
        finally
        {
            connection.Dispose();
        }
    }

    /// <summary>
    /// Issues one query for strategies, then three per strategy (steps, custom groups, exceptions)
    /// and one per custom group for its SKUs. With 2 strategies of 3 groups each, that is 1 + 2×3 +
    /// 6 = 13 round trips on the shared connection.
    /// </summary>
    private async Task<List<BackupPricingStrategy>> ReadPricingStrategiesAsync(SqlConnection connection)
    {
        var strategies = new List<BackupPricingStrategy>();

        // A strategy is added to the list only after all its children are read. An exception
        // midway returns the strategies completed so far and drops the one in progress.
        try
        {
            // Read pricing strategies (non-deleted only)
            var strategyRows = await connection.QueryAsync(
                "SELECT PricingStrategyId, Name, Created, Updated, DeleteDate FROM PricingStrategies WHERE DeleteDate IS NULL");

            foreach (var row in strategyRows)
            {
                // Because the query filters on DeleteDate IS NULL, the copied DeleteDate is always
                // null here.
                var strategy = new BackupPricingStrategy
                {
                    Name = row.Name,
                    Created = row.Created,
                    Updated = row.Updated,
                    DeleteDate = row.DeleteDate
                };
                // The source id is used only to fetch child rows. It is not copied into the backup
                // object, so restored strategies are linked to their children by nesting, not by
                // key.
                int strategyId = row.PricingStrategyId;

                // Read steps for this strategy
                var stepRows = await connection.QueryAsync(
                    """
                    SELECT Name, RuleText, Sql, Sequence, IsActive, Created, Updated, LastExecution, DeleteDate, ChangeCount
                    FROM PricingStrategySteps WHERE PricingStrategyId = @Id AND DeleteDate IS NULL
                    """, new { Id = strategyId });

                // Steps are added in the order the database returns them, since the query has no
                // ORDER BY. The Sequence value is carried over for ordering.
                foreach (var stepRow in stepRows)
                {
                    strategy.Steps.Add(new BackupPricingStrategyStep
                    {
                        Name = stepRow.Name,
                        RuleText = stepRow.RuleText ?? string.Empty,
                        Sql = stepRow.Sql,
                        Sequence = stepRow.Sequence,
                        IsActive = stepRow.IsActive,
                        Created = stepRow.Created,
                        Updated = stepRow.Updated,
                        LastExecution = stepRow.LastExecution,
                        DeleteDate = stepRow.DeleteDate,
                        ChangeCount = stepRow.ChangeCount
                    });
                }

                // Read custom groups for this strategy
                var groupRows = await connection.QueryAsync(
                    """
                    SELECT PricingStrategyCustomGroupId, Name, RuleText, Sql, Sequence, IsActive, Created, Updated, LastExecution, DeleteDate, ChangeCount
                    FROM PricingStrategyCustomGroups WHERE PricingStrategyId = @Id AND DeleteDate IS NULL
                    """, new { Id = strategyId });

                foreach (var groupRow in groupRows)
                {
                    var group = new BackupPricingStrategyCustomGroup
                    {
                        Name = groupRow.Name,
                        RuleText = groupRow.RuleText ?? string.Empty,
                        Sql = groupRow.Sql,
                        Sequence = groupRow.Sequence,
                        IsActive = groupRow.IsActive,
                        Created = groupRow.Created,
                        Updated = groupRow.Updated,
                        LastExecution = groupRow.LastExecution,
                        DeleteDate = groupRow.DeleteDate,
                        ChangeCount = groupRow.ChangeCount
                    };

                    // Read SKUs for this custom group
                    var skuRows = await connection.QueryAsync(
                        """
                        SELECT Sku, Description, IsActive, Created, Updated, LastExecution, DeleteDate
                        FROM PricingStrategyCustomGroupSkus WHERE PricingStrategyCustomGroupId = @GroupId AND DeleteDate IS NULL
                        """, new { GroupId = (int)groupRow.PricingStrategyCustomGroupId });

                    foreach (var skuRow in skuRows)
                    {
                        group.Skus.Add(new BackupPricingStrategyCustomGroupSku
                        {
                            Sku = skuRow.Sku,
                            Description = skuRow.Description,
                            IsActive = skuRow.IsActive,
                            Created = skuRow.Created,
                            Updated = skuRow.Updated,
                            LastExecution = skuRow.LastExecution,
                            DeleteDate = skuRow.DeleteDate
                        });
                    }

                    // The group is added only after its SKUs are read, so a failing SKU query
                    // leaves this group out of the strategy.
                    strategy.CustomGroups.Add(group);
                }

                // Read SKU level exceptions for this strategy
                var skuExceptionRows = await connection.QueryAsync(
                    """
                    SELECT Sku, Description, RuleText, Sql, IsActive, Created, Updated, LastExecution, DeleteDate
                    FROM PricingStrategySkuLevelExceptions WHERE PricingStrategyId = @Id AND DeleteDate IS NULL
                    """, new { Id = strategyId });

                foreach (var exRow in skuExceptionRows)
                {
                    strategy.SkuLevelExceptions.Add(new BackupPricingStrategySkuLevelException
                    {
                        Sku = exRow.Sku,
                        Description = exRow.Description,
                        RuleText = exRow.RuleText ?? string.Empty,
                        Sql = exRow.Sql,
                        IsActive = exRow.IsActive,
                        Created = exRow.Created,
                        Updated = exRow.Updated,
                        LastExecution = exRow.LastExecution,
                        DeleteDate = exRow.DeleteDate
                    });
                }

                strategies.Add(strategy);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error reading pricing strategies from source database");
        }

        return strategies;
    }

    /// <summary>
    /// Returns every ApplicationSettings row except names that SettingsTransferConstants.IsExcluded
    /// rejects. On error it returns the rows gathered before the failure.
    /// </summary>
    private async Task<List<BackupApplicationSetting>> ReadApplicationSettingsAsync(SqlConnection connection)
    {
        var settings = new List<BackupApplicationSetting>();

        try
        {
            var rows = await connection.QueryAsync(
                "SELECT Setting, Value, ValueType, CreateDate, LastUpdate FROM ApplicationSettings");

            foreach (var row in rows)
            {
                var setting = (string)row.Setting!;
                // Filtering happens in code after the full table is read, not in the SQL.
                if (SettingsTransferConstants.IsExcluded(setting)) continue;

                settings.Add(new BackupApplicationSetting
                {
                    Setting = setting,
                    Value = (string?)row.Value,
                    ValueType = (string?)row.ValueType,
                    CreateDate = row.CreateDate,
                    LastUpdate = row.LastUpdate
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error reading application settings from source database");
        }

        return settings;
    }

    /// <summary>
    /// The first list holds view-related rows and the second holds the remaining rows. Rows whose
    /// Section is STRATEGIES go into neither list.
    /// </summary>
    private async Task<(List<BackupGlobalFileConfigModel>, List<BackupGlobalFileConfigModel>)>
        ReadGlobalFileConfigsAsync(SqlConnection connection)
    {
        var views = new List<BackupGlobalFileConfigModel>();
        var other = new List<BackupGlobalFileConfigModel>();

        try
        {
            // The model is mapped directly by Dapper. [Key] is bracketed because KEY is a reserved
            // word in T-SQL.
            var rows = await connection.QueryAsync<BackupGlobalFileConfigModel>(
                "SELECT Section, Name, [Key], Value FROM GlobalFileConfig");

            foreach (var row in rows)
            {
                // A row is a view if its Section is VIEWMANAGER, its Key starts with
                // PresetSortSequence, or it is Section SETTINGS with Name VIEWS. All comparisons
                // ignore case. The Key null check lets rows without a key reach the other tests.
                bool isView = row.Section.Equals("VIEWMANAGER", StringComparison.OrdinalIgnoreCase)
                    || (row.Key != null && row.Key.StartsWith("PresetSortSequence", StringComparison.OrdinalIgnoreCase))
                    || (row.Section.Equals("SETTINGS", StringComparison.OrdinalIgnoreCase)
                        && row.Name.Equals("VIEWS", StringComparison.OrdinalIgnoreCase));
                bool isPricingStrategy = row.Section.Equals("STRATEGIES", StringComparison.OrdinalIgnoreCase);

                // The view test is applied first, so a STRATEGIES row whose Key begins with
                // PresetSortSequence still lands in views instead of being dropped.
                if (isView)
                {
                    views.Add(row);
                }
                else if (!isPricingStrategy)
                {
                    other.Add(row);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error reading global file configs from source database");
        }

        return (views, other);
    }

    private async Task<List<BackupStoreGroupModel>> ReadStoreGroupsAsync(SqlConnection connection)
    {
        var result = new List<BackupStoreGroupModel>();

        try
        {
            // The existence check lets databases without store groups yield an empty list without
            // logging a warning.
            var tableExists = await connection.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'StoreGroups'");

            if (tableExists == 0) return result;

            var groups = await connection.QueryAsync<StoreGroup>("SELECT * FROM StoreGroups");

            foreach (var storeGroup in groups)
            {
                // Runs one detail query per group. Details are attached under their group, and the
                // source ID is kept on the backup model.
                var details = (await connection.QueryAsync<StoreGroupDetail>(
                    "SELECT * FROM StoreGroupDetails WHERE StoreGroups_ID = @Id",
                    new { Id = storeGroup.ID })).ToList();

                result.Add(new BackupStoreGroupModel
                {
                    ID = storeGroup.ID,
                    GroupName = storeGroup.GroupName,
                    CreateDate = storeGroup.CreateDate,
                    BackupStoreGroupDetails = details
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error reading store groups from source database");
        }

        return result;
    }

    /// <summary>
    /// Returns all ImportProcessing rows mapped by Dapper. It returns an empty list when the table
    /// is absent or any error occurs, so partial results never come back from this reader.
    /// </summary>
    private async Task<List<ImportProcessing>> ReadImportProcessingsAsync(SqlConnection connection)
    {
        try
        {
            var tableExists = await connection.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'ImportProcessing'");

            if (tableExists == 0) return [];

            var query = "SELECT * FROM ImportProcessing";

            var result = await connection.QueryAsync<ImportProcessing>(query);
            return result.ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error reading import processings from source database");
            return [];
        }
    }
}
