/*
 * Builds a text fingerprint of a set of SQL Server tables from each table's row count and largest
 * RowVersion value, so two readings can be compared to see whether anything changed. ReadAsync
 * filters, deduplicates and sorts the requested names, then checks them against sys.tables. It
 * puts the names that exist into one UNION ALL query. Any SqlException during either query yields
 * an empty string rather than an exception. IsEmpty and TableNamesFrom parse the
 * "v1|table:count:max" string that ReadAsync produces.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Dapper;

namespace AlveTro.Common.Services.Sync;

/// <summary>
/// Fingerprints vendor catalog data by table rowversion so a client sync can skip tables that have not changed.
/// </summary>
public static class VendorSyncFingerprint
{
	/// <summary>
	/// Leads every fingerprint, so fingerprints written in different formats never compare equal.
	/// </summary>
	private const string FormatVersion = "v1";
	private const string AbsentMarker = "absent";

	/// <summary>
	/// Table names are interpolated into SQL text rather than passed as parameters, so only names
	/// matching this pattern are ever queried or returned.
	/// </summary>
	private static readonly Regex SafeIdentifier = new("^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);

	/// <summary>
	/// Reads a fingerprint for the given vendor catalog tables from the vendor source database.
	/// </summary>
	public static async Task<string> ReadAsync(string connectionString, IReadOnlyList<string> tables, CancellationToken ct = default)
	{
		// An empty list returns without opening a connection.
		if (tables.Count == 0)
			return string.Empty;

		await using var connection = new SqlConnection(connectionString);
		await connection.OpenAsync(ct).ConfigureAwait(false);
		return await ReadAsync(connection, tables, ct).ConfigureAwait(false);
	}

	/// <summary>
	/// Reads a fingerprint using an existing vendor connection.
	/// </summary>
	public static async Task<string> ReadAsync(SqlConnection connection, IReadOnlyList<string> tables, CancellationToken ct = default)
	{
		// Distinct keeps the first spelling it sees, and sorting makes the result independent of
		// input order: ["b", "A", "a"] becomes ["A", "b"].
		var requested = tables
			.Where(t => SafeIdentifier.IsMatch(t))
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.OrderBy(t => t, StringComparer.OrdinalIgnoreCase)
			.ToList();

		if (requested.Count == 0)
			return string.Empty;

		List<TableMetadata> metadata;
		try
		{
			// Dapper expands the list in IN @Tables into one parameter per name. A table has a row
			// here only if it exists, with HasRowVersion set when it has a column named
			// RowVersion.
			metadata = (await connection.QueryAsync<TableMetadata>(
				new CommandDefinition(
					"""
					SELECT t.name AS TableName,
					       CAST(CASE WHEN c.name IS NULL THEN 0 ELSE 1 END AS bit) AS HasRowVersion
					FROM sys.tables t
					LEFT JOIN sys.columns c ON c.object_id = t.object_id AND c.name = 'RowVersion'
					WHERE t.name IN @Tables
					""",
					new { Tables = requested },
					cancellationToken: ct))).ToList();
		}
		catch (SqlException)
		{
			return string.Empty;
		}

		var rowVersionMap = metadata.ToDictionary(m => m.TableName, m => m.HasRowVersion, StringComparer.OrdinalIgnoreCase);
		// Requested tables not found in the database stay out of the stats query and are written
		// as the absent marker below.
		var existing = requested.Where(rowVersionMap.ContainsKey).ToList();
		var statsByTable = new Dictionary<string, TableStats>(StringComparer.OrdinalIgnoreCase);

		if (existing.Count > 0)
		{
			var sql = new System.Text.StringBuilder();
			foreach (var table in existing)
			{
				if (sql.Length > 0)
					sql.AppendLine("UNION ALL");

				// A table without a RowVersion column reports NULL here, which the fingerprint
				// writes as "0".
				var rowVersionExpr = rowVersionMap[table] ? "CONVERT(BIGINT, MAX([RowVersion]))" : "CAST(NULL AS BIGINT)";
				sql.AppendLine(CultureInfo.InvariantCulture, $"SELECT '{table}' AS TableName, COUNT_BIG(*) AS RowCountValue, {rowVersionExpr} AS MaxRowVersion FROM [dbo].[{table}]");
			}

			try
			{
				statsByTable = (await connection.QueryAsync<TableStats>(
					new CommandDefinition(sql.ToString(), cancellationToken: ct))).ToDictionary(r => r.TableName, r => r, StringComparer.OrdinalIgnoreCase);
			}
			catch (SqlException)
			{
				return string.Empty;
			}
		}

		// The result has the form "v1|SybefenCatalogRecords:120:88|SybefenZoneRecords:absent". Each entry
		// is the table, then the row count, then the max rowversion.
		var builder = new System.Text.StringBuilder(FormatVersion);
		// Iterating the sorted requested list, not the query results, keeps the segment order
		// stable and includes absent tables.
		foreach (var table in requested)
		{
			builder.Append('|').Append(table).Append(':');
			if (!statsByTable.TryGetValue(table, out var stats))
			{
				builder.Append(AbsentMarker);
				continue;
			}

			builder.Append(stats.RowCountValue.ToString(CultureInfo.InvariantCulture))
				.Append(':')
				.Append(stats.MaxRowVersion?.ToString(CultureInfo.InvariantCulture) ?? "0");
		}

		return builder.ToString();
	}

	/// <summary>
	/// Indicates whether a fingerprint represents an empty (never-populated) catalog.
	/// </summary>
	public static bool IsEmpty(string? fingerprint)
	{
		if (string.IsNullOrWhiteSpace(fingerprint))
			return true;

		foreach (var segment in fingerprint.Split('|', StringSplitOptions.RemoveEmptyEntries))
		{
			var parts = segment.Split(':');
			// The second part is the row count. The leading "v1" segment has one part and is
			// skipped. "v1|A:0:0|B:absent" is empty, while "v1|A:3:9" is not.
			if (parts.Length < 2 || parts[1] == AbsentMarker)
				continue;

			if (long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var count) && count > 0)
				return false;
		}

		return true;
	}

	/// <summary>
	/// Gets table names included in a fingerprint segment (<c>TableName:stats</c>).
	/// </summary>
	public static IReadOnlyList<string> TableNamesFrom(string? fingerprint)
	{
		if (string.IsNullOrWhiteSpace(fingerprint))
			return Array.Empty<string>();

		var names = new List<string>();
		foreach (var segment in fingerprint.Split('|', StringSplitOptions.RemoveEmptyEntries))
		{
			var colon = segment.IndexOf(':');
			// Skips segments with no name before the colon, including the leading "v1".
			if (colon <= 0)
				continue;

			var table = segment[..colon];
			if (SafeIdentifier.IsMatch(table))
				names.Add(table);
		}

		return names;
	}

	private sealed class TableMetadata
	{
		public string TableName { get; set; } = string.Empty;

		public bool HasRowVersion { get; set; }
	}

	private sealed class TableStats
	{
		public string TableName { get; set; } = string.Empty;

		public long RowCountValue { get; set; }

		public long? MaxRowVersion { get; set; }
	}
}
