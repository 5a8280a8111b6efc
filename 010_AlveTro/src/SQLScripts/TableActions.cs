using System.Data;
using Dapper;
using AlveTro.Common.Models;

namespace AlveTro.SQLScripts;

/// <summary>
/// Provides methods to drop objects (tables, views, stored procedures, functions, triggers) from a database.
/// </summary>
/// <remarks>
/// This class uses Dapper for SQL execution. ALL methods return Task&lt;Result&lt;string&gt;&gt; for consistency
/// and proper async/await patterns with AlveTro.Common.Models.Result.
/// 
/// Design Principles:
/// - All async methods MUST return Task types for proper async/await patterns
/// - No exception throwing - returns Result objects with Success/Failure status
/// - Provides the db connection already set to the correct database - no need to use "use [database]" command.
/// - Each method handles its own exceptions
/// - Result&lt;string&gt; wraps the database message for success or error details
/// - SQL errors are returned in Result.Error, never thrown
/// - Takes table name only, defaults to dbo schema
/// - Uses QUOTENAME for schema and table name to prevent SQL injection
/// </remarks>
internal class TableActions
{
    /// <summary>
    /// Drops the specified table from the database.
    /// </summary>
    /// <param name="db">The database connection to use for the operation.</param>
    /// <param name="tableName">The name of the table to drop.</param>
    /// <returns>
    /// A Task containing a Result with a success/error message string from the database.
    /// Success: Result with message from database (e.g., "Table TableName dropped successfully.")
    /// Failure: Result with error details if drop fails
    /// </returns>
    /// <remarks>
    /// This method:
    /// - Checks if the table exists before attempting to drop
    /// - Uses QUOTENAME to safely escape schema and table name in the generated SQL
    /// - Uses Dapper's QueryFirstOrDefaultAsync to retrieve the success/error message from the database
    /// - Returns Result.Success with database message if drop succeeds
    /// - Returns Result.Failure with the exception if the operation fails
    /// </remarks>
    public static async Task<Result<string>> DropTableAsync(IDbConnection db, string tableName)
    {
        // Exceptions are returned as a Failure result and never thrown to the caller.
        try
        {
            // The schema is always dbo. The object is checked as a user table ('U') first, so a
            // missing table returns a message instead of an error.
            var sql = @"
--DECLARE @TableSchema NVARCHAR(128) = 'dbo';
--DECLARE @TableName NVARCHAR(128) = 'Compass_INX';
DECLARE @DropTableSQL NVARCHAR(MAX);
IF OBJECT_ID(@TableSchema + '.' + @TableName, 'U') IS NOT NULL
	BEGIN
		SET @DropTableSQL = 'DROP TABLE ' + QUOTENAME(@TableSchema) + '.' + QUOTENAME(@TableName);    
		EXEC sp_executesql @DropTableSQL;
		Select  'Table ' + @TableName + ' dropped successfully.';
	END
ELSE 
    BEGIN
        Select 'Table ' + @TableName + ' Does Not Exist';
    END
";
            // The name is passed as a parameter, so the drop runs only through the dynamic
            // statement built with QUOTENAME.
            var message = await db.QueryFirstOrDefaultAsync<string>(sql, new { TableName = tableName, TableSchema = "dbo" });
            // A null message becomes an empty string, so Success never carries null.
            return Result<string>.Success(message ?? string.Empty);
        }
        catch (Exception ex)
        {
            return Result<string>.Failure(ex);
        }
    }
}
