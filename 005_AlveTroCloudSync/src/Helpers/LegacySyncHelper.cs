/*
 * Runs standalone maintenance and sync-support statements against SQL Server tables through Dapper
 * and SqlClient: counting rows changed since a row version, reading a table's highest row version,
 * truncating, purging old soft-deleted rows, adding the IsDeleted and DeleteDate columns, and
 * creating a single-column index. Each method opens its own connection from the string it is
 * given, so no state is shared between calls. Where a method writes, it works inside a transaction
 * it commits itself. Table names spliced into SQL text go through EscapeIdentifier, while the
 * T-SQL batches take the name as a parameter and resolve it with OBJECT_ID and QUOTENAME. The
 * writing methods report failure as false, while the two read methods let exceptions propagate.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;
using Serilog;
using AlveTro.Common;

namespace AlveTro.CloudSync.Helpers
{
    public static class LegacySyncHelper
    {
        /// <summary>
        /// Counts the rows whose ROWVERSION column is greater than maxRowVersion, or every row when
        /// maxRowVersion is null; a null value picks the unfiltered query text, so no comparison
        /// runs at all.
        /// </summary>
        public static async Task<int> GetRecordsToUpdateCountAsync(string connectionString, string tableName, byte[] maxRowVersion)
        {
            using SqlConnection connection = new(connectionString);
            await connection.OpenAsync();

            string recordsToUpdateQuery = maxRowVersion is null
                ? $"SELECT COUNT(*) FROM [{EscapeIdentifier(tableName)}];"
                : $"SELECT COUNT(*) FROM [{EscapeIdentifier(tableName)}] WHERE @MaxRowVersion IS NULL OR ROWVERSION > @MaxRowVersion;";

            // One parameter object serves both query texts; a null row version is replaced by
            // DBNull.
            var parameters = new
            {
                MaxRowVersion = maxRowVersion ?? (object)DBNull.Value
            };

            using SqlTransaction tran = connection.BeginTransaction();

            // ExecuteScalarAsync<int> reads the single COUNT(*) value; the query writes nothing,
            // so the commit that follows only ends the transaction.
            int recordCount = await connection.ExecuteScalarAsync<int>(
                recordsToUpdateQuery,
                parameters, tran);

            tran.Commit();

            return recordCount;
        }

        /// <summary>
        /// Empties the table and returns true, or returns false without touching anything when the
        /// connection string contains RS_Cloud or RS_Data in any letter case, or when opening,
        /// truncating or committing throws.
        /// </summary>
        public static async Task<bool> TruncateLocalTableAsync(string localConnectionString, string tableName)
        {
            // Never truncate tables in these databases
            if (localConnectionString.Contains("RS_Cloud", StringComparison.OrdinalIgnoreCase) ||
                localConnectionString.Contains("RS_Data", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            try
            {
                using SqlConnection connection = new(localConnectionString);
                await connection.OpenAsync();

                using SqlTransaction tran = connection.BeginTransaction();

                // TRUNCATE runs inside the transaction, so if Commit is never reached, disposing
                // tran rolls the truncate back.
                string truncateTableQuery = $"Truncate TABLE [{EscapeIdentifier(tableName)}];";
                await connection.ExecuteAsync(truncateTableQuery, transaction: tran);

                tran.Commit();

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Hard-deletes rows already flagged IsDeleted = 1 whose DeleteDate is earlier than
        /// deleteBeforeDate; rows with a NULL DeleteDate never satisfy the comparison, so they
        /// stay. Any exception yields false.
        /// </summary>
        public static async Task<bool> DeleteOldSoftDeletedRecordsAsync(string connectionString, string tableName, DateTime deleteBeforeDate)
        {
            try
            {
                using SqlConnection connection = new(connectionString);
                await connection.OpenAsync();

                using SqlTransaction tran = connection.BeginTransaction();

                string deleteOldRecordsQuery = $"DELETE FROM [{EscapeIdentifier(tableName)}] WHERE IsDeleted = 1 AND DeleteDate < @DeleteDate;";
                await connection.ExecuteAsync(deleteOldRecordsQuery, new { DeleteDate = deleteBeforeDate }, tran);

                tran.Commit();

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the highest ROWVERSION in the table as a byte array, never null: COALESCE turns
        /// an empty table's NULL MAX into eight zero bytes, and the ??= guard covers a null scalar
        /// as well.
        /// </summary>
        public static async Task<byte[]> GetMaxRowVersionAsync(string connectionString, string tableName)
        {
            using SqlConnection connection = new(connectionString);
            await connection.OpenAsync();

            using SqlTransaction transaction = connection.BeginTransaction();

            var query = $"DECLARE @MinRowVersion BINARY(8) = 0x0000000000000000; SELECT COALESCE(MAX(ROWVERSION),@MinRowVersion) FROM [{EscapeIdentifier(tableName)}]";
            var maxRowVersion = await connection.ExecuteScalarAsync<byte[]>(query, null, transaction);

            transaction.Commit();

            maxRowVersion ??= new byte[8];

            return maxRowVersion;
        }

        /// <summary>
        /// Adds IsDeleted (BIT, NOT NULL, default 0) and DeleteDate (nullable DATETIME), each only
        /// when sys.columns shows it missing, so a repeated call leaves an already altered table
        /// unchanged. The table name is passed as a parameter and turned into a quoted schema.name
        /// through OBJECT_ID, OBJECT_SCHEMA_NAME and QUOTENAME before the dynamic ALTER runs.
        /// </summary>
        public static async Task<bool> AddSoftDeleteColumnsAsync(string connectionString, string tableName)
        {
            try
            {
                using SqlConnection connection = new(connectionString);

                await connection.OpenAsync();

                // THROW raises an error when OBJECT_ID finds no such table; the catch turns it
                // into false. The second batch has no such check and runs only after this one
                // succeeded.
                var addIsDeletedColumnQuery = @"
                    IF OBJECT_ID(@TableName) IS NULL THROW 50000, N'Table not found.', 1;
                    IF NOT EXISTS (SELECT * FROM sys.columns
                                   WHERE Name = N'IsDeleted'
                                   AND Object_ID = Object_ID(@TableName))
                    BEGIN
                        DECLARE @Sql NVARCHAR(MAX) = N'ALTER TABLE ' + QUOTENAME(OBJECT_SCHEMA_NAME(OBJECT_ID(@TableName))) + N'.' + QUOTENAME(OBJECT_NAME(OBJECT_ID(@TableName))) + N' ADD IsDeleted BIT DEFAULT 0 NOT NULL;';
                        EXEC(@Sql);
                    END";

                var addDeleteDateColumnQuery = @"
                    IF NOT EXISTS (SELECT * FROM sys.columns
                                   WHERE Name = N'DeleteDate'
                                   AND Object_ID = Object_ID(@TableName))
                    BEGIN
                        DECLARE @Sql NVARCHAR(MAX) = N'ALTER TABLE ' + QUOTENAME(OBJECT_SCHEMA_NAME(OBJECT_ID(@TableName))) + N'.' + QUOTENAME(OBJECT_NAME(OBJECT_ID(@TableName))) + N' ADD DeleteDate DATETIME NULL;';
                        EXEC(@Sql);
                    END";

                // The two batches run as separate commands, each declaring its own @Sql; in a
                // single batch, a second DECLARE of the same variable would be an error.
                SqlCommand command = new(addIsDeletedColumnQuery, connection);
                command.Parameters.AddWithValue("@TableName", (object?)tableName ?? DBNull.Value);

                using (command)
                {
                    await command.ExecuteNonQueryAsync();
                }

                command = new(addDeleteDateColumnQuery, connection);
                command.Parameters.AddWithValue("@TableName", (object?)tableName ?? DBNull.Value);

                using (command)
                {
                    await command.ExecuteNonQueryAsync();
                }

                return true;
            }
            catch (Exception)
            {
            }
            // Reached only when opening or either batch threw; the exception itself is discarded.
            return false;
        }

        /// <summary>
        /// Creates an index named IX_ plus columnName on that column unless an index of that name
        /// already includes it. It returns true if the batch ran and false on any exception,
        /// including a missing table. For example, columnName RowVersion gives IX_RowVersion.
        /// </summary>
        public static async Task<bool> CheckIndexExistsAsync(string connectionString, string tableName, string columnName)
        {
            var indexName = "IX_" + columnName;

            string query = @"
IF OBJECT_ID(@TableName) IS NULL THROW 50000, N'Table not found.', 1;

IF NOT EXISTS (
    SELECT 1
    FROM sys.indexes i
    INNER JOIN sys.index_columns ic ON i.object_id = ic.object_id AND i.index_id = ic.index_id
    INNER JOIN sys.columns c ON ic.object_id = c.object_id AND ic.column_id = c.column_id
    WHERE i.object_id = OBJECT_ID(@TableName)
    AND c.name = @ColumnName
    AND i.name = @IndexName
)
BEGIN
    DECLARE @Sql NVARCHAR(MAX) = N'CREATE INDEX ' + QUOTENAME(@IndexName) + N' ON ' + QUOTENAME(OBJECT_SCHEMA_NAME(OBJECT_ID(@TableName))) + N'.' + QUOTENAME(OBJECT_NAME(OBJECT_ID(@TableName))) + N' (' + QUOTENAME(@ColumnName) + N')';
    EXEC(@Sql);
END;";

            using SqlConnection connection = new(connectionString);

            try
            {
                using SqlCommand command = new(query, connection);
                command.Parameters.AddWithValue("@TableName", (object?)tableName ?? DBNull.Value);
                command.Parameters.AddWithValue("@ColumnName", (object?)columnName ?? DBNull.Value);
                command.Parameters.AddWithValue("@IndexName", indexName);

                await connection.OpenAsync();

                using var tx = connection.BeginTransaction();
                // The command has to be enlisted explicitly, because SqlClient refuses to execute
                // a command on a connection with a pending local transaction unless its
                // Transaction property is set.
                command.Transaction = tx;
                await command.ExecuteNonQueryAsync();
                tx.Commit();

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Doubles each closing bracket so a name placed between [ and ] stays one identifier, e.g.
        /// a]b becomes [a]]b]. A null name gives an empty string, and a dotted name such as dbo.T
        /// stays whole as [dbo.T] instead of being split into schema and table.
        /// </summary>
        private static string EscapeIdentifier(string name) => name?.Replace("]", "]]") ?? string.Empty;
    }
}
