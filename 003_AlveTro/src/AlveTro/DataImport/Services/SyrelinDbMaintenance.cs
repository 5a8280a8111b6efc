/*
 * Adds computed numeric columns and nonclustered indexes to SyreLin tables when they are missing,
 * using a single open connection per method and reporting to optional splash-screen callbacks. The
 * first method runs one idempotent script against dbo.PriceBook. The second lists every table
 * matching StoreGroup%mainTable and runs a per-table script in order, reporting progress before
 * each table. A failure on one table is reported and the loop moves on to the next.
 */
using Dapper;
using AlveTro.Common;
using Microsoft.Data.SqlClient;

namespace AlveTro.DataImport.Services {
    public static class SyrelinDbMaintenance {
        /// <summary>
        /// Pause in milliseconds used only after a per-table failure, so the error text stays
        /// visible before the next table's message replaces it.
        /// </summary>
        private const int StepDelayMs = 2500;

        /// <summary>
        /// Ensures the PriceCurrent & PriceFuture computed columns and indexes exist in SyreLin..PriceBook.
        /// </summary>
        public static async Task EnsurePerformanceIndexesAsync(
            string connectionString,
            Action<string>? setSplashScreenState,
            Action<SetSplashScreenProgressEventArgs>? setSplashScreenProgress,
            CancellationToken ct = default)
        {
            // Progress goes 0/0 before connecting and 1/1 after the script; if opening or the
            // script throws, the exception propagates and 1/1 is never reported.
            setSplashScreenProgress?.Invoke(new SetSplashScreenProgressEventArgs(0, 0));

            await using var con = new SqlConnection(connectionString);
            await con.OpenAsync(ct);

            setSplashScreenState?.Invoke("Optimizing SyreLin..PriceBook indexes");
            // TRY_CONVERT gives NULL for text that does not parse, so adding a PERSISTED column
            // does not fail on bad rows. The columns are added before the index whose INCLUDE list
            // names them, and each step is guarded, so reruns change nothing once everything
            // exists.
            await con.ExecuteAsync(new CommandDefinition(@"
-- Ensure computed columns exist
IF COL_LENGTH(N'dbo.PriceBook', N'PriceCurrent') IS NULL
BEGIN
    ALTER TABLE dbo.PriceBook
    ADD PriceCurrent AS TRY_CONVERT(float, PriceCurrentText) PERSISTED;
END;

IF COL_LENGTH(N'dbo.PriceBook', N'PriceFuture') IS NULL
BEGIN
    ALTER TABLE dbo.PriceBook
    ADD PriceFuture AS TRY_CONVERT(float, PriceFutureText) PERSISTED;
END;

-- Indexes to cover common lookups
IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_PriceBook_ItemKey'
               AND object_id = OBJECT_ID(N'dbo.PriceBook'))
BEGIN
    CREATE NONCLUSTERED INDEX IX_PriceBook_ItemKey
    ON dbo.PriceBook (ItemKey)
    INCLUDE (areaId, PriceCurrent, PriceFuture, PriceEffective, PriceGroup, ItemPriceGroup);
END;
", cancellationToken: ct));

            setSplashScreenProgress?.Invoke(new SetSplashScreenProgressEventArgs(1, 1));
        }

        /// <summary>
        /// Ensures all [SyreLin].[dbo].[StoreGroup*mainTable] tables have optimization columns & indexes.
        /// Progress = number of tables handled (out of total tables).
        /// </summary>
        public static async Task EnsureAllStoreGroupMainTablesOptimizedAsync(
            string connectionString,
            Action<string>? setSplashScreenState,
            Action<SetSplashScreenProgressEventArgs>? setSplashScreenProgress,
            CancellationToken ct = default)
        {
            await using var con = new SqlConnection(connectionString);
            await con.OpenAsync(ct);

            // Find all StoreGroup*mainTable tables
            var tables = (await con.QueryAsync<(string SchemaNameQuoted, string TableNameQuoted, string SchemaName, string TableName)>(
                new CommandDefinition(@"
SELECT 
    QUOTENAME(SCHEMA_NAME(t.schema_id)) AS SchemaNameQuoted,
    QUOTENAME(t.name)                   AS TableNameQuoted,
    SCHEMA_NAME(t.schema_id)            AS SchemaName,
    t.name                              AS TableName
FROM sys.tables t
WHERE t.name LIKE 'StoreGroup%mainTable';
", commandTimeout: 60, cancellationToken: ct))).AsList();

            var total = tables.Count;
            // With no matching tables, the method returns after this message, and the final
            // "optimized" message is not shown.
            if (total == 0)
            {
                setSplashScreenProgress?.Invoke(new SetSplashScreenProgressEventArgs(0, 0));
                setSplashScreenState?.Invoke("No StoreGroup%mainTable tables found.");
                return;
            }

            for (var ordinal = 0; ordinal < total; ordinal++)
            {
                ct.ThrowIfCancellationRequested();

                var t = tables[ordinal];
                // One-based count reported before the work, so with 3 tables the display reads 3/3
                // while the last table is still running.
                var handled = ordinal + 1;
                var displayName = $"{t.SchemaName}.{t.TableName}";

                // Optionally fully qualify for safety
                var fullName = $"{t.SchemaNameQuoted}.{t.TableNameQuoted}";
                // For example, [dbo].[StoreGroup1mainTable] gets any single quote doubled so it
                // can sit inside the N'...' literals passed to COL_LENGTH and OBJECT_ID, while the
                // bracketed form is used as the identifier in ALTER and CREATE.
                var fullNameLiteral = fullName.Replace("'", "''");

                // Update progress BEFORE handling this table
                setSplashScreenProgress?.Invoke(new SetSplashScreenProgressEventArgs(handled, total));
                setSplashScreenState?.Invoke($"Optimizing {displayName} indexes ({handled}/{total})");

                // PSRuleInt is created only when PSRule exists, and its index is checked after
                // that step so a column added here is indexed in the same run. The SKU index is
                // skipped for tables without SKU.
                var script = $@"
-- Ensure computed column PSRuleInt if PSRule exists
IF COL_LENGTH(N'{fullNameLiteral}', N'PSRuleInt') IS NULL 
   AND COL_LENGTH(N'{fullNameLiteral}', N'PSRule') IS NOT NULL
BEGIN
    ALTER TABLE {fullName}
    ADD PSRuleInt AS TRY_CONVERT(int, PSRule) PERSISTED;
END;

-- Ensure index on SKU (coverage for common lookups)
IF COL_LENGTH(N'{fullNameLiteral}', N'SKU') IS NOT NULL
AND NOT EXISTS (
    SELECT 1 FROM sys.indexes 
    WHERE name = N'IX_GroupMain_Sku'
      AND object_id = OBJECT_ID(N'{fullNameLiteral}')
)
BEGIN
    CREATE NONCLUSTERED INDEX IX_GroupMain_Sku
    ON {fullName} (SKU)
    INCLUDE (FuturePrice, CurrentPrice, Retail, Level1, Level2, PricingStrategy, PSRule, User1);
END;

-- Ensure index on PSRuleInt if it exists
IF COL_LENGTH(N'{fullNameLiteral}', N'PSRuleInt') IS NOT NULL
AND NOT EXISTS (
    SELECT 1 FROM sys.indexes 
    WHERE name = N'IX_GroupMain_PSRuleInt'
      AND object_id = OBJECT_ID(N'{fullNameLiteral}')
)
BEGIN
    CREATE NONCLUSTERED INDEX IX_GroupMain_PSRuleInt
    ON {fullName} (PSRuleInt);
END;
";
                // Each table gets its own 300-second timeout, longer than the 60 seconds allowed
                // for the table listing.
                try
                {
                    // Add a command timeout to reduce odds of hanging forever
                    await con.ExecuteAsync(new CommandDefinition(script,
                        commandTimeout: 300,
                        cancellationToken: ct));
                }
                catch (SqlException ex)
                {
                    // Report & move on to the next table
                    setSplashScreenState?.Invoke(
                        $"Optimization for {displayName} failed: {ex.Message}. " +
                        $"(Continuing with remaining tables.)"
                    );

                    // Small delay to allow UI to update even on error
                    await Task.Delay(StepDelayMs, ct);
                    // A SQL error on one table leaves the rest of the loop running, and earlier
                    // tables keep their changes.
                    continue;
                }
                catch (Exception ex)
                {
                    // Report any unexpected exception & move on to the next table
                    setSplashScreenState?.Invoke(
                        $"Unexpected error optimizing {displayName}: {ex.Message}. " +
                        $"(Continuing with remaining tables.)"
                    );

                    // Small delay to allow UI to update even on error
                    await Task.Delay(StepDelayMs, ct);
                    // Cancellation during the script also lands here; the delay then throws on the
                    // cancelled token, which ends the loop.
                    continue;
                }
            }

            // This message is shown after the loop finishes, including when some tables failed.
            setSplashScreenState?.Invoke("StoreGroup main tables optimized.");
        }
    }
}
