/*
 * Builds and caches the distinct-value lists behind selection boxes by reading one or more main
 * tables and keeping the results in the SelectionLists table.
 * CreateUniqueFieldListFromMainTableAsync is the entry point: it makes sure the cache table exists
 * and reads the cached list. It rescans the main tables through GetUniqueValuesFromMainTablesAsync
 * only when forced, when nothing is cached, or when a volatile field holds just the empty marker.
 * GetMergedSelectionListSql wraps the scan SQL so that a single batch both refreshes the cache and
 * returns the rows. Probes for blank values and for any rows decide whether a BLANK item is added
 * and whether a marker row records a list that was built empty.
 */
using AlveTro.Common.Enums;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Services.DravezaTaxonomy;
using AlveTro.DataImport.Helpers;
using AlveTro.Helper;
using AlveTro.Common.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace AlveTro.Services
{
	public class UniqueListService : IUniqueListService
	{
		/// <summary>
		/// Stored as both ItemText and ItemValue of a single row to record that a list was built
		/// and had no values; a cached list made of only this row is returned as empty, without a
		/// scan.
		/// </summary>
		private const string DummyItemText = "DUMMYITEMDONOTUSE";

		private ILogger<UniqueListService> _logger;

		private DatabaseService _databaseService;

		private ApplicationSettingsService _applicationSettingsService;

		/// <summary>
		/// Set once the create-if-missing script has run, so later calls on the same instance skip
		/// it; the flag belongs to this instance only.
		/// </summary>
		private bool SelectionListTableConfirmed;

		public UniqueListService(ILogger<UniqueListService> logger, DatabaseService databaseService, ApplicationSettingsService applicationSettingsService)
		{
			_logger = logger;
			_databaseService = databaseService;
			_applicationSettingsService = applicationSettingsService;
		}

		/// <summary>
		/// All distinct Do it Best taxonomy paths across every selected main table — one entry per distinct
		/// combination of the four levels and their descriptions. Strings are trimmed and capped at 50 chars.
		/// Empty when no table is given or the query fails. Read-only.
		/// </summary>
		public async Task<List<DravezaTaxonomyPath>> GetDravezaTaxonomyPathsAsync(List<string> mainTableNames)
		{
			if (mainTableNames == null || mainTableNames.Count == 0)
			{
				return new List<DravezaTaxonomyPath>();
			}
			try
			{
				// Each level column is cast to NVARCHAR(100), trimmed on both sides and cut to 50
				// characters, so numeric and text columns compare alike across tables.
				const string level = "LEFT(LTRIM(RTRIM(CAST([{0}] AS NVARCHAR(100)))), 50)";
				string levelsSql = $"{string.Format(level, "DRAVEZA_Taxonomy1")} AS N1, {string.Format(level, "DRAVEZA_Taxonomy1Desc")} AS D1, {string.Format(level, "DRAVEZA_Taxonomy2")} AS N2, {string.Format(level, "DRAVEZA_Taxonomy2Desc")} AS D2, {string.Format(level, "DRAVEZA_Taxonomy3")} AS N3, {string.Format(level, "DRAVEZA_Taxonomy3Desc")} AS D3, {string.Format(level, "DRAVEZA_Taxonomy4")} AS N4, {string.Format(level, "DRAVEZA_Taxonomy4Desc")} AS D4";
				StringBuilder union = new StringBuilder();
				foreach (string mainTableName in mainTableNames)
				{
					if (union.Length > 0)
					{
						// UNION, rather than UNION ALL, also removes paths repeated between
						// tables, on top of each table's own DISTINCT.
						union.AppendLine(" UNION ");
					}
					// An empty prefix gives an unqualified filter; an empty result leaves the
					// table unfiltered.
					string scopeSql = _databaseService.GrainScopeSql(mainTableName, "");
					string whereSql = string.IsNullOrEmpty(scopeSql) ? string.Empty : $" WHERE {scopeSql}";
					// Brackets plus EscapeIdentifier keep a table name as one identifier; for
					// example a]b becomes [a]]b].
					union.Append($"SELECT DISTINCT {levelsSql} FROM [dbo].[{EscapeIdentifier(mainTableName)}]{whereSql}");
				}
				List<DravezaTaxonomyPathRow> rows = await _databaseService.QueryAsync<DravezaTaxonomyPathRow>(union.ToString()).ConfigureAwait(continueOnCapturedContext: false) ?? new List<DravezaTaxonomyPathRow>();
				// Null columns become empty strings, so every path gets eight non-null parts.
				return rows.Select((r) =>
					new DravezaTaxonomyPath(
					r.N1 ?? string.Empty, r.D1 ?? string.Empty,
					r.N2 ?? string.Empty, r.D2 ?? string.Empty,
					r.N3 ?? string.Empty, r.D3 ?? string.Empty,
					r.N4 ?? string.Empty, r.D4 ?? string.Empty)).ToList();
			}
			catch (Exception ex)
			{
				// The failure is logged and an empty list returned, the same result as for no
				// tables.
				_logger.LogWarning(ex, "Could not read the Do it Best taxonomy paths; the taxonomy boxes will not drill down");
				return new List<DravezaTaxonomyPath>();
			}
		}

		/// <summary>
		/// True when at least one main table holds a NULL or empty value in the field.
		/// </summary>
		private async Task<bool> HasBlankValuesInDatabaseAsync(List<string> mainTableNames, string fieldName)
		{
			try
			{
				StringBuilder sb = new StringBuilder();
				string column = EscapeIdentifier(fieldName);
				for (int i = 0; i < mainTableNames.Count; i++)
				{
					if (i > 0) sb.Append(" UNION ");
					// Each per-table probe returns at most one row holding 1, found through a NULL
					// or '' value in the column.
					sb.Append($"SELECT TOP 1 1 as HasBlank FROM [{EscapeIdentifier(mainTableNames[i])}] WHERE [{column}] IS NULL OR [{column}] = ''");
				}
				// The outer TOP 1 reduces the union to at most one row, so any row at all means a
				// blank exists somewhere.
				string sql = $"SELECT TOP 1 1 as HasBlank FROM ({sb}) AS Combined";
				List<int> hasBlank = await _databaseService.QueryAsync<int>(sql) ?? new List<int>();
				return hasBlank.Count > 0;
			}
			catch (Exception ex)
			{
				_logger.LogWarning(ex, "Error checking for blank values in field {FieldName}", fieldName);
				// On error no blank is reported, so no BLANK option is offered.
				return false;
			}
		}

		/// <summary>
		/// BLANK is offered only beside real values: (0, true) gives false, so an all-blank column
		/// shows no list, while (3, true) gives true.
		/// </summary>
		public static bool ShouldOfferBlankOption(int realValueCount, bool blanksExistInData)
		{
			return blanksExistInData && realValueCount > 0;
		}

		/// <summary>
		/// The empty marker is written only for non-volatile fields and only when some source table
		/// has rows; if all tables are empty nothing is cached, and the next call rescans.
		/// </summary>
		public static bool ShouldPersistBuiltEmptySentinel(bool isVolatileField, bool anySourceTableHasRows)
		{
			return !isVolatileField && anySourceTableHasRows;
		}

		/// <summary>
		/// True when at least one main table has any row.
		/// </summary>
		private async Task<bool> AnySourceTableHasRowsAsync(List<string> mainTableNames)
		{
			// No tables counts as no rows, which blocks writing the marker.
			if (mainTableNames == null || mainTableNames.Count == 0) return false;
			try
			{
				StringBuilder sb = new StringBuilder();
				for (int i = 0; i < mainTableNames.Count; i++)
				{
					// UNION ALL is enough here because only the presence of a row matters.
					if (i > 0) sb.Append(" UNION ALL ");
					sb.Append($"SELECT TOP 1 1 as HasRows FROM [{EscapeIdentifier(mainTableNames[i])}]");
				}
				string sql = $"SELECT TOP 1 1 as HasRows FROM ({sb}) AS Combined";
				List<int> hasData = await _databaseService.QueryAsync<int>(sql) ?? new List<int>();
				return hasData.Count > 0;
			}
			catch (Exception ex)
			{
				_logger.LogWarning(ex, "Could not probe main tables for rows — treating as unknown so no built-empty marker is cached");
				// An error is treated like empty tables, so no marker gets cached.
				return false;
			}
		}

		public static void AddBlankSelectionItem(List<SelectionList> items, string fieldName)
		{
			// The case-insensitive check means repeated calls add at most one entry, whether it
			// was stored as Blank or BLANK.
			if (items.Any(x => x.ItemText.Equals("Blank", StringComparison.OrdinalIgnoreCase)))
			{
				return;
			}
			items.Add(new SelectionList { SelectionListName = fieldName, ItemText = "BLANK", ItemValue = "BLANK", StoreItem = true, VendorItem = false });
		}

		/// <summary>
		/// The getter builds a new list on each access, and Contains on it is case-sensitive.
		/// </summary>
		private List<string> sybefenPlanoFields => new List<string>
		{
			"Sybefen_Conv",
			"Sybefen_Nbr",
			"Sybefen_Sup",
			"Sybefen_Ult"
		};

		/// <summary>
		/// PSRule / PSRuleHistory are rebuilt from the main tables whenever only the empty marker is cached,
		/// and never get an empty marker written for them.
		/// </summary>
		private static readonly HashSet<string> volatileFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"PSRule",
			"PSRuleHistory"
		};

		/// <summary>
		/// Null is looked up as the empty string, so it returns false instead of throwing; the set
		/// ignores case, so psrule matches.
		/// </summary>
		public static bool IsVolatileField(string fieldName) => volatileFields.Contains(fieldName ?? string.Empty);

		private async Task<List<SelectionList>> GetUniqueValuesFromMainTablesAsync(List<string> mainTableNames, string fieldName, Action<string> SetSplashScreenState)
		{
			try
			{
				// These checks sit inside the try, so their exceptions are logged and rethrown
				// like query errors.
				ArgumentNullException.ThrowIfNull(mainTableNames, nameof(mainTableNames));
				ArgumentException.ThrowIfNullOrEmpty(fieldName, nameof(fieldName));

				// The text reads "from 1 Table" for one table and, for example, "from 3 Tables"
				// for three.
				SetSplashScreenState?.Invoke($"Getting Selection Items for {fieldName} from {(mainTableNames.Count == 1 ? "1 Table" : $"{mainTableNames.Count} Tables")}");

				// The planogram join is used only for SYBEFEN vendors on the four planogram fields,
				// and only when the planogram table exists; otherwise those fields are read like
				// any other column.
				bool usePlanogramJoin = _applicationSettingsService.PrimaryVendorType == VendorTypeEnum.SYBEFEN && sybefenPlanoFields.Contains(fieldName);
				if (usePlanogramJoin)
				{
					usePlanogramJoin = await _databaseService.TableExistsAsync("SybefenPlanogramRecords");
				}

				string column = EscapeIdentifier(fieldName);
				StringBuilder unionQuery = new StringBuilder();
				for (int i = 0; i < mainTableNames.Count; i++)
				{
					if (i > 0) unionQuery.AppendLine(" UNION ");

					string table = EscapeIdentifier(mainTableNames[i]);
					// The unprefixed scope serves the plain query; the join branch asks for an
					// "m."-prefixed scope because two tables are in play there.
					string scopeSql = _databaseService.GrainScopeSql(mainTableNames[i], "");
					// Starts with AND because each per-table query already has a WHERE that drops
					// NULL and empty values.
					string whereClause = string.IsNullOrEmpty(scopeSql) ? string.Empty : $" AND {scopeSql}";

					if (usePlanogramJoin)
					{
						// plano field
						string scopePrefixSql = string.IsNullOrEmpty(scopeSql) ? string.Empty : $" AND {_databaseService.GrainScopeSql(mainTableNames[i], "m.")}";
						// ItemText is the code plus " - " plus the planogram description when a
						// record matches, otherwise the code alone; ItemValue keeps the bare code.
						// For example, code 12 with description Paint gives ItemText "12 - Paint"
						// and ItemValue "12".
						unionQuery.AppendLine($"""

SELECT DISTINCT
    CASE WHEN p.[Description] IS NULL THEN m.[{column}] ELSE m.[{column}] + ' - ' + p.[Description] END as ItemText,
    m.[{column}] as ItemValue
FROM [dbo].[{table}] m
LEFT JOIN [dbo].[SybefenPlanogramRecords] p ON p.[PlanogramCode] = m.[{column}]
WHERE m.[{column}] IS NOT NULL AND m.[{column}] <> ''{scopePrefixSql}
""");
					}
					else
					{
						// Regular field - cast to NVARCHAR first
						unionQuery.AppendLine($"SELECT DISTINCT CAST([{column}] AS NVARCHAR(100)) COLLATE DATABASE_DEFAULT as ItemText FROM [dbo].[{table}] WHERE [{column}] IS NOT NULL AND CAST([{column}] AS NVARCHAR(100)) <> ''{whereClause}");
					}
				}

				// In the plain branch the union has only ItemText, so the value repeats the text;
				// in the join branch the value is the bare code. Both are trimmed and cut to 50
				// characters to fit the nvarchar(50) temp table.
				string valueColumn = usePlanogramJoin ? $"LEFT(LTRIM(RTRIM(u.ItemValue)), 50)" : $"LEFT(LTRIM(RTRIM(u.ItemText)), 50)";
				// StoreItem and VendorItem are fixed to 1 for every scanned value, and
				// @SelectionListName, bound from fieldName, names the list.
				string fullQuery = $"""

SELECT DISTINCT
    @SelectionListName as SelectionListName,
    LEFT(LTRIM(RTRIM(u.ItemText)), 50) as ItemText,
    {valueColumn} as ItemValue,
    CAST(1 AS bit) as StoreItem,
    CAST(1 AS bit) as VendorItem
FROM (
   {unionQuery}
) u
ORDER BY LEFT(LTRIM(RTRIM(u.ItemText)), 50);
""";
				// Wrapping the scan lets the same batch update the cache and return the rows that
				// were just written.
				string completeQuery = GetMergedSelectionListSql(fullQuery);

				// Rows with empty text are dropped, and the order is redone with
				// NumericStringComparer in place of the SQL text order.
				return (await _databaseService.QueryAsync<SelectionList>(completeQuery, new { SelectionListName = fieldName }).ConfigureAwait(continueOnCapturedContext: false) ?? new List<SelectionList>())
					.Distinct() // Remove exact duplicates
					.Where(x => !string.IsNullOrEmpty(x.ItemText))
					.OrderBy(x => x.ItemText, NumericStringComparer.Instance)
					.ToList();
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, ex.Message);
				// Rethrown after logging; CreateUniqueFieldListFromMainTableAsync catches it, logs
				// again and returns an empty list.
				throw;
			}
		}

		/// <summary>
		/// Returns a batch that fills a temp table from <paramref name="selectSql"/>, merges it into [SelectionLists]
		/// for the list named by @SelectionListName, returns the temp table's rows and drops it.
		/// </summary>
		public string GetMergedSelectionListSql(string selectSql)
		{
			// MERGE matches on list name and ItemText. Cached rows of this list that the scan no
			// longer yields are deleted, limited to this list by the @SelectionListName condition,
			// so a scan returning nothing removes every row of the list, BLANK and marker
			// included. The caller must bind @SelectionListName.
			return $"""

-- First, create a temporary table to hold the results of the SELECT query
CREATE TABLE #TempSelectionList (
    SelectionListName nvarchar(50) COLLATE DATABASE_DEFAULT,
    ItemText nvarchar(50) COLLATE DATABASE_DEFAULT,
    ItemValue nvarchar(50) COLLATE DATABASE_DEFAULT,
    StoreItem bit,
    VendorItem bit
);

-- Insert the results of the SELECT query into the temporary table
INSERT INTO #TempSelectionList
{selectSql}

-- Use MERGE to update existing records, insert new ones, and delete old ones
MERGE [dbo].[SelectionLists] AS target
USING #TempSelectionList AS source
ON (target.SelectionListName = source.SelectionListName AND target.ItemText = source.ItemText)
WHEN MATCHED THEN
    UPDATE SET 
        target.ItemValue = source.ItemValue,
        target.StoreItem = source.StoreItem,
        target.VendorItem = source.VendorItem
WHEN NOT MATCHED BY TARGET THEN
    INSERT (SelectionListName, ItemText, ItemValue, StoreItem, VendorItem)
    VALUES (source.SelectionListName, source.ItemText, source.ItemValue, source.StoreItem, source.VendorItem)
WHEN NOT MATCHED BY SOURCE AND target.SelectionListName = @SelectionListName THEN
    DELETE;

-- Return the temp table contents
SELECT * FROM #TempSelectionList
ORDER BY ItemText;

-- Clean up
DROP TABLE #TempSelectionList;
""";
		}

		public async Task<List<SelectionList>> CreateUniqueFieldListFromMainTableAsync(
			string inFieldName,
			List<string> mainTableNames,
			Action<string> SetSplashScreenState,
			Action<double, double> SetSplashScreenProgress,
			bool forceMainTableQuery = false,
			bool blankValuesAtTop = false)
		{
			// Timed across the whole call; the finally block reports slow loads.
			Stopwatch fieldStopwatch = Stopwatch.StartNew();

			try
			{
				Type fieldType = TypeConverterHelper.GetDataType(inFieldName);

				if (!SelectionListTableConfirmed)
				{
					await _databaseService.QueryAsync<string>(MeltaNex.CreateSelectionListTableIfNotExist());
					SelectionListTableConfirmed = true;
				}

				string sql = "SELECT [SelectionListName], ISNULL([ItemText], '') as [ItemText], ISNULL([ItemValue], '') as [ItemValue], [StoreItem], [VendorItem] FROM [dbo].[SelectionLists] WHERE [SelectionListName] = @SelectionListName;";
				// ISNULL keeps cached text and value from ever coming back null.
				List<SelectionList> items = _databaseService.Query<SelectionList>(sql, new { SelectionListName = inFieldName }) ?? new List<SelectionList>();

				// Boolean fields return a fixed No/Yes pair without using the cache or the main
				// tables, even when rows are cached.
				if (fieldType == typeof(bool) || fieldType == typeof(bool?) ||
					TypeConverterHelper.IsStringBooleanField(inFieldName))
				{
					_logger.LogDebug("Selection box '{FieldName}' is boolean/binary — using static Yes/No values", inFieldName);
					return new List<SelectionList> {
					new SelectionList { SelectionListName = inFieldName, ItemText = "No",  ItemValue = "No",  StoreItem = true, VendorItem = true },
					new SelectionList { SelectionListName = inFieldName, ItemText = "Yes", ItemValue = "Yes", StoreItem = true, VendorItem = true }
				};
				}

				bool isVolatileField = IsVolatileField(inFieldName);
				bool hasOnlyPersistedDummyPlaceHolder =
					items.Count == 1 &&
					items.First().ItemText == DummyItemText;
				// For example, PSRule holding only the marker is rescanned, while a non-volatile
				// field holding only the marker is not, and is returned empty further down.
				bool freshlyBuilt = forceMainTableQuery ||
									items.Count == 0 ||
									isVolatileField && hasOnlyPersistedDummyPlaceHolder;

				if (freshlyBuilt)
				{
					items = await GetUniqueValuesFromMainTablesAsync(mainTableNames, inFieldName, SetSplashScreenState).ConfigureAwait(continueOnCapturedContext: false);
				}

				// Reaching here means a scan ran and found nothing, because an empty cache always
				// forces the scan.
				if (items.Count == 0)
				{
					// Volatile fields never get an empty marker cached.
					if (isVolatileField)
					{
						return items;
					}

					// isVolatileField is false at this point after the early return, so the
					// outcome rests only on whether any table has rows.
					bool contentionProneZeroRowMarker = isVolatileField;
					bool anySourceTableHasRows = await AnySourceTableHasRowsAsync(mainTableNames).ConfigureAwait(continueOnCapturedContext: false);
					if (!ShouldPersistBuiltEmptySentinel(contentionProneZeroRowMarker, anySourceTableHasRows))
					{
						_logger.LogWarning("Selection box '{FieldName}' scanned to zero values and every source table is empty ({Tables}) — not caching a built-empty marker, so the next build re-scans (MM-1399)", inFieldName, string.Join(", ", mainTableNames));
						return items;
					}
					// Marker flags are false; the next call finds only this row and returns an
					// empty list without scanning.
					await _databaseService.InsertAsync(new SelectionList
					{
						SelectionListName = inFieldName,
						ItemText = DummyItemText,
						ItemValue = DummyItemText,
						StoreItem = false,
						VendorItem = false
					});
				}
				else
				{
					// A cached marker on its own means the list was built empty, so an empty list
					// is returned.
					if (items.Count == 1 && items[0].ItemText == DummyItemText)
					{
						items.Clear();
						return items;
					}

					if (fieldType == typeof(bool) || fieldType == typeof(bool?))
					{
						items.Where(i => i.ItemText.Equals("0", StringComparison.OrdinalIgnoreCase) || i.ItemText.Equals("N", StringComparison.OrdinalIgnoreCase)).ToList().ForEach(i => { i.ItemText = "No"; i.StoreItem = true; i.VendorItem = true; });
						items.Where(i => i.ItemText.Equals("1", StringComparison.OrdinalIgnoreCase) || i.ItemText.Equals("Y", StringComparison.OrdinalIgnoreCase)).ToList().ForEach(i => { i.ItemText = "Yes"; i.StoreItem = true; i.VendorItem = true; });
						items.Where(i => !i.ItemText.Equals("Yes", StringComparison.OrdinalIgnoreCase) && !i.ItemText.Equals("No", StringComparison.OrdinalIgnoreCase))
					   .ToList()
					   .ForEach(i =>
					   {
						   if (bool.TryParse(i.ItemText, out bool boolValue))
						   {
							   i.ItemText = boolValue ? "Yes" : "No";
						   }
					   });
					}

					// The delete also clears cached rows with empty text, while the in-memory list
					// drops the marker and null texts.
					if (items.Any(x => x.ItemText == null || x.ItemText.Equals(DummyItemText)))
					{
						string dummySql = "DELETE FROM [dbo].[SelectionLists] WHERE [SelectionListName] = @SelectionListName AND ([ItemText] = 'DUMMYITEMDONOTUSE' or LEN(ISNULL([ItemText],'')) = 0);";
						// Remove the empty marker and any blank rows from the cache.
						await _databaseService.ExecuteAsync(dummySql, new { SelectionListName = inFieldName });
						items.RemoveAll(x => x.ItemText == null || x.ItemText.Equals(DummyItemText));
					}

					if (freshlyBuilt)
					{
						// Probed only after a fresh scan, since the scan SQL excludes NULL and
						// empty values; a cached list keeps the BLANK row stored earlier.
						bool blanksExistInData = await HasBlankValuesInDatabaseAsync(mainTableNames, inFieldName);
						if (ShouldOfferBlankOption(items.Count, blanksExistInData))
						{
							if (!items.Any(x => x.ItemText.Equals("Blank", StringComparison.OrdinalIgnoreCase)))
							{
								SelectionList newBlankItem = new SelectionList { SelectionListName = inFieldName, ItemText = "BLANK", ItemValue = "BLANK", StoreItem = true, VendorItem = false };
								// Stored in the cache as well, so later cached reads include it.
								await _databaseService.InsertAsync(newBlankItem);
								items.Add(newBlankItem);
							}
						}
					}

					// "Blank" stays last; the other values get a numeric sort when they are all whole numbers.
					List<string> itemTexts = items.Select(i => i.ItemText).Where(x => !x.Equals("Blank", StringComparison.OrdinalIgnoreCase)).ToList();
					// Every non-Blank text must parse as an int. For example, 2, 10 and 1 become
					// 1, 2, 10 with Blank last; a single non-number such as A leaves the order
					// unchanged.
					if (IsNumericList(itemTexts))
					{
						List<SelectionList> sorted = items
							.Where(x => !x.ItemText.Equals("Blank", StringComparison.OrdinalIgnoreCase))
							.OrderBy(x => x.ItemText, NumericStringComparer.Instance)
							.ToList();
						SelectionList? blankItem = items.FirstOrDefault(x => x.ItemText.Equals("Blank", StringComparison.OrdinalIgnoreCase));
						if (blankItem != null)
						{
							sorted.Add(blankItem);
						}
						items = sorted;
					}
				}

				// Entries with no text move to the front, in their order, so a caller need only check the first.
				if (blankValuesAtTop)
				{
					// OrderBy is stable and false sorts before true, so empty texts keep their
					// relative order at the front.
					items = items.OrderBy(x => !string.IsNullOrEmpty(x.ItemText)).ToList();
				}

				return items;
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, ex.Message);
				return new List<SelectionList>();
			}
			finally
			{
				fieldStopwatch.Stop();
				long fieldElapsedMs = fieldStopwatch.ElapsedMilliseconds;
				// Runs on success and on failure: over 5000 ms logs a warning, over 1000 ms logs
				// information, and quicker loads log nothing.
				if (fieldElapsedMs > 5000)
				{
					_logger.LogWarning("Selection box '{FieldName}' took {ElapsedMs}ms to load", inFieldName, fieldElapsedMs);
				}
				else if (fieldElapsedMs > 1000)
				{
					_logger.LogInformation("Selection box '{FieldName}' loaded in {ElapsedMs}ms", inFieldName, fieldElapsedMs);
				}
			}
		}

		public async Task<List<object>> CreateUniqueStoreNumberListStoreTableAsync()
		{
			try
			{
				List<string> unionedStoreNumbers = new List<string>();

				// Check if stores should be excluded from mismatch checking
				bool excludeStores = false;
				// Only a CStore point-of-sale system reads the exclude option, which defaults to
				// false.
				if (_applicationSettingsService?.PointOfSaleSystem?.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.CStore)
				{
					excludeStores = await _applicationSettingsService.GetValueAsync(ApplicationSettingKey.OptionExcludeCStoresFromMismatch, false);
				}

				// Get store exclusion settings
				List<string> storesToExclude = _databaseService.StoresToExclude;

				// A null result counts as no stores; the query already drops null store numbers.
				List<string> storeNumbers = await _databaseService.QueryAsync<string>("SELECT DISTINCT [StoreNumber] FROM [Store] WHERE StoreNumber is not null ORDER BY StoreNumber") ?? new List<string>();
				foreach (string storeNumber in storeNumbers)
				{
					// Check if store should be excluded due to mismatch settings
					bool shouldExcludeDueToMismatch = excludeStores &&
						storeNumber.Contains("little", StringComparison.OrdinalIgnoreCase);

					// Check if store should be excluded from reports
					bool shouldExcludeFromReports = storesToExclude.Contains(storeNumber, StringComparer.OrdinalIgnoreCase);

					// Only add the store if it passes both filters
					if (!shouldExcludeFromReports && !shouldExcludeDueToMismatch)
					{
						// A store is kept only when it is not on the exclusion list (ignoring
						// case) and, with the option on, its number does not contain "little" in
						// any case.
						unionedStoreNumbers.Add(storeNumber);
					}
				}

				// Ordered as numeric strings and returned as objects.
				return unionedStoreNumbers.OrderBy(x => x, NumericStringComparer.Instance).ToList<object>();

			}
			catch (Exception ex)
			{
				_logger.LogError(ex, ex.Message);
				// Any failure gives an empty list instead of an exception.
				return new List<object>();
			}
		}


		private bool IsNumericList(List<string> items)
		{
			if (items == null || items.Count == 0)
			{
				// An empty list, such as one holding only Blank, is not treated as numeric, so no
				// numeric sort happens.
				return false;
			}

			// Decimals such as 1.5 and values beyond the int range, such as 12345678901, fail to
			// parse and make the whole list non-numeric.
			return items.All(x => int.TryParse(x, out _));
		}

		internal static string TaxonomyLevelSql(string column)
		{
			// Builds the same trimmed, 50-character expression as the level template in
			// GetDravezaTaxonomyPathsAsync, with the column name inserted as given.
			return "LEFT(LTRIM(RTRIM(CAST([" + column + "] AS NVARCHAR(100)))), 50)";
		}

		private static string EscapeIdentifier(string identifier)
		{
			// Doubling ] is how SQL Server writes a closing bracket inside a bracketed identifier;
			// null comes back as null.
			return identifier?.Replace("]", "]]");
		}

		/// <summary>
		/// Property names match the taxonomy query's aliases so the query mapper can fill them: N
		/// properties take the level columns and D properties take their Desc columns.
		/// </summary>
		private sealed class DravezaTaxonomyPathRow
		{
			public string N1 { get; set; }

			public string D1 { get; set; }

			public string N2 { get; set; }

			public string D2 { get; set; }

			public string N3 { get; set; }

			public string D3 { get; set; }

			public string N4 { get; set; }

			public string D4 { get; set; }
		}
	}
}
