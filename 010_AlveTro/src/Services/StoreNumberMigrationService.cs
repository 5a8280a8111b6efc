using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AlveTro.Common.Helper;
using AlveTro.Common.Services;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services;

/// <summary>One store-number column/table, how many rows carry the old number,
/// and whether the pass failed.</summary>
public sealed record StoreNumberMigrationTarget(string Name, int Rows, bool Failed = false)
{
    /// <summary>A target from a count, where CountAsync's -1 marks the pass failed with no rows.</summary>
    public static StoreNumberMigrationTarget FromCount(string name, int rows) => new(name, Math.Max(rows, 0), rows < 0);
}

/// <summary>The result of a migration — what changed, or what would change on
/// a dry run — for the operator-facing summary.</summary>
public sealed record StoreNumberMigrationReport(
    string OldStoreNumber,
    string NewStoreNumber,
    bool WasDryRun,
    IReadOnlyList<StoreNumberMigrationTarget> Targets)
{
    /// <summary>
    /// On a dry run this is the number of rows that would change; otherwise it is the number
    /// counted before the writes.
    /// </summary>
    public int TotalRows => Targets.Sum(t => t.Rows);
    /// <summary>
    /// Targets with zero rows are dropped. The log line and the operator summary list only real
    /// changes.
    /// </summary>
    public IReadOnlyList<StoreNumberMigrationTarget> Affected =>
        new System.Collections.ObjectModel.ReadOnlyCollection<StoreNumberMigrationTarget>(
            Targets.Where(t => t.Rows > 0).ToList());
    public bool HasWork => TotalRows > 0;

    /// <summary>Targets whose rewrite failed. A failed target is reported
    /// rather than aborting the other targets, but the operator must not read
    /// the completed pass as full coverage — HasFailures signals that case.</summary>
    public IReadOnlyList<StoreNumberMigrationTarget> Failures =>
        new System.Collections.ObjectModel.ReadOnlyCollection<StoreNumberMigrationTarget>(
            Targets.Where(t => t.Failed).ToList());

    public bool HasFailures => Failures.Count > 0;

    /// <summary>
    /// An empty report has no targets, so TotalRows is 0 and both HasWork and HasFailures are
    /// false.
    /// </summary>
    public static StoreNumberMigrationReport Empty(
        string oldNumber, string newNumber, bool dryRun) =>
        new(oldNumber, newNumber, dryRun, System.Array.Empty<StoreNumberMigrationTarget>());
}

/// <summary>
/// Renames the store number everywhere it is the subject of a relationship —
/// most importantly the store-scope tokens embedded in rule text and the
/// columns that join to it — so a renumbered store keeps its pricing rules.
///
/// The plain columns are renamed in one transaction so that no reference is
/// left half-moved. Values are bound as parameters, so a quote or a newline in
/// either number cannot escape into the SQL text.
/// </summary>
public sealed class StoreNumberMigrationService(
    DatabaseService databaseService,
    IApplicationSettingsService applicationSettingsService,
    ILogger<StoreNumberMigrationService> logger) : IStoreNumberMigrationService
{
    /// <summary>Columns that name a store number outright. Each is rewritten,
    /// with any collision on the new number resolved first (delete-then-update).</summary>
    private static readonly (string Table, string Column)[] ColumnTargets =
    {
        ("StoreManagerInfo", "VendorStoreNumber"),
        ("CustomGroups", "StoreNumber"),
        ("SkuExceptions", "StoreNumber"),
        ("RWExceptions", "StoreNumber"),
        ("MinimumMargins", "StoreNumber"),
        ("PriceTable", "StoreNumber"),
        ("StoreGroupDetail", "StoreNumber"),
        ("StoreGroupDetail", "PosstoreNumber"),
        ("StoreGroupDetail", "EpicorStoreNumber"),
        ("Store", "StoreNumber"),
        ("StrategyResultSnapshot", "StoreScope"),
        ("ImportProcessing", "POSStoreNumber"),
    };

    private readonly DatabaseService databaseService = databaseService;
    private readonly IApplicationSettingsService applicationSettingsService = applicationSettingsService;
    private readonly ILogger<StoreNumberMigrationService> logger = logger;

    public async Task<StoreNumberMigrationReport> MigrateAsync(
        string oldStoreNumber, string newStoreNumber, bool dryRun)
    {
        string oldNumber = oldStoreNumber?.Trim() ?? string.Empty;
        string newNumber = newStoreNumber?.Trim() ?? string.Empty;

        // Blank input, or two numbers that normalize to the same value ignoring case, returns an
        // empty report before any query runs. HasWork is then false and the operating number is
        // left as it is.
        if (oldNumber.Length == 0 || newNumber.Length == 0 ||
            string.Equals(StoreScopeTokenRewriter.NormalizeStoreNumber(oldNumber),
                          StoreScopeTokenRewriter.NormalizeStoreNumber(newNumber),
                          System.StringComparison.OrdinalIgnoreCase))
        {
            return StoreNumberMigrationReport.Empty(oldNumber, newNumber, dryRun);
        }

        // Targets. Each one counts the rows it will touch, so the dry run shows
        // the operator exactly what the pass is about to do.
        var targets = new List<StoreNumberMigrationTarget>();
        // All counts in the report come from these calls in this order. Each target method decides
        // on its own whether to write, based on dryRun.
        targets.AddRange(await MigrateRuleTextAsync(oldNumber, newNumber, dryRun));
        targets.AddRange(await MigrateColumnsAsync(oldNumber, newNumber, dryRun));
        targets.AddRange(await MigrateGlobalFileConfigAsync(oldNumber, newNumber, dryRun));
        targets.AddRange(await MigrateAboutAsync(oldNumber, newNumber, dryRun));
        targets.AddRange(await MigratePosStagingTableAsync(oldNumber, newNumber, dryRun));

        var report = new StoreNumberMigrationReport(
            oldNumber, newNumber, dryRun, targets);

        // A dry run never changes the setting. A real run changes it only after every target
        // method has returned.
        if (!dryRun)
        {
            // Switch the operating number only once the data has actually
            // moved.
            applicationSettingsService.StoreNumber = newNumber;
            logger.LogInformation(
                "Store number migrated from '{Old}' to '{New}': {Rows} row(s) across {Targets} target(s) — {Detail}",
                oldNumber, newNumber, report.TotalRows, report.Affected.Count,
                string.Join(", ", report.Affected.Select(t => $"{t.Name}={t.Rows}")));
        }

        return report;
    }

    /// <summary>Pricing-rule text that references the store.</summary>
    private async Task<List<StoreNumberMigrationTarget>> MigrateRuleTextAsync(
        string oldNumber, string newNumber, bool dryRun)
    {
        var targets = new List<StoreNumberMigrationTarget>();

        // Strategy steps. Only the STRATEGIES section is a store-scope
        // expression.
        targets.Add(await RewriteAsync(
            name: "Pricing strategy steps",
            selectSql: "SELECT Id, [Value] AS Text FROM GlobalFileConfig WHERE Section = 'STRATEGIES'",
            updateSql: "UPDATE GlobalFileConfig SET [Value] = @Text WHERE Id = @Id",
            oldNumber, newNumber, dryRun));

        // The required table is checked first. Without it the target reports zero rows and is not
        // marked as a failure.
        targets.Add(await RewriteAsync(
            name: "Custom group rules",
            selectSql: "SELECT GroupID AS Id, RuleText AS Text FROM CustomGroups",
            updateSql: "UPDATE CustomGroups SET RuleText = @Text WHERE GroupID = @Id",
            oldNumber, newNumber, dryRun,
            requiredTable: "CustomGroups"));

        targets.Add(await RewriteAsync(
            name: "SKU exception rules",
            selectSql: "SELECT Id, RuleText AS Text FROM SkuExceptions",
            updateSql: "UPDATE SkuExceptions SET RuleText = @Text WHERE Id = @Id",
            oldNumber, newNumber, dryRun,
            requiredTable: "SkuExceptions"));

        return targets;
    }

    /// <summary>The SELECT-then-UPDATE-per-row shape all three rule targets
    /// share.</summary>
    private async Task<StoreNumberMigrationTarget> RewriteAsync(
        string name, string selectSql, string updateSql,
        string oldNumber, string newNumber, bool dryRun,
        string requiredTable = null)
    {
        try
        {
            // CustomGroups / SkuExceptions may not exist — absence is success
            // with zero rows, not a failure to report.
            if (requiredTable != null && !await databaseService.TableExistsAsync(requiredTable))
            {
                return new StoreNumberMigrationTarget(name, 0);
            }

            var rows = (await databaseService.QueryAsync<RuleRow>(selectSql, null, 600))
                ?.ToList() ?? [];

            int changed = 0;
            foreach (var row in rows)
            {
                string rewritten = StoreScopeTokenRewriter.Rewrite(
                    row.Text, oldNumber, newNumber);
                // A NULL text compares as empty. Rows the rewriter leaves unchanged are neither
                // counted nor updated, so the dry-run count equals the number of UPDATEs a real
                // run issues.
                if (string.Equals(rewritten, row.Text ?? string.Empty,
                                  System.StringComparison.Ordinal))
                {
                    continue;
                }

                changed++;
                if (!dryRun)
                {
                    await databaseService.ExecuteAsync(updateSql,
                        new { Text = rewritten, Id = row.Id });
                }
            }

            return new StoreNumberMigrationTarget(name, changed);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Store-number migration: could not rewrite {Target}", name);
            return new StoreNumberMigrationTarget(name, 0, Failed: true);
        }
    }

    /// <summary>
    /// Id is object so that whatever key type each table uses is passed back unchanged to its
    /// UPDATE.
    /// </summary>
    private sealed class RuleRow
    {
        public object Id { get; set; }
        public string Text { get; set; }
    }

    /// <summary>Plain columns that name the store. One transaction for the
    /// whole batch, so a partial rename cannot be left behind.</summary>
    private async Task<List<StoreNumberMigrationTarget>> MigrateColumnsAsync(
        string oldNumber, string newNumber, bool dryRun)
    {
        var targets = new List<StoreNumberMigrationTarget>();
        var batch = new StringBuilder();
        // With XACT_ABORT on, any runtime error rolls back the whole batch. The COMMIT is then
        // never reached with only some columns renamed.
        batch.AppendLine("SET XACT_ABORT ON;");
        batch.AppendLine("BEGIN TRANSACTION;");

        bool anything = false;
        foreach (var (table, column) in ColumnTargets)
        {
            if (!await ColumnExistsAsync(table, column))
            {
                continue;
            }

            // Counts are taken before the batch runs and only count old-number rows. New-number
            // rows the batch deletes are not reported. Matching trims the column value and treats
            // NULL as empty, the same test the DELETE and UPDATE use.
            int rows = await CountAsync(
                $"SELECT COUNT(*) FROM [{table}] WHERE LTRIM(RTRIM(ISNULL([{column}], ''))) = @Old",
                oldNumber);
            targets.Add(StoreNumberMigrationTarget.FromCount($"{table}.{column}", rows));

            // A column with no old-number rows adds no statements to the batch. If no column has
            // any, the batch is never sent, even outside a dry run.
            if (rows <= 0)
            {
                continue;
            }

            anything = true;

            // Deleting the colliding new-number rows first makes the update
            // unconditional, so it cannot collide with an existing row.
            batch.AppendLine(
                $"DELETE FROM [{table}] WHERE LTRIM(RTRIM(ISNULL([{column}], ''))) = @New;");
            // The UPDATE must follow the DELETE. Reversing them would delete the rows that were
            // just renamed.
            batch.AppendLine(
                $"UPDATE [{table}] SET [{column}] = @New WHERE LTRIM(RTRIM(ISNULL([{column}], ''))) = @Old;");
        }

        batch.AppendLine("COMMIT TRANSACTION;");

        if (!dryRun && anything)
        {
            await databaseService.ExecuteAsync(batch.ToString(),
                new { Old = oldNumber, New = newNumber }, null, 600);
        }

        return targets;
    }

    /// <summary>The configuration catalog is key/value, so a store number is
    /// just a row whose key or value happens to be it. Three places hold one:
    /// the operating number itself, the two local-store mappings, and the
    /// per-zone overrides (one row per attribute, stored as ZONEID_Attribute).</summary>
    private async Task<List<StoreNumberMigrationTarget>> MigrateGlobalFileConfigAsync(
        string oldNumber, string newNumber, bool dryRun)
    {
        var targets = new List<StoreNumberMigrationTarget>();
        var keys = new { Old = oldNumber, New = newNumber };

        // The key IS the number, so the target key may already exist — drop the
        // colliding row first, then rename.
        foreach (string name in new[] { "STOREMATCHUP", "STORERSC" })
        {
            int rows = await CountAsync(
                "SELECT COUNT(*) FROM GlobalFileConfig WHERE Section='SETTINGS' AND Name='" + name + "' AND [Key] = @Old",
                oldNumber);
            targets.Add(StoreNumberMigrationTarget.FromCount($"GlobalFileConfig/{name}", rows));
            if (rows > 0 && !dryRun)
            {
                // The [Key] column shadows the Key keyword — bracket every use.
                await databaseService.ExecuteAsync(
                    $"DELETE FROM GlobalFileConfig WHERE Section='SETTINGS' AND Name='{name}' AND [Key] = @New;" +
                    $"UPDATE GlobalFileConfig SET [Key] = @New WHERE Section='SETTINGS' AND Name='{name}' AND [Key] = @Old;",
                    keys);
            }
        }

        // A key is ZONEID_Attribute, so the number may lead the key, or be
        // the whole key.
        int zoneRows = await CountAsync(
            "SELECT COUNT(*) FROM GlobalFileConfig\r\n WHERE Section='ZONES' AND Name='ZONE_OVERRIDE'\r\n   AND ([Key] = @Old OR [Key] LIKE @Old + '\\_%' ESCAPE '\\')",
            oldNumber);
        targets.Add(StoreNumberMigrationTarget.FromCount("GlobalFileConfig/ZONE_OVERRIDE", zoneRows));
        if (zoneRows > 0 && !dryRun)
        {
            // Drop colliding targets first (delete-then-update). The rename
            // replaces only the leading number.
            await databaseService.ExecuteAsync(
                "DELETE FROM GlobalFileConfig\r\n WHERE Section='ZONES' AND Name='ZONE_OVERRIDE'\r\n   AND ([Key] = @New OR [Key] LIKE @New + '\\_%' ESCAPE '\\');\r\nUPDATE GlobalFileConfig\r\n   SET [Key] = @New + SUBSTRING([Key], LEN(@Old) + 1, 4000)\r\n WHERE Section='ZONES' AND Name='ZONE_OVERRIDE'\r\n   AND ([Key] = @Old OR [Key] LIKE @Old + '\\_%' ESCAPE '\\');",
                keys);
        }

        // The operating number itself.
        int numberRows = await CountAsync(
            "SELECT COUNT(*) FROM GlobalFileConfig WHERE Section='SETTINGS' AND Name='STOREINFORMATION' AND [Key]='STORENUMBER' AND LTRIM(RTRIM(ISNULL([Value],''))) = @Old",
            oldNumber);
        targets.Add(StoreNumberMigrationTarget.FromCount("GlobalFileConfig/STOREINFORMATION", numberRows));
        // Only the STORENUMBER value is rewritten here. Its key is fixed, so there is no collision
        // to clear.
        if (numberRows > 0 && !dryRun)
        {
            await databaseService.ExecuteAsync(
                "UPDATE GlobalFileConfig SET [Value] = @New WHERE Section='SETTINGS' AND Name='STOREINFORMATION' AND [Key]='STORENUMBER' AND LTRIM(RTRIM(ISNULL([Value],''))) = @Old",
                keys);
        }

        return targets;
    }

    /// <summary>About is a setting/value table with a StoreNumber row.</summary>
    private async Task<List<StoreNumberMigrationTarget>> MigrateAboutAsync(
        string oldNumber, string newNumber, bool dryRun)
    {
        // A missing About table yields no target at all, so it is absent from the report rather
        // than listed with zero rows.
        if (!await databaseService.TableExistsAsync("About"))
        {
            return new List<StoreNumberMigrationTarget>();
        }

        int rows = await CountAsync(
            "SELECT COUNT(*) FROM About WHERE Setting = 'StoreNumber' AND LTRIM(RTRIM(ISNULL(Value,''))) = @Old",
            oldNumber);

        if (rows > 0 && !dryRun)
        {
            await databaseService.ExecuteAsync(
                "UPDATE About SET Value = @New WHERE Setting = 'StoreNumber' AND LTRIM(RTRIM(ISNULL(Value,''))) = @Old",
                new { Old = oldNumber, New = newNumber });
        }

        return new List<StoreNumberMigrationTarget>
        {
            StoreNumberMigrationTarget.FromCount("About.StoreNumber", rows)
        };
    }

    /// <summary>The configured POS staging table, when it carries a
    /// StoreNumber column.</summary>
    private async Task<List<StoreNumberMigrationTarget>> MigratePosStagingTableAsync(
        string oldNumber, string newNumber, bool dryRun)
    {
        // The POS table name comes from settings and is bracketed in the SQL. With no name
        // configured, or no StoreNumber column, no target is reported.
        string posTable = applicationSettingsService.PointOfSaleSystemTypeName ?? string.Empty;
        if (posTable.Length == 0 || !await ColumnExistsAsync(posTable, "StoreNumber"))
        {
            return new List<StoreNumberMigrationTarget>();
        }

        int rows = await CountAsync(
            $"SELECT COUNT(*) FROM [{posTable}] WHERE LTRIM(RTRIM(ISNULL([StoreNumber], ''))) = @Old",
            oldNumber);

        if (rows > 0 && !dryRun)
        {
            await databaseService.ExecuteAsync(
                $"UPDATE [{posTable}] SET [StoreNumber] = @New WHERE LTRIM(RTRIM(ISNULL([StoreNumber], ''))) = @Old",
                new { Old = oldNumber, New = newNumber }, null, 600);
        }

        return new List<StoreNumberMigrationTarget>
        {
            StoreNumberMigrationTarget.FromCount($"{posTable} (POS data)", rows)
        };
    }

    private async Task<int> CountAsync(string sql, string oldNumber)
    {
        try
        {
            return await databaseService.ExecuteScalarAsync<int>(sql, new { Old = oldNumber });
        }
        catch (Exception ex)
        {
            // A failed count reads as -1, so its target is marked failed
            // rather than failing the whole migration.
            logger.LogWarning(ex, "Store-number migration: count failed, marking target failed. SQL: {Sql}", sql);
            return -1;
        }
    }

    private async Task<bool> ColumnExistsAsync(string table, string column)
    {
        try
        {
            return await databaseService.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @Table AND COLUMN_NAME = @Column",
                new { Table = table, Column = column }) > 0;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Store-number migration: could not probe {Table}.{Column}", table, column);
            // A failed probe is treated as a missing column, so the target is skipped and not
            // listed in the report.
            return false;
        }
    }
}
