/*
 * Supplies the default connection string for a local SQL Server Express instance and opens
 * connections with it, turning any failure to open into a null result.
 */
using System;

using Microsoft.Data.SqlClient;

namespace AlveTro.Helper;

public class SQLConnectionManager
{
    #region Methods

    /// <summary>
    /// Get and open a MICROSOFT.SQLServer Connection
    /// </summary>
    /// <returns>open MICROSOFT.SQLServer Connection</returns>
    public static SqlConnection? GetSqlConnection(string connectionString)
    {
        // Any exception from building or opening the connection yields null instead of
        // propagating, so callers must check for null and dispose the connection they receive.
        try
        {
            SqlConnection connection = new SqlConnection(connectionString);
            connection.Open();
            return connection;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static string GetSqlConnectionString()
    {
        // Windows authentication against the local SQLEXPRESS instance, with a three-second
        // ConnectTimeout that limits how long an unreachable server can block.
        SqlConnectionStringBuilder sqlConnectionStringBuilder = new SqlConnectionStringBuilder
        {
            DataSource = @".\SQLEXPRESS",
            InitialCatalog = "AlveTro3",
            IntegratedSecurity = true,

            // Retries
            ConnectRetryCount = 3,
            ConnectRetryInterval = 10,

            Encrypt = SqlConnectionEncryptOption.Mandatory,
            ConnectTimeout = 3
        };

        return sqlConnectionStringBuilder.ToString();
    }

    #endregion Methods
}
