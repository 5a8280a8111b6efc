/*
 * Opens one SQL Server connection and gathers the facts that decide whether a database holds demo
 * data or live data. These facts are the synthetic-version marker, which sensitive settings and
 * config entries have non-blank values, the strategy names, any raw POS staging tables, and any
 * store numbers in POS tables that differ from the configured store. Each section is skipped when
 * its source table is missing. The store scan relies on the StoreNumber setting read earlier from
 * ApplicationSettings, so the section order matters. Everything is returned as one
 * DemoDataProvenanceFacts value.
 */
using System.Data.Common;
using Dapper;
using Microsoft.Data.SqlClient;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Extensions.Cancellation;

namespace AlveTro.Common.Services;

/// <summary>Reads the database-side provenance facts used by the demo/live boundary checks.</summary>
public static class DemoDataProvenanceReader
{
    private const string ActiveStrategySetting = "ActiveStrategyName";
    private const string StoreNumberSetting = "StoreNumber";
    /// <summary>
    /// The POS table names come from the enum's member names, minus "Unknown" and "None". Each
    /// remaining name is probed later as a table that may have a StoreNumber column.
    /// </summary>
    private static readonly string[] PosDataTables = Enum.GetNames<PointOfSaleSystemTypeEnum>()
        .Except(["Unknown", "None"], StringComparer.Ordinal)
        .ToArray();

    private sealed record SettingRow(string Setting, string? Value);

    /// <summary>
    /// Drops surrounding whitespace and leading zeros so that " 0012" and "12" compare equal. An
    /// all-zero value such as "000" is kept as "000" rather than becoming empty, and null becomes
    /// an empty string.
    /// </summary>
    private static string NormalizeStore(string? value)
    {
        var text = (value ?? string.Empty).Trim();
        var trimmed = text.TrimStart('0');
        return trimmed.Length == 0 ? text : trimmed;
    }

    public static async Task<DemoDataProvenanceFacts> ReadAsync(
        string connectionString,
        CancellationToken cancellationToken = default)
    {
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken);

        string? marker = null;
        string? configuredStore = null;
        var populated = new List<string>();
        var strategyNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // A single query fetches every wanted setting, with Dapper expanding the array into an IN
        // list.
        if (await TableExistsAsync(connection, "ApplicationSettings", cancellationToken))
        {
            string[] settingNames =
            [
                "DemoDataSyntheticVersion",
                ActiveStrategySetting,
                StoreNumberSetting,
                .. DemoDataProvenancePolicy.SensitiveApplicationSettings,
            ];
            foreach (var row in await connection.QueryAsync<SettingRow>(
                "SELECT Setting, Value FROM ApplicationSettings WHERE Setting IN @names",
                new { names = settingNames }, cancellationToken: cancellationToken))
            {
                // Names are matched case-insensitively. A row that matches none of the three named
                // settings must be a sensitive setting, and it counts only when its value is
                // non-blank.
                if (string.Equals(row.Setting, "DemoDataSyntheticVersion", StringComparison.OrdinalIgnoreCase))
                {
                    marker = row.Value;
                }
                else if (string.Equals(row.Setting, ActiveStrategySetting, StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.IsNullOrWhiteSpace(row.Value))
                    {
                        strategyNames.Add(row.Value.Trim());
                    }
                }
                else if (string.Equals(row.Setting, StoreNumberSetting, StringComparison.OrdinalIgnoreCase))
                {
                    // If no StoreNumber row exists, this stays null and the foreign-store scan
                    // below is skipped.
                    configuredStore = row.Value;
                }
                else if (!string.IsNullOrWhiteSpace(row.Value))
                {
                    populated.Add(row.Setting);
                }
            }
        }

        if (await TableExistsAsync(connection, "GlobalFileConfig", cancellationToken))
        {
            foreach (var (section, name, key) in DemoDataProvenancePolicy.SensitiveGlobalFileConfig)
            {
                // Runs one COUNT query per section/name/key triple. A NULL or whitespace-only
                // Value counts as empty, so only real content marks the entry as populated.
                if (await connection.ExecuteScalarAsync<int>(
                    """
                    SELECT COUNT(*) FROM GlobalFileConfig
                    WHERE Section = @section AND Name = @name AND [Key] = @key
                      AND LEN(LTRIM(RTRIM(ISNULL(Value, '')))) > 0
                    """,
                    new { section, name, key }, cancellationToken: cancellationToken) > 0)
                {
                    populated.Add($"{section}/{name}/{key}");
                }
            }

            // Catches credential keys under any MMConfig2 name starting with "Vendor-", which a
            // fixed list of triples could not cover.
            foreach (var row in await connection.QueryAsync<string>(
                """
                SELECT Section + '/' + Name + '/' + [Key] FROM GlobalFileConfig
                WHERE Section = @section AND Name LIKE @pattern AND [Key] IN @keys
                  AND LEN(LTRIM(RTRIM(ISNULL(Value, '')))) > 0
                """,
                new
                {
                    section = "MMConfig2",
                    pattern = "Vendor-%",
                    keys = DemoDataProvenancePolicy.VendorCredentialKeys,
                }, cancellationToken: cancellationToken))
            {
                populated.Add(row);
            }

            // The backup table joins the query only when it exists. UNION drops duplicate names
            // across both tables, and the case-insensitive set then merges them with the setting
            // value.
            var backupUnion = await TableExistsAsync(connection, "GlobalFileConfigBackup", cancellationToken)
                ? " UNION SELECT Name FROM GlobalFileConfigBackup WHERE Section IN ('STRATEGIES', 'STRATEGYCOUNTS')"
                : string.Empty;
            foreach (var name in await connection.QueryAsync<string>(
                "SELECT Name FROM GlobalFileConfig WHERE Section IN ('STRATEGIES', 'STRATEGYCOUNTS')" + backupUnion,
                cancellationToken: cancellationToken))
            {
                strategyNames.Add(name);
            }
        }

        // A table matching several LIKE patterns is recorded once because the set ignores
        // duplicates and case.
        var staging = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pattern in DemoDataProvenancePolicy.RawPosStagingTablePatterns)
        {
            foreach (var table in await connection.QueryAsync<string>(
                "SELECT name FROM sys.tables WHERE name LIKE @pattern",
                new { pattern }, cancellationToken: cancellationToken))
            {
                staging.Add(table);
            }
        }

        var foreignStores = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(configuredStore))
        {
            var expected = NormalizeStore(configuredStore);
            foreach (var table in PosDataTables)
            {
                // A POS table is scanned only if both the table and its StoreNumber column exist.
                // The column name reuses the setting-name constant.
                if (!await TableExistsAsync(connection, table, cancellationToken) ||
                    !await ColumnExistsAsync(connection, table, StoreNumberSetting, cancellationToken))
                {
                    continue;
                }

                foreach (var row in await connection.QueryAsync<string>(
                    "SELECT DISTINCT [StoreNumber] FROM [" + table + "] WHERE [StoreNumber] IS NOT NULL AND LEN(LTRIM(RTRIM([StoreNumber]))) > 0",
                    cancellationToken: cancellationToken))
                {
                    // Example: with configured store "0012" the expected value is "12". A row
                    // "012" normalizes to "12" and matches, while a row "13" is recorded as
                    // "Table: 13".
                    if (!string.Equals(NormalizeStore(row), expected, StringComparison.OrdinalIgnoreCase))
                    {
                        foreignStores.Add($"{table}: {row.Trim()}");
                    }
                }
            }
        }

        // The connection's database name is reported alongside the collected lists, and the sets
        // are turned into arrays.
        return new DemoDataProvenanceFacts(connection.Database, marker, populated, [.. strategyNames], [.. staging], [.. foreignStores]);
    }

    /// <summary>
    /// COL_LENGTH yields NULL when either the table or the column is missing, which maps to false.
    /// </summary>
    private static async Task<bool> ColumnExistsAsync(
        SqlConnection connection, string table, string column, CancellationToken cancellationToken) =>
        await connection.ExecuteScalarAsync<int>(
            "SELECT CASE WHEN COL_LENGTH(@table, @column) IS NULL THEN 0 ELSE 1 END",
            new { table, column }, cancellationToken: cancellationToken) == 1;

    /// <summary>
    /// The 'U' type limits the check to user tables, so a view with the same name reads as absent.
    /// </summary>
    private static async Task<bool> TableExistsAsync(
        SqlConnection connection, string table, CancellationToken cancellationToken) =>
        await connection.ExecuteScalarAsync<int>(
            "SELECT CASE WHEN OBJECT_ID(@table, 'U') IS NULL THEN 0 ELSE 1 END",
            new { table }, cancellationToken: cancellationToken) == 1;
}
