using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.Data.SqlClient;

using AlveTro.Common.Extensions;
using AlveTro.Common.Models;

namespace AlveTro.Helper;

/// <summary>
/// A set of helper methods to test the SQL Connection
/// </summary>
public static class SQLConnectionTester
{
    #region Methods

    /// <summary>
    /// Asynchronously checks if a connection to a SQL database is valid by verifying the presence of certain tables.
    /// </summary>
    /// <param name="connectionString">The connection string to the SQL database.</param>
    /// <param name="timeoutInSeconds">The timeout for the SQL connection and command execution in seconds. Default is 5 seconds.</param>
    /// <returns>
    /// A <see cref="Task"/> containing a <see cref="Result{T}"/> object with a connection test result on success or error information on failure. If <see cref="Result{T}.IsSuccess"/> is set to true, the valid AlveTro connection is reported as <see cref="SQLConnectionTestResult.IsAlveTroDatabase"/>.
    /// </returns>
    public static async Task<Common.Models.Result<SQLConnectionTestResult>> SqlConnectionIsValidAsync(string connectionString, int timeoutInSeconds = 5)
    {
        try
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            using SqlConnection connection = new SqlConnection(connectionString);
            using SqlCommand command = connection.CreateCommand();

            command.CommandTimeout = timeoutInSeconds;

            // The five table names must all exist; the count is compared with this list's length.
            List<string> MMTablesNeeded = new List<string>(5) { "Store".ToUpper(System.Globalization.CultureInfo.InvariantCulture),
                "CustomGroups".ToUpper(System.Globalization.CultureInfo.InvariantCulture),
            "CustomGroupSkus".ToUpper(System.Globalization.CultureInfo.InvariantCulture),
            "SkuExceptions".ToUpper(System.Globalization.CultureInfo.InvariantCulture),
            "GlobalFileConfig".ToUpper(System.Globalization.CultureInfo.InvariantCulture)};

            // Names are uppercased, so the match relies on the database using a case-insensitive
            // collation.
            command.CommandText = $"SELECT COUNT(*) FROM sys.tables WHERE name IN ({string.Join(", ", MMTablesNeeded.Select(t => $"'{t}'"))})";

            await connection.OpenAsync();
            // A null scalar is treated as zero tables found.
            bool isMMDatabase = (int)(await command.ExecuteScalarAsync() ?? 0) == MMTablesNeeded.Count;

            stopwatch.Stop();

            return Result<SQLConnectionTestResult>.Success(new SQLConnectionTestResult(connectionString, timeoutInSeconds, stopwatch.Elapsed, isMMDatabase));
        }
        catch (SqlException ex)
        {
            // SQL errors and other errors are handled identically: logged to the console and
            // returned as a failure, never thrown.
            Console.WriteLine("SQL Connection Test Failed: " + ex.Message);
            return Result<SQLConnectionTestResult>.Failure(ex);
        }
        catch (Exception ex)
        {
            Console.WriteLine("SQL Connection Test Failed: " + ex.Message);
            return Result<SQLConnectionTestResult>.Failure(ex);
        }
    }

    /// <summary>
    /// Checks if a connection to a SQL database is valid by verifying the presence of certain tables.
    /// </summary>
    /// <param name="connectionString">The connection string to the SQL database.</param>
    /// <param name="timeoutInSeconds">The timeout for the SQL connection and command execution in seconds. Default is 5 seconds.</param>
    /// <returns>
    /// A <see cref="Result{T}"/> object with a connection test result on success or error information on failure. If <see cref="Result{T}.IsSuccess"/> is set to true, the valid AlveTro connection is reported as <see cref="SQLConnectionTestResult.IsAlveTroDatabase"/>.
    /// </returns>
    public static Result<SQLConnectionTestResult> SqlConnectionIsValid(string connectionString, int timeoutInSeconds = 5)
    {
        try
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();

            using SqlConnection connection = new SqlConnection(connectionString);
            using SqlCommand command = connection.CreateCommand();

            command.CommandTimeout = timeoutInSeconds;

            List<string> MMTablesNeeded = [ "Store".ToUpper(System.Globalization.CultureInfo.InvariantCulture),
                "CustomGroups".ToUpper(System.Globalization.CultureInfo.InvariantCulture),
            "CustomGroupSkus".ToUpper(System.Globalization.CultureInfo.InvariantCulture),
            "SkuExceptions".ToUpper(System.Globalization.CultureInfo.InvariantCulture),
            "GlobalFileConfig".ToUpper(System.Globalization.CultureInfo.InvariantCulture)];

            command.CommandText = $"SELECT COUNT(*) FROM sys.tables WHERE name IN ({string.Join(", ", MMTablesNeeded.Select(t => $"'{t}'"))})";

            connection.Open();
            bool isMMDatabase = (int)command.ExecuteScalar() == MMTablesNeeded.Count;

            stopwatch.Stop();

            return Result<SQLConnectionTestResult>.Success(new SQLConnectionTestResult(connectionString, timeoutInSeconds, stopwatch.Elapsed, isMMDatabase));
        }
        catch (SqlException ex)
        {
            Console.WriteLine("SQL Connection Test Failed: " + ex.Message);
            return Result<SQLConnectionTestResult>.Failure(ex);
        }
        catch (Exception ex)
        {
            Console.WriteLine("SQL Connection Test Failed: " + ex.Message);
            return Result<SQLConnectionTestResult>.Failure(ex);
        }
    }

    #endregion Methods
}
