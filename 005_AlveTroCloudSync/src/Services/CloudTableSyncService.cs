using AlveTro.CloudSync.Helpers;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace AlveTro.CloudSync.Services;

/// <summary>
/// Service for syncing individual tables between AldeVo cloud and local SQL Server.
/// Uses ROWVERSION-based incremental sync.
/// </summary>
public class CloudTableSyncService
{
	private readonly ILogger<CloudTableSyncService> _logger;

	/// <summary>
	/// Creates a new instance of CloudTableSyncService.
	/// </summary>
	public CloudTableSyncService(ILogger<CloudTableSyncService> logger)
	{
		_logger = logger;
	}

	/// <summary>
	/// Syncs a table from cloud AldeVo to local SQL Server using ROWVERSION tracking.
	/// Automatically detects table structure and performs incremental sync based on high water mark.
	/// </summary>
	/// <param name="config">Sync configuration</param>
	/// <param name="cancellationToken">Cancellation token</param>
	/// <returns>Sync result with success status and record count</returns>
	public async Task<CloudTableSyncResult> SyncTableAsync(
		CloudTableSyncConfig config,
		CancellationToken cancellationToken = default)
	{
		var result = new CloudTableSyncResult
		{
			TableName = config.CloudTableName,
			StartTime = DateTime.UtcNow
		};

		try
		{
			_logger.LogInformation("Starting sync for table {TableName}", config.CloudTableName);

			var reporter = CreateReporter(config);
			reporter?.State($"Validating table structure for {config.CloudTableName}...");

			// PRE-FLIGHT VALIDATION
			var validation = await ValidateTableForSyncAsync(
				config.CloudConnectionString,
				config.CloudTableName,
				config.RowVersionColumn,
				config.DeleteDateColumn,
				cancellationToken: cancellationToken);

			// Validation never throws; every failure, including connection errors, comes back as
			// an entry in Errors and is rethrown here as one InvalidOperationException.
			if (!validation.IsValid)
			{
				var errorMessage = $"Table '{config.CloudTableName}' cannot be synced:\n" +
					string.Join("\n", validation.Errors);

				_logger.LogError(errorMessage);
				// This exception is caught by the handler below, which records it in the result
				// and rethrows it. The caller never receives a failed result object, only the
				// exception.
				throw new InvalidOperationException(errorMessage);
			}

			// Log warnings but continue
			foreach (var warning in validation.Warnings)
			{
				_logger.LogWarning(warning);
			}

			_logger.LogInformation("Validation passed. Sync mode: {SyncMode}", validation.SyncMode);

			// Use KeyReader to detect best key (primary key or unique index)
			reporter?.State($"Analyzing table schema for {config.CloudTableName}...");
			// The key is read a second time after validation already found one, because validation
			// keeps only whether a key exists, not its columns.
			var keyDefinition = await KeyReader.GetBestKeyAsync(config.CloudConnectionString, config.CloudTableName);

			// This should never happen after validation, but check anyway
			if (keyDefinition == null)
			{
				throw new InvalidOperationException(
					$"No primary key or unique index found on table '{config.CloudTableName}' in the cloud database. " +
					$"This table either does not exist, has no primary key, or the connection string is incorrect. " +
					$"Please verify:\n" +
					$"1. The table exists in the cloud database\n" +
					$"2. The table has a primary key or unique index\n" +
					$"3. The connection string is correct and has sufficient permissions\n" +
					$"Connection string (masked): {MaskConnectionString(config.CloudConnectionString)}");
			}

			_logger.LogInformation(
				"Found key: {KeyType} {KeyName} with columns: {Columns}",
				keyDefinition.IsPrimaryKey ? "Primary Key" : "Unique Index",
				keyDefinition.IndexName,
				string.Join(", ", keyDefinition.Columns));

			result.KeyColumns = keyDefinition.Columns;
			result.IsIdentityKey = keyDefinition.AnyIdentity;

			var localTableName = config.LocalTableName ?? config.CloudTableName;
			// Strips every "dbo." and bracket anywhere in the name, not only a leading schema
			// prefix, so "[dbo].[Orders]" and "dbo.Orders" both become "Orders". A name in another
			// schema keeps its prefix and the later lookups against schema 'dbo' will not find it.
			var localTableNameOnly = localTableName.Replace("dbo.", "").Replace("[", "").Replace("]", "");

			// Get current statistics
			var cloudStats = await GetTableStatisticsAsync(config.LocalConnectionString, localTableNameOnly, config.RowVersionColumn, cancellationToken);

			if (cloudStats.TableExists && cloudStats.MaxRowVersion != null)
			{
				_logger.LogInformation(
					"Local table has {RowCount} rows with MaxRowVersion 0x{MaxRowVersion:X16}",
					cloudStats.RowCount,
					cloudStats.MaxRowVersionValue);
			}
			else
			{
				_logger.LogInformation("Local table does not exist or is empty - performing initial sync");
			}

			// Ensure and sync - now handles schema creation AND data sync
			reporter?.State("Ensuring local schema matches cloud schema...");
			// Schema creation and data copy both happen in this call. Identity insert is requested
			// whenever any key column is an identity, so that cloud key values are kept locally.
			var recordsSynced = await SchemaMirror.EnsureAndSyncAsync(
				remoteConn: config.CloudConnectionString,
				localConn: config.LocalConnectionString,
				remoteTable: config.CloudTableName,
				localTable: localTableName,
				keyColumns: keyDefinition.Columns,
				rowVersionCol: config.RowVersionColumn,
				deleteDateCol: config.DeleteDateColumn,
				includeIdentityInInsert: keyDefinition.AnyIdentity,
				batchSize: config.BatchSize,
				reporter: reporter,
				ct: cancellationToken,
				sourceFilter: config.SourceFilter,
				applyFilterToLocalDeletes: config.ApplyFilterToLocalDeletes,
				targetDeleteFilterOverride: config.TargetDeleteFilterOverride,
				pruneOutOfScopeRows: config.PruneOutOfScopeRows,
				targetPruneFilterOverride: config.TargetPruneFilterOverride
			);

			result.RecordsSynced = recordsSynced;
			result.Success = true;
			result.EndTime = DateTime.UtcNow;

			// Get updated statistics
			var updatedStats = await GetTableStatisticsAsync(config.LocalConnectionString, localTableNameOnly, config.RowVersionColumn, cancellationToken);
			// Calculate net change (as opposed to total inserts + updates + deletes, which would double count)
			var netChange = updatedStats.RowCount - (cloudStats.TableExists ? cloudStats.RowCount : 0);

			if (recordsSynced == 0)
			{
				_logger.LogInformation(
					"Sync complete for table {TableName}: No changes detected, table is up to date ({RowCount} rows) in {Duration}",
					config.CloudTableName,
					updatedStats.RowCount,
					result.Duration);
			}
			else
			{
				_logger.LogInformation(
					"Successfully synced table {TableName}: {RecordsSynced} records processed, {NetChange} net change " +
					"({BeforeCount} → {AfterCount} rows) in {Duration}",
					config.CloudTableName,
					recordsSynced,
					netChange,
					cloudStats.RowCount,
					updatedStats.RowCount,
					result.Duration);
			}

			// Progress is set to 1.0 only on success; a failure leaves the last reported value.
			reporter?.State($"Sync complete: {recordsSynced:N0} records synced");
			reporter?.Progress(1.0);

			return result;
		}
		catch (Exception ex)
		{
			result.Success = false;
			result.Error = ex;
			result.EndTime = DateTime.UtcNow;

			_logger.LogError(ex, "Error syncing table {TableName}", config.CloudTableName);
			// The result object with Success false is discarded when the exception is rethrown.
			throw;
		}
	}

	/// <summary>
	/// Gets statistics about a local table's sync state.
	/// </summary>
	public async Task<TableSyncStatistics> GetTableStatisticsAsync(
		string localConnectionString,
		string tableName,
		string rowVersionColumn = "RowVersion",
		CancellationToken cancellationToken = default)
	{
		var stats = new TableSyncStatistics { TableName = tableName };

		try
		{
			using var connection = new SqlConnection(localConnectionString);
			await connection.OpenAsync(cancellationToken);

			var existsSql = @"
                SELECT CASE WHEN EXISTS (
                    SELECT 1 FROM INFORMATION_SCHEMA.TABLES 
                    WHERE TABLE_NAME = @tableName AND TABLE_SCHEMA = 'dbo'
                ) THEN 1 ELSE 0 END";

			using var existsCmd = new SqlCommand(existsSql, connection);
			existsCmd.Parameters.AddWithValue("@tableName", tableName);
			// CASE always yields 1 or 0 here, so the cast to int cannot meet a null.
			var exists = (int)await existsCmd.ExecuteScalarAsync(cancellationToken) == 1;

			if (!exists)
			{
				stats.TableExists = false;
				return stats;
			}

			stats.TableExists = true;

			var statsSql = $@"
                SELECT 
                    COUNT(*) as [RowCount],
                    MAX(CAST([{rowVersionColumn.Replace("]", "]]")}] AS varbinary(8))) as [MaxRowVersion]
                FROM [dbo].[{tableName.Replace("]", "]]")}]";

			using var statsCmd = new SqlCommand(statsSql, connection);
			using var reader = await statsCmd.ExecuteReaderAsync(cancellationToken);

			if (await reader.ReadAsync(cancellationToken))
			{
				// COUNT(*) is an int in SQL Server, so GetInt32 matches it. A table with more than
				// int.MaxValue rows would make the query itself fail.
				stats.RowCount = reader.GetInt32(0);
				// MAX over an empty table returns NULL, so an empty table ends up with TableExists
				// true and MaxRowVersion null. The caller treats that case the same as a missing
				// table.
				stats.MaxRowVersion = reader.IsDBNull(1) ? null : (byte[])reader[1];

				if (stats.MaxRowVersion != null)
				{
					// BitConverter reads the 8 bytes in machine byte order, while SQL Server
					// returns rowversion most significant byte first. On a little-endian machine
					// the logged value therefore has its bytes reversed. It is fine for display;
					// compare the byte array instead when ordering matters.
					stats.MaxRowVersionValue = BitConverter.ToUInt64(stats.MaxRowVersion, 0);
				}
			}

			_logger.LogDebug(
				"Table {TableName} statistics: {RowCount} rows, MaxRowVersion: {MaxRowVersion}",
				tableName,
				stats.RowCount,
				stats.MaxRowVersionValue);

			return stats;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error getting statistics for table {TableName}", tableName);
			throw;
		}
	}

	/// <summary>
	/// Drops a local table to force schema rebuild with correct column types.
	/// Useful when upgrading from old schema (e.g., Timestamp → varbinary(8)).
	/// </summary>
	public async Task<bool> DropLocalTableAsync(
		string localConnectionString,
		string tableName,
		CancellationToken cancellationToken = default)
	{
		try
		{
			using var connection = new SqlConnection(localConnectionString);
			await connection.OpenAsync(cancellationToken);

			// The table name is embedded in DROP TABLE as a bracketed identifier with "]" doubled.
			// In the PRINT text, which is a string literal, single quotes are doubled as well.
			var quotedTable = $"[dbo].[{tableName.Replace("]", "]]")}]";
			var printTable = quotedTable.Replace("'", "''");

			var dropSql = $@"
                IF EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES 
                           WHERE TABLE_NAME = @tableName AND TABLE_SCHEMA = 'dbo')
                BEGIN
                    DROP TABLE {quotedTable}
                    PRINT 'Dropped table {printTable}'
                END
                ELSE
                BEGIN
                    PRINT 'Table {printTable} does not exist'
                END";

			using var cmd = new SqlCommand(dropSql, connection);
			cmd.Parameters.AddWithValue("@tableName", tableName);
			// The existence check and the drop run in one batch on one connection, so a table that
			// is already missing is not an error.
			await cmd.ExecuteNonQueryAsync(cancellationToken);

			_logger.LogInformation("Dropped local table {TableName} to force schema rebuild", tableName);
			// Returns true whether or not the table existed; false only when an exception
			// occurred, which is logged and swallowed.
			return true;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error dropping local table {TableName}", tableName);
			return false;
		}
	}

	/// <summary>
	/// Checks if a table needs schema rebuild due to ROWVERSION type change.
	/// Returns true if the table exists but has rowversion as timestamp (should be varbinary(8)).
	/// </summary>
	public async Task<bool> NeedsSchemaRebuildAsync(
		string localConnectionString,
		string tableName,
		string rowVersionColumn = "RowVersion",
		CancellationToken cancellationToken = default)
	{
		try
		{
			using var connection = new SqlConnection(localConnectionString);
			await connection.OpenAsync(cancellationToken);

			var sql = @"
                SELECT 
                    c.name,
                    TYPE_NAME(c.user_type_id) AS type_name,
                    c.max_length,
                    c.is_computed
                FROM sys.columns c
                INNER JOIN sys.tables t ON t.object_id = c.object_id
                INNER JOIN sys.schemas s ON s.schema_id = t.schema_id
                WHERE s.name = 'dbo' 
                    AND t.name = @tableName 
                    AND c.name = @rowVersionColumn";

			using var cmd = new SqlCommand(sql, connection);
			cmd.Parameters.AddWithValue("@tableName", tableName);
			cmd.Parameters.AddWithValue("@rowVersionColumn", rowVersionColumn);

			using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
			if (await reader.ReadAsync(cancellationToken))
			{
				var typeName = reader.GetString(1).ToLowerInvariant();
				var isComputed = reader.GetBoolean(3);

				// Needs rebuild if it's timestamp or rowversion (should be varbinary)
				var needsRebuild = (typeName == "timestamp" || typeName == "rowversion") || isComputed;

				if (needsRebuild)
				{
					_logger.LogWarning(
						"Table {TableName} has {RowVersionColumn} as {TypeName} (computed={IsComputed}) - needs rebuild to varbinary(8)",
						tableName,
						rowVersionColumn,
						typeName,
						isComputed);
				}

				return needsRebuild;
			}

			// Table doesn't exist or column not found - no rebuild needed (will be created properly)
			return false;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error checking schema for table {TableName}", tableName);
			return false;
		}
	}

	private Helpers.SplashReporter? CreateReporter(CloudTableSyncConfig config)
	{
		// With no callbacks there is no reporter, and every reporter call uses ?. for that reason.
		if (config.OnStateChanged == null && config.OnProgressChanged == null)
			return null;

		return new Helpers.SplashReporter
		{
			SetState = state => config.OnStateChanged?.Invoke(state),
			SetProgressPercent = percentInt => config.OnProgressChanged?.Invoke(percentInt / 100.0)
		};
	}

	/// <summary>
	/// Both the password and the user id are replaced, so the string can be put into an exception
	/// message. A string the builder cannot parse is not echoed at all.
	/// </summary>
	private static string MaskConnectionString(string connectionString)
	{
		try
		{
			var builder = new SqlConnectionStringBuilder(connectionString);
			if (!string.IsNullOrEmpty(builder.Password))
				builder.Password = "***";
			if (!string.IsNullOrEmpty(builder.UserID))
				builder.UserID = "***";
			return builder.ConnectionString;
		}
		catch
		{
			return "[invalid connection string]";
		}
	}

	/// <summary>
	/// Errors are collected rather than thrown on the first one, so a single message can list every
	/// problem. The sync path always passes requireRowVersion true, so a missing column is an
	/// error, never a warning.
	/// </summary>
	private async Task<TableSyncValidation> ValidateTableForSyncAsync(
		string connectionString,
		string tableName,
		string rowVersionColumn,
		string deleteDateColumn,
		bool requireRowVersion = true,
		CancellationToken cancellationToken = default)
	{
		var validation = new TableSyncValidation { TableName = tableName };

		try
		{
			// Check for key using KeyReader (primary key OR unique index)
			var keyDefinition = await KeyReader.GetBestKeyAsync(connectionString, tableName);
			validation.HasKey = keyDefinition != null;
			if (!validation.HasKey)
			{
				validation.IsValid = false;
				validation.Errors.Add($"Table '{tableName}' has no primary key or unique index");
			}

			// Check for ROWVERSION column
			validation.HasRowVersion = await ColumnExistsAsync(connectionString, tableName, rowVersionColumn, cancellationToken);

			// Check for delete date column (optional)
			validation.HasDeleteDate = await ColumnExistsAsync(connectionString, tableName, deleteDateColumn, cancellationToken);

			// Set sync mode based on ROWVERSION availability
			if (validation.HasRowVersion)
			{
				validation.SyncMode = "Incremental (ROWVERSION-based)";
			}
			else if (requireRowVersion)
			{
				validation.IsValid = false;
				validation.Errors.Add($"Table '{tableName}' missing required column '{rowVersionColumn}' for incremental sync");
			}
			else
			{
				validation.SyncMode = "Full table sync (no ROWVERSION tracking)";
				validation.Warnings.Add($"Table '{tableName}' missing '{rowVersionColumn}' - will perform full table sync on every run");
			}

			// The delete-date column is optional: a missing one only adds a warning and never sets
			// IsValid to false.
			if (!validation.HasDeleteDate)
			{
				validation.Warnings.Add($"Table '{tableName}' missing '{deleteDateColumn}' column - soft deletes will not be synced");
			}
		}
		catch (Exception ex)
		{
			validation.IsValid = false;
			validation.Errors.Add($"Error validating table '{tableName}': {ex.Message}");
			_logger.LogError(ex, "Error validating table {TableName}", tableName);
		}

		return validation;
	}

	private async Task<bool> ColumnExistsAsync(
		string connectionString,
		string tableName,
		string columnName,
		CancellationToken cancellationToken = default)
	{
		// A query failure reads as "column missing". Inside validation this shows up as a
		// missing-column error, not as the underlying exception.
		try
		{
			// Handle schema-qualified names (dbo.TableName)
			var (schema, table) = SplitTableName(tableName);

			using var connection = new SqlConnection(connectionString);
			await connection.OpenAsync(cancellationToken);

			var sql = @"
                SELECT COUNT(*)
                FROM sys.columns c
                INNER JOIN sys.tables t ON t.object_id = c.object_id
                INNER JOIN sys.schemas s ON s.schema_id = t.schema_id
                WHERE s.name = @schema 
                    AND t.name = @table 
                    AND c.name = @columnName";

			using var cmd = new SqlCommand(sql, connection);
			cmd.Parameters.AddWithValue("@schema", schema);
			cmd.Parameters.AddWithValue("@table", table);
			cmd.Parameters.AddWithValue("@columnName", columnName);

			// COUNT(*) never returns null, so the int cast holds even when nothing matches.
			var count = (int)await cmd.ExecuteScalarAsync(cancellationToken);
			return count > 0;
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Error checking if column {ColumnName} exists in table {TableName}", columnName, tableName);
			return false;
		}
	}

	/// <summary>
	/// Splits a table name into schema and table components.
	/// Handles both dbo.Table and [dbo].[Table] formats.
	/// </summary>
	private static (string schema, string table) SplitTableName(string tableName)
	{
		// Splits at the first dot only, so "a.b.c" gives schema "a" and table "b.c". A name with
		// no dot falls back to schema dbo.
		var parts = tableName.Split('.', 2, StringSplitOptions.TrimEntries);
		if (parts.Length == 2)
		{
			return (Unbracket(parts[0]), Unbracket(parts[1]));
		}
		return ("dbo", Unbracket(parts[0]));
	}

	/// <summary>
	/// Removes square bracket delimiters from an identifier.
	/// </summary>
	private static string Unbracket(string s) =>
		s.StartsWith('[') && s.EndsWith(']')
			? s[1..^1].Replace("]]", "]")
			: s;
}

/// <summary>
/// Configuration for cloud table sync operation.
/// </summary>
public class CloudTableSyncConfig
{
	/// <summary>
	/// Connection string to cloud AldeVo SQL Server.
	/// </summary>
	public required string CloudConnectionString { get; init; }

	/// <summary>
	/// Connection string to local target SQL Server.
	/// </summary>
	public required string LocalConnectionString { get; init; }

	/// <summary>
	/// Name of the table in the cloud database.
	/// </summary>
	public required string CloudTableName { get; init; }

	/// <summary>
	/// Optional: Name of the table in the local database. Defaults to CloudTableName.
	/// </summary>
	public string? LocalTableName { get; init; }

	/// <summary>
	/// Optional row-visibility filter applied on the source (cloud) side.
	/// </summary>
	public SyncFilter? SourceFilter { get; init; }

	/// <summary>
	/// Optional target-side filter override applied to delete passes.
	/// </summary>
	public SyncFilter? TargetDeleteFilterOverride { get; init; }

	/// <summary>
	/// Optional filter override applied to the target prune pass.
	/// </summary>
	public SyncFilter? TargetPruneFilterOverride { get; init; }

	/// <summary>
	/// When true, apply SourceFilter to the local soft-delete check. Default: true.
	/// </summary>
	public bool ApplyFilterToLocalDeletes { get; init; } = true;


	/// <summary>
	/// Whether target rows outside the filter scope are pruned. Default: true.
	/// </summary>
	public bool PruneOutOfScopeRows { get; init; } = true;

	/// <summary>
	/// Optional callbacks for state messages and progress (0.0 - 1.0).
	/// </summary>
	public Action<string>? OnStateChanged { get; init; }
	public Action<double>? OnProgressChanged { get; init; }
	/// <summary>
	/// Name of the ROWVERSION column to use for tracking. Default: "RowVersion".
	/// </summary>
	public string RowVersionColumn { get; init; } = "RowVersion";

	/// <summary>
	/// Name of the delete date column for soft deletes. Default: "DeleteDate".
	/// </summary>
	public string DeleteDateColumn { get; init; } = "DeleteDate";

	/// <summary>
	/// Batch size for bulk insert performance. Default: 10000.
	/// </summary>
	public int BatchSize { get; init; } = 10000;
}

/// <summary>
/// Result of a cloud table sync operation.
/// </summary>
public class CloudTableSyncResult
{
	/// <summary>
	/// Table name that was synced.
	/// </summary>
	public string TableName { get; set; } = string.Empty;

	/// <summary>
	/// Indicates whether the sync completed successfully.
	/// </summary>
	public bool Success { get; set; }

	/// <summary>
	/// Number of records synced.
	/// </summary>
	public int RecordsSynced { get; set; }

	/// <summary>
	/// Key column(s) used for this table (primary key or unique index).
	/// </summary>
	public string[]? KeyColumns { get; set; }

	/// <summary>
	/// Whether this table uses an identity key.
	/// </summary>
	public bool IsIdentityKey { get; set; }

	/// <summary>
	/// Sync start time.
	/// </summary>
	public DateTime StartTime { get; set; }

	/// <summary>
	/// Sync end time.
	/// </summary>
	public DateTime? EndTime { get; set; }

	/// <summary>
	/// Exception if sync failed.
	/// </summary>
	public Exception? Error { get; set; }

	/// <summary>
	/// Sync duration.
	/// </summary>
	public TimeSpan Duration => (EndTime ?? DateTime.UtcNow) - StartTime;
}

/// <summary>
/// Statistics about a table's sync state.
/// </summary>
public class TableSyncStatistics
{
	/// <summary>
	/// Table name.
	/// </summary>
	public string TableName { get; set; } = string.Empty;

	/// <summary>
	/// Whether the table exists.
	/// </summary>
	public bool TableExists { get; set; }

	/// <summary>
	/// Number of rows in the table.
	/// </summary>
	public int RowCount { get; set; }

	/// <summary>
	/// Maximum ROWVERSION (binary format).
	/// </summary>
	public byte[]? MaxRowVersion { get; set; }

	/// <summary>
	/// Maximum ROWVERSION as ulong.
	/// </summary>
	public ulong? MaxRowVersionValue { get; set; }
}

/// <summary>
/// Results from pre-flight validation of a table for syncing.
/// </summary>
public class TableSyncValidation
{
	/// <summary>
	/// Table name that was validated.
	/// </summary>
	public string TableName { get; set; } = string.Empty;

	/// <summary>
	/// Whether the table has a primary key or unique index.
	/// </summary>
	public bool HasKey { get; set; }

	/// <summary>
	/// Whether the table has a ROWVERSION column (for incremental sync).
	/// </summary>
	public bool HasRowVersion { get; set; }

	/// <summary>
	/// Whether the table has a DeleteDate column (for soft deletes).
	/// </summary>
	public bool HasDeleteDate { get; set; }

	/// <summary>
	/// Whether the table is valid for sync.
	/// </summary>
	public bool IsValid { get; set; } = true;

	/// <summary>
	/// List of validation errors (sync will fail if not empty).
	/// </summary>
	public List<string> Errors { get; set; } = new();

	/// <summary>
	/// List of validation warnings (sync can continue but with reduced functionality).
	/// </summary>
	public List<string> Warnings { get; set; } = new();

	/// <summary>
	/// Sync mode that will be used.
	/// </summary>
	public string SyncMode { get; set; } = "Unknown";
}
