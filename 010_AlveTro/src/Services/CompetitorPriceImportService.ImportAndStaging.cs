using System.Data;
using AlveTro.Common.Services;
using DevExpress.Spreadsheet;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Z.BulkOperations;

namespace AlveTro.Services;

/// <summary>
/// Applies a file of competitor prices to everything the program reprices from: the POS
/// (<c>Store</c>) and every AlveTro main table, in the columns
/// <c>Comp1</c>-<c>5</c>.
/// </summary>
public class CompetitorPriceImportService
{
	private readonly ILogger<CompetitorPriceImportService> logger;
	private readonly DatabaseService databaseService;
	private readonly IConnectionStringProvider connectionStringProvider;

	/// <summary>
	/// The table the file is bulk-loaded into.
	///
	/// It is a real, indexed table inside the database rather than a temporary one: every part
	/// of this has to agree on the same rows, and a #temp table is scoped to a single
	/// connection, which these calls do not share.
	/// </summary>
	internal const string StagingTableName = "CompetitorPriceStaging";

	/// <summary>
	/// Rows sent per round trip when loading the file.
	/// </summary>
	private const int BulkBatchSize = 50000;

	public CompetitorPriceImportService(
		ILogger<CompetitorPriceImportService> logger,
		DatabaseService databaseService,
		IConnectionStringProvider connectionStringProvider)
	{
		this.logger = logger;
		this.databaseService = databaseService;
		this.connectionStringProvider = connectionStringProvider;
	}

	/// <summary>
	/// How many rows already carry a value in each of the five competitor-price columns across
	/// the main tables, so the import window can say so before anything is overwritten.
	/// </summary>
	internal async Task<CompetitorPriceFieldUsage> GetExistingValueUsageAsync()
	{
		try
		{
			var tables = await databaseService.GetMainTablesToSearchAsync(new Dictionary<string, List<string>>());
			if (tables.Count <= 0)
			{
				return CompetitorPriceFieldUsage.Empty;
			}

			// The usage counts treat a value as present only when it is above zero, so a stored 0
			// or NULL both count as empty. Tables are combined with UNION ALL, so a SKU carried in
			// three main tables adds three to TotalRows.
			var row = (await databaseService.QueryAsync<CompetitorPriceUsageRow>(BuildUsageSql(tables))) ?.FirstOrDefault();
			if (row == null)
			{
				return CompetitorPriceFieldUsage.Empty;
			}

			return new CompetitorPriceFieldUsage
			{
				TotalRows = row.TotalRows,
				RowsWithValue = [row.Level1, row.Level2, row.Level3, row.Level4, row.Level5]
			};
		}
		catch (Exception e)
		{
			logger.LogWarning(e, "Could not count existing competitor price values");
			return CompetitorPriceFieldUsage.Empty;
		}
	}

	/// <summary>
	/// Loads the file and updates the POS and every main table for every row whose SKU matches.
	/// </summary>
	/// <param name="file">The parsed file. Discarded unless it read cleanly and contained rows.</param>
	/// <param name="modes">How each level column is applied. An empty array means no column is cleared first.</param>
	/// <remarks>
	/// Every write is a COALESCE of the imported value over the existing one, so a column
	/// missing from the file, or a blank cell, leaves that SKU's existing competitor price in
	/// the column it already had.
	///
	/// When a level column is set to <see cref="CompetitorPriceImportMode.ReplaceAll"/>, every
	/// row in every main table is cleared first, including SKUs the file does not mention.
	///
	/// An empty file therefore fails before anything is cleared.
	/// </remarks>
	internal async Task<CompetitorPriceImportResult> ImportAsync(
		CompetitorPriceFileResult file,
		CompetitorPriceImportMode[] modes,
		IProgress<string> ?progress = null)
	{
		if (!file.Success)
		{
			return CompetitorPriceImportResult.Failure(file.FailureReason ?? "The file could not be read.");
		}

		// This runs before the staging table is created or any level is cleared, so a file with no
		// usable prices never wipes a ReplaceAll level.
		if (file.Rows.Count == 0 || !file.HasAnyValues)
		{
			return CompetitorPriceImportResult.Failure("The file contained no usable competitor prices.");
		}

		var columns = file.ColumnsToUpdate;
		// Worked before the try so a bad modes array cannot leave the staging table behind. A
		// modes array shorter than five leaves the missing levels uncleared.
		var levelsToClear = LevelsToClear(columns, modes);

		try
		{
			progress?.Report("Preparing competitor price data");

			// Both calls must finish before anything reads the staging table, because the
			// unmatched check, the clears and every update join against these rows.
			await CreateStagingTableAsync();
			await BulkLoadStagingAsync(file, progress);

			var mainTables = await databaseService.GetMainTablesToSearchAsync(new Dictionary<string, List<string>>());

			// Counted before anything is cleared, because once a level is cleared the
			// difference between "left alone" and "now wiped" is gone for good.
			progress ?.Report("Finding SKUs that are not in this database");
			// This needs the staged SKUs and the main-table list. It runs before clearing, so its
			// result does not depend on which levels are wiped.
			var unmatched = await GetUnmatchedSkusAsync(mainTables);

			var clearedRows = new List<(string Table, int Rows)>();

			// Clearing is skipped entirely when no level is ReplaceAll, because BuildClearSql
			// throws when it is given nothing to clear.
			if (levelsToClear.Any(c => c))
			{
				foreach (var table in TargetTables(mainTables))
				{
					progress ?.Report($"Clearing existing prices in {table}");

					var cleared = await databaseService.ExecuteAsync(BuildClearSql(table, levelsToClear));
					// A negative count is taken as failure and stops the import. Tables cleared
					// before this one stay cleared, and no new prices are written.
					if (cleared < 0)
					{
						return CompetitorPriceImportResult.Failure(
							$"The existing competitor prices in [{table}] could not be cleared, so nothing was imported.");
					}

					clearedRows.Add((table, cleared));
				}
			}

			progress ?.Report("Updating POS data");
			// The POS table gets the staged money value as is. The main tables get it cast to
			// decimal(18, 2), so 4.4951 is stored as 4.50 there but not in Store.
			var storeRows = await databaseService.ExecuteAsync(BuildUpdateSql("Store", columns, false));

			var mainTableRows = new List<(string Table, int Rows)>();
			foreach (var table in mainTables)
			{
				progress ?.Report($"Updating {table}");
				var rows = await databaseService.ExecuteAsync(BuildUpdateSql(table, columns, castToDecimal: true));
				mainTableRows.Add((table, rows));
			}

			// This assumes one staged row per SKU, which the bulk load enforces with
			// AllowDuplicateKeys = false. For example, 120 rows with 7 unmatched gives 113
			// applied.
			var applied = file.Rows.Count - unmatched.Count;

			logger.LogInformation(
				"Competitor price import applied {Applied} of {Skus} SKU(s) to {TableCount} main table(s) ([Store]: {StoreRows} rows); {Unmatched} SKU(s) not in any main table; cleared levels: {Cleared}",
				applied, file.Rows.Count, mainTables.Count, storeRows, unmatched.Count, DescribeLevels(levelsToClear));

			return new CompetitorPriceImportResult
			{
				Success = true,
				SkusSubmitted = file.Rows.Count,
				SkusApplied = applied,
				StoreRowsUpdated = storeRows,
				MainTableRowsUpdated = mainTableRows,
				ClearedLevels = levelsToClear,
				ClearedRows = clearedRows,
				UnmatchedSkus = unmatched
			};
		}
		catch (Exception e)
		{
			logger.LogError(e, "Competitor price import failed for {File}", file.FilePath);
			return CompetitorPriceImportResult.Failure(e.Message);
		}
		finally
		{
			// The staging table is dropped on every exit from the try, including the early failure
			// return after a clear.
			await DropStagingTableAsync();
		}
	}

	/// <summary>
	/// Writes a small example file in the expected layout and opens nothing, so the format the
	/// importer accepts is never ambiguous.
	/// </summary>
	internal static async Task WriteTemplateAsync(string path)
	{
		using var workbook = new Workbook();
		workbook.CreateNewDocument();

		var sheet = workbook.Worksheets[0];
		sheet.Name = "Competitor Prices";

		string[] header = ["SKU", .. CompetitorPriceFileReader.CompHeaders];

		for (var c = 0; c < header.Length; c++)
		{
			var cell = sheet[0, c];
			cell.Value = header[c];
			cell.Font.Bold = true;
		}

		sheet[1, 0].Value = "8004567";
		sheet[1, 1].Value = 9.99;
		sheet[2, 0].Value = "1234567";
		sheet[2, 1].Value = 4.49;
		sheet[2, 2].Value = 4.79;

		// This freezes the header row so it stays visible while scrolling.
		sheet.FreezeRows(0);
		sheet.Columns.AutoFit(0, header.Length - 1);

		var notes = workbook.Worksheets.Add("Instructions");

		string[] lines =
		[
			"Competitor Price Import - file format",
			"",

			"The first row must be a header row.",
			"Recognized column names: SKU, Comp1, Comp2, Comp3, Comp4, Comp5.",
			"Column order does not matter. Any other column is ignored.",
			"A SKU column and at least one Comp column are required.",
			"",

			"Values must be a price in decimal format. More than two decimals is rounded.",
			"A blank cell, or a value that is not a number, is ignored and the existing",
			"competitor price for that SKU is left unchanged.",
			"",

			"Prices are matched on SKU and applied to every store.",
			"",

			"Each column you import can either be added to the values already there, or",
			"replace them - the import window asks, one choice per column."
		];

		for (var r = 0; r < lines.Length; r++)
		{
			notes[r, 0].Value = lines[r];
		}

		notes[0, 0].Font.Bold = true;
		notes.Columns.AutoFit(0, 0);

		using var stream = File.Create(path);
		await Task.Run(() => workbook.SaveDocument(stream, DocumentFormat.Xlsx));
	}

	private async Task CreateStagingTableAsync()
	{
		// Any leftover table from an earlier run that did not reach its drop is removed first,
		// otherwise CREATE TABLE would fail on the existing name.
		await DropStagingTableAsync();

		await databaseService.ExecuteAsync($"""
			CREATE TABLE [dbo].[{StagingTableName}](
			    [SKU] [nvarchar](25) NOT NULL,
			    [Comp1] [money] NULL,
			    [Comp2] [money] NULL,
			    [Comp3] [money] NULL,
			    [Comp4] [money] NULL,
			    [Comp5] [money] NULL);
			CREATE CLUSTERED INDEX [IX_{StagingTableName}_SKU] ON [dbo].[{StagingTableName}]([SKU]);
			""");
	}

	private async Task DropStagingTableAsync()
	{
		try
		{
			// A failed drop is only logged, so it never replaces the result or exception of the
			// import that called it.
			await databaseService.ExecuteAsync($"IF OBJECT_ID('[dbo].[{StagingTableName}]', 'U') IS NOT NULL DROP TABLE [dbo].[{StagingTableName}];");
		}
		catch (Exception e)
		{
			logger.LogWarning(e, "Could not drop {Table}", StagingTableName);
		}
	}

	private async Task BulkLoadStagingAsync(CompetitorPriceFileResult file, IProgress<string> ?progress)
	{
		var table = new DataTable(StagingTableName);

		table.Columns.Add("SKU", typeof(string));

		foreach (var header in CompetitorPriceFileReader.CompHeaders)
		{
			table.Columns.Add(header, typeof(decimal));
		}

		foreach (var row in file.Rows)
		{
			var dataRow = table.NewRow();

			dataRow["SKU"] = row.Sku;
			for (var i = 0; i < 5; i++)
			{
				// A missing price is staged as NULL, which the COALESCE in the update turns into
				// "keep the existing value".
				dataRow[CompetitorPriceFileReader.CompHeaders[i]] = row.Comp[i].HasValue ? row.Comp[i]!.Value : DBNull.Value;
			}

			table.Rows.Add(dataRow);
		}

		progress ?.Report($"Loading {table.Rows.Count:N0} SKU(s)");

		// The bulk copy needs a live SqlConnection, built straight from
		// <see cref="IConnectionStringProvider.ActiveConnectionString"/>.
		using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
		await connection.OpenAsync();

		using var bulk = new BulkOperation(connection)
		{
			DestinationTableName = StagingTableName,
			BatchSize = BulkBatchSize,
			AllowDuplicateKeys = false
		};

		// Duplicate SKUs in the file are rejected here, before any table is cleared or updated.
		await bulk.BulkInsertAsync(table.Rows.Cast<DataRow>());
	}

	/// <summary>
	/// Submitted SKUs that are not on any main table. These are reported back rather than
	/// treated as a failure, because a competitor file is expected to contain SKUs this
	/// database simply does not carry.
	/// </summary>
	private async Task<List<string>> GetUnmatchedSkusAsync(List<string> mainTables)
	{
		// With no main tables, SKUs are checked against Store alone, because BuildUnmatchedSkuSql
		// throws on an empty list.
		var tables = mainTables.Count > 0 ? mainTables : [ "Store" ];

		return (await databaseService.QueryAsync<string>(BuildUnmatchedSkuSql(tables)) ?? []).ToList();
	}

	/// <summary>
	/// The tables to clear: the POS, then every other main table.
	/// </summary>
	private static IEnumerable<string> TargetTables(List<string> mainTables) => [ "Store", .. mainTables ];

	/// <summary>
	/// Which level columns are to be cleared before the import runs: the columns being imported,
	/// for the levels set to <see cref="CompetitorPriceImportMode.ReplaceAll"/>.
	/// </summary>
	internal static bool[] LevelsToClear(bool[] columnsToUpdate, CompetitorPriceImportMode[] modes) => [
		..Enumerable.Range(0, 5).Select(i =>
			columnsToUpdate.Length > i
			&& columnsToUpdate[i]
			&& modes.Length > i
			&& modes[i] == CompetitorPriceImportMode.ReplaceAll)
	];

	/// <summary>
	/// a statement that sets the chosen level columns to NULL for every row of the table it is
	/// run against. Throws when none are chosen.
	/// </summary>
	internal static string BuildClearSql(string tableName, bool[] levelsToClear)
	{
		var lines = new List<string>();
		for (var i = 0; i < 5; i++)
		{
			if (levelsToClear.Length > i && levelsToClear[i])
			{
				var column = CompetitorPriceFileReader.CompHeaders[i];
				// The IS NOT NULL filter means the returned count covers only rows that actually
				// held a value.
				lines.Add($"UPDATE [dbo].[{tableName}] SET [{column}] = NULL WHERE [{column}] IS NOT NULL;");
			}
		}

		if (lines.Count == 0)
		{
			throw new InvalidOperationException("No competitor price columns were selected to clear.");
		}

		return string.Join("\n", lines);
	}

	/// <summary>
	/// A statement that applies the staging table onto one table, keeping the existing value
	/// wherever the file did not supply one.
	///
	/// <paramref name="castToDecimal"/> casts the staged value to <c>decimal(18, 2)</c> before
	/// it is applied.
	/// </summary>
	internal static string BuildUpdateSql(string tableName, bool[] columnsToUpdate, bool castToDecimal)
	{
		var lines = new List<string>();

		for (var i = 0; i < 5; i++)
		{
			// This indexes positions 0 to 4 directly, so columnsToUpdate must have at least five
			// entries.
			if (!columnsToUpdate[i])
			{
				continue;
			}

			var column = CompetitorPriceFileReader.CompHeaders[i];
			var source = castToDecimal ? $"CAST(t.[{column}] AS decimal(18, 2))" : $"t.[{column}]";

			lines.Add($"target.[{column}] = COALESCE({source}, target.[{column}])");
		}

		if (lines.Count == 0)
		{
			throw new InvalidOperationException("No competitor price columns were selected for update.");
		}

		return $"""
			UPDATE target
			SET {string.Join(",\n                ", lines)}
			FROM [dbo].[{tableName}] target
			INNER JOIN [dbo].[{StagingTableName}] t ON t.[SKU] = target.[SKU];
			""";
	}

	/// <summary>
	/// Submitted SKUs that are not on any of the given tables.
	/// </summary>
	internal static string BuildUnmatchedSkuSql(IReadOnlyList<string> tables)
	{
		if (tables.Count == 0)
		{
			throw new InvalidOperationException("No tables were supplied to check SKUs against.");
		}

		// The NOT EXISTS checks are joined with AND, so a SKU is reported only when it is absent
		// from every table given.
		var checks = string.Join("\n              AND ", tables.Select(t => $"NOT EXISTS (SELECT 1 FROM [dbo].[{t}] x WHERE x.[SKU] = t.[SKU])"));

		return $"""
			SELECT t.[SKU]
			FROM [dbo].[{StagingTableName}] t
			WHERE {checks};
			""";
	}

	/// <summary>
	/// total rows, and per level, the rows across the tables that already have a value there.
	/// </summary>
	internal static string BuildUsageSql(IReadOnlyList<string> tables)
	{
		if (tables.Count == 0)
		{
			throw new InvalidOperationException("No tables were supplied to count competitor prices in.");
		}

		var pivot = string.Join("\n                UNION ALL\n                ", tables.Select(t => $"SELECT [Comp1], [Comp2], [Comp3], [Comp4], [Comp5] FROM [dbo].[{t}]"));
		var counts = string.Join(",\n                ", Enumerable.Range(1, 5).Select(n => $"SUM(CASE WHEN [Comp{n}] > 0 THEN CAST(1 AS bigint) ELSE CAST(0 AS bigint) END) AS [Level{n}]"));

		return $"""
			SELECT COUNT_BIG(*) AS [TotalRows],
			    {counts}
			FROM (
			    {pivot}
			) src;
			""";
	}

	private static string DescribeLevels(bool[] levels)
	{
		var names = new List<string>();
		for (var i = 0; i < 5; i++)
		{
			if (levels.Length > i && levels[i])
			{
				names.Add(CompetitorPriceFileReader.CompHeaders[i]);
			}
		}

		// Returns "none" so the log line always has a value when nothing was cleared.
		return names.Count == 0 ? "none" : string.Join(", ", names);
	}
}
