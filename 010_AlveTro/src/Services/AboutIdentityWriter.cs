using Dapper;
using Microsoft.Data.SqlClient;

namespace AlveTro.Services;

/// <summary>
/// Writes the per-site <c>About</c> settings rows that identify a store's POS.
/// </summary>
public static class AboutIdentityWriter
{
    // Returns early if the table is missing, and never uses MERGE.
    private const string UpsertSql = """
        IF OBJECT_ID(N'dbo.About', N'U') IS NULL RETURN;
        IF EXISTS (SELECT 1 FROM About WHERE Setting = @Setting)
            UPDATE About SET Value = @Value, ComputerName = @ComputerName WHERE Setting = @Setting
        ELSE
            INSERT INTO About (Setting, Value, ComputerName) VALUES (@Setting, @Value, @ComputerName)
        """;

    /// <summary>
    /// Writes StoreNumber and PrimaryVendorId, tagging each row with this machine's name. If
    /// dbo.About does not exist, nothing is written and no error is raised.
    /// </summary>
    public static async Task UpsertIdentityAsync(SqlConnection connection, string storeNumber, int vendorId)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // A null store number is stored as an empty string because the Value column is NOT NULL.
        var settings = new[]
        {
            ("StoreNumber", storeNumber?.Trim() ?? string.Empty),
            ("PrimaryVendorId", vendorId.ToString())
        };

        // Each setting is sent as its own statement with no shared transaction, so a failure on
        // the second can leave the first already written.
        foreach (var (setting, value) in settings)
        {
            await connection.ExecuteAsync(UpsertSql, new
            {
                Setting = setting,
                Value = value,
                ComputerName = System.Environment.MachineName
            });
        }
    }
}
