using AlveTro.Common.Helper;
using AlveTro.Common.Services.Import;
using AlveTro.DataImport.Abstractions;
using AlveTro.DataImport.Helpers;
using AlveTro.DataImport.Models;
using AlveTro.Services;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using nietras.SeparatedValues;
using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using Z.BulkOperations;

namespace AlveTro.DataImport.Services
{
    /// <summary>
    /// The import state the interface exposes, the layout file lookups, the BisTrack header maps
    /// and bulk flushes, and the per-store housekeeping the import and the purge call.
    /// </summary>
    public partial class RSImportFileHelperService
    {
        /// <summary>
        /// Assemblies compiled from .map files, keyed by path and last write time, shared by every
        /// instance so an unchanged layout is compiled once per process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Assembly> _compiledAssemblyCache = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Maps the BisTrack item feed's header spellings (case-insensitive, after
        /// <see cref="NormalizeBisTrackHeader"/>) to the <see cref="BisTrackBcpRow"/> columns. The
        /// spellings are the layout's captions, its property names and the underscore forms.
        /// </summary>
        public static readonly Dictionary<string, string> BisTrackCsvHeaderToSqlColumn = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Sku"] = "Sku",
            ["Alt Sku"] = "AltSku",
            ["Alt_Sku"] = "AltSku",
            ["AltSku"] = "AltSku",
            ["Store"] = "Store",
            ["Dept"] = "Dept",
            ["Class"] = "Class",
            ["Description"] = "Description",
            ["Desc2"] = "Desc2",
            ["Location"] = "Location",
            ["Current Price"] = "CurrentPrice",
            ["Current_Price"] = "CurrentPrice",
            ["CurrentPrice"] = "CurrentPrice",
            ["On Hand"] = "OnHand",
            ["On_Hand"] = "OnHand",
            ["OnHand"] = "OnHand",
            ["Prime Vendor"] = "PrimeVendor",
            ["Prime_Vendor"] = "PrimeVendor",
            ["PrimeVendor"] = "PrimeVendor",
            ["AVendor"] = "AVendor",
            ["PG"] = "PG",
            ["OM"] = "OM",
            ["RU"] = "RU",
            ["H0"] = "H0",
            ["H1"] = "H1",
            ["H2"] = "H2",
            ["H3"] = "H3",
            ["H4"] = "H4",
            ["H5"] = "H5",
            ["H6"] = "H6",
            ["H7"] = "H7",
            ["H8"] = "H8",
            ["H9"] = "H9",
            ["H10"] = "H10",
            ["H11"] = "H11",
            ["H12"] = "H12",
            ["Cost"] = "Cost",
            ["Comp1"] = "Comp1",
            ["Comp2"] = "Comp2",
            ["Comp3"] = "Comp3",
            ["Comp4"] = "Comp4",
            ["Comp5"] = "Comp5",
            ["CompA"] = "CompA",
            ["CompMemo"] = "CompMemo",
            ["SVelocity"] = "SVelocity",
        };

        /// <summary>
        /// Headers that only the DRAVEZA6828 feed has (its spellings the standard feed does not
        /// know), so one of them in a file marks the file as DRAVEZA6828. Declared after the
        /// standard map, which it is built from.
        /// </summary>
        internal static readonly HashSet<string> Draveza6828OnlyHeaders = new(
            BisTrackDraveza6828BcpRow.CsvHeaderToSqlColumn.Keys.Where(h => !BisTrackCsvHeaderToSqlColumn.ContainsKey(h)),
            StringComparer.OrdinalIgnoreCase);

        private readonly List<string> importedStoreNumbers = new();

        public DateTime StartTime { get; private set; }

        public DateTime EndTime { get; private set; }

        /// <summary>
        /// The last failure; set instead of throwing, and left for the caller to read and clear.
        /// </summary>
        public Exception? Exception { get; set; }

        public bool ImportSuccess { get; private set; }

        /// <summary>
        /// The store this installation imports for; the parsed bulk import loads only its rows.
        /// </summary>
        public string StoreNumber => settingsProvider.StoreNumber;

        public StringBuilder ProcessingLog
        {
            get => processingLog;
            set => processingLog = value;
        }

        /// <summary>
        /// Stores with rows from the BisTrack preloads and the stores the per-file imports of this
        /// instance loaded, normalized and without repeats.
        /// </summary>
        public IReadOnlyList<string> ImportedStoreNumbers =>
            _fileToStoreMap.Values
                .Concat(_draveza6828FileToStoreMap.Values)
                .Where(entry => entry.fileLogId > 0 && !string.IsNullOrEmpty(entry.storeNumber))
                .Select(entry => entry.storeNumber)
                .Concat(importedStoreNumbers)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

        /// <summary>
        /// Imports one matched data file. The stores it loads are remembered for
        /// <see cref="ImportedStoreNumbers"/>, and a successful import by a POS system whose
        /// ingest owns the main tables marks them as built.
        /// </summary>
        public async Task<bool> ImportAsync(IImportFileInfo importFile, ImportFileProcessingDetailService importFileProcessingDetail)
        {
            var storeResultsBefore = importFileProcessingDetail.StoreImportResults.Count;
            var imported = await PerformDataImport(importFile is null ? null : new ImportFile(importFile), importFileProcessingDetail);

            foreach (var storeResult in importFileProcessingDetail.StoreImportResults.Skip(storeResultsBefore))
            {
                if (storeResult.Exception is null && string.IsNullOrEmpty(storeResult.Memo))
                    importedStoreNumbers.Add(storeResult.StoreNumber);
            }

            if (imported && PosMainTableOwnershipPolicy.IngestBuildsMainTable(settingsProvider.PointOfSaleSystemType))
                BuiltMainTablesDuringIngest = true;

            return imported;
        }

        /// <summary>
        /// The .map layout files in the POS system's layout folder, as full paths; empty when the
        /// folder does not exist.
        /// </summary>
        public List<string> MappingFilesForPOS(string posName)
        {
            var layoutDirectory = Path.Combine(PathHelper.PathToImportFileLayouts, posName ?? string.Empty);
            if (string.IsNullOrWhiteSpace(posName) || !Directory.Exists(layoutDirectory))
                return new List<string>();

            return Directory.GetFiles(layoutDirectory, "*.map", SearchOption.TopDirectoryOnly)
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// The FileHelpers smart formats the POS system's layouts declare (their static
        /// FileHelpersSmartFormat method); layouts that cannot be compiled or declare none give
        /// nothing.
        /// </summary>
        public List<string> SmartFormatsForPOS(string posName)
        {
            var smartFormats = new List<string>();
            foreach (var mapFile in MappingFilesForPOS(posName))
            {
                var layoutType = CompileMapFileToAssembly(mapFile)?.GetType($"GarteLor.{posName}", throwOnError: false, ignoreCase: true);
                var smartFormat = layoutType?.GetMethod("FileHelpersSmartFormat")?.Invoke(null, Array.Empty<object>())?.ToString();
                if (!string.IsNullOrEmpty(smartFormat))
                    smartFormats.Add(smartFormat);
            }
            return smartFormats;
        }

        /// <summary>
        /// True when the first record of the file reads with the POS layout. A read failure is
        /// logged with its message and gives false; so does a file with no record. The failure
        /// belongs to this file alone, so it is not kept in <see cref="Exception"/>, where it would
        /// stop the caller from importing the files after it.
        /// </summary>
        public bool ImportFileIsValid(string fileName)
        {
            var type = GetAssemblyType();
            if (type is null || !File.Exists(fileName))
                return false;

            try
            {
                var engine = FileHelpersHelper.CreateFileHelperAsyncEngine(type);
                using (engine.BeginReadFile(fileName))
                {
                    return engine.ReadNext() is not null;
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "{File} does not read with the {Layout} layout", fileName, type.Name);
                return false;
            }
        }

        /// <summary>
        /// Store numbers (as written in the table names) that have a
        /// "{layout}_{store}_mainTable" table in the database.
        /// </summary>
        public async Task<IReadOnlyList<string>> GetExistingMainTableStoreNumbersAsync()
        {
            var prefix = (GetAssemblyType()?.Name ?? settingsProvider.PointOfSaleSystemTypeName) + "_";
            const string suffix = "_mainTable";
            var tableNames = await databaseService.QueryAsync<string>(
                "SELECT [name] FROM sys.tables WHERE [name] LIKE @Pattern ESCAPE '\\'",
                new { Pattern = EscapeLikePattern(prefix) + "%" + EscapeLikePattern(suffix) }) ?? new List<string>();

            return tableNames
                .Where(name => name.Length > prefix.Length + suffix.Length
                               && name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                               && name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                .Select(name => name.Substring(prefix.Length, name.Length - prefix.Length - suffix.Length))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Drops every per-store table the import makes for the store and removes its Store and
        /// ImportProcessing rows.
        /// </summary>
        public async Task DeleteStoreDataAsync(string storeNumber)
        {
            var baseName = $"{GetAssemblyType()?.Name ?? settingsProvider.PointOfSaleSystemTypeName}_{storeNumber}";
            foreach (var suffix in new[] { "_mainTable", "_current", "_import", "_Store", "_mergeresults", "_bcp", string.Empty })
            {
                await databaseService.ExecuteAsync(MeltaNex.DropAllNonClusteredIndexes(baseName + suffix));
                await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(baseName + suffix));
            }

            await databaseService.ExecuteAsync("DELETE FROM [Store] WHERE [StoreNumber] = @StoreNumber", new { StoreNumber = storeNumber });
            if (await databaseService.TableExistsAsync("ImportProcessing"))
            {
                await databaseService.ExecuteAsync("DELETE FROM [ImportProcessing] WHERE [POSStoreNumber] = @StoreNumber", new { StoreNumber = storeNumber });
            }
            logger.LogInformation("Removed the imported data of store {Store} ({BaseName}_*)", storeNumber, baseName);
        }

        /// <summary>
        /// Reads a BisTrack purchase order export (PO*.csv): its SKUs, and the yard from its Store
        /// column ("" without that column). Null when the file cannot be read.
        /// </summary>
        public PurchaseOrderFile ReadPurchaseOrderFile(string poFilePath)
        {
            try
            {
                using var reader = Sep.New(',').Reader().FromFile(poFilePath);
                var headerNames = reader.Header.ColNames.ToList();
                int skuIndex = -1, storeIndex = -1;
                for (var c = 0; c < headerNames.Count; c++)
                {
                    if (!BisTrackCsvHeaderToSqlColumn.TryGetValue(NormalizeBisTrackHeader(headerNames[c]), out var column))
                        continue;
                    if (column == "Sku" && skuIndex < 0) skuIndex = c;
                    if (column == "Store" && storeIndex < 0) storeIndex = c;
                }

                var skus = new List<string>();
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                string? firstStore = null;
                foreach (var row in reader)
                {
                    if (skuIndex >= 0)
                    {
                        var sku = row[skuIndex].ToString().Trim().Trim('"').Trim();
                        if (sku.Length > 0 && seen.Add(sku))
                            skus.Add(sku);
                    }
                    if (storeIndex >= 0 && string.IsNullOrEmpty(firstStore))
                        firstStore = row[storeIndex].ToString().Trim().Trim('"');
                }

                var poNumber = PoNumberFromFileName(poFilePath) ?? string.Empty;
                var label = poNumber.Length > 0 ? poNumber : Path.GetFileNameWithoutExtension(poFilePath);
                var branch = storeIndex >= 0 ? NormalizeBisTrackStore(firstStore ?? string.Empty) : string.Empty;
                return new PurchaseOrderFile(poFilePath, branch, poNumber, label, skus);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Purchase order file {File} could not be read", poFilePath);
                return null!;
            }
        }

        /// <summary>
        /// Keeps one row per store and SKU in the main table (see
        /// <see cref="MeltaNex.RemoveDuplicatesFromMainTable"/>).
        /// </summary>
        private async Task RemoveDuplicatesFromMainTable(string mainTableName)
        {
            await databaseService.ExecuteAsync(MeltaNex.RemoveDuplicatesFromMainTable(mainTableName), commandTimeout: BisTrackBulkTimeout);
        }

        /// <summary>
        /// Reads a BisTrack item CSV with the BisTrack header map and row model.
        /// </summary>
        private (List<BisTrackBcpRow> Rows, string Store) ReadBisTrackCsv(string csvPath) =>
            ReadBisTrackCsv<BisTrackBcpRow>(csvPath, BisTrackCsvHeaderToSqlColumn, BisTrackBcpRow.GetSetter);

        /// <summary>
        /// Reads a DRAVEZA6828 BisTrack CSV with the DRAVEZA6828 header map and row model.
        /// </summary>
        private (List<BisTrackDraveza6828BcpRow> Rows, string Store) ReadBisTrackDraveza6828Csv(string csvPath) =>
            ReadBisTrackCsv<BisTrackDraveza6828BcpRow>(csvPath, BisTrackDraveza6828BcpRow.CsvHeaderToSqlColumn, BisTrackDraveza6828BcpRow.GetSetter);

        /// <summary>
        /// Bulk inserts a batch of BisTrack rows into the preload table on the open connection.
        /// </summary>
        private Task FlushBisTrackRowsAsync(SqlConnection connection, List<BisTrackBcpRow> batch) =>
            FlushPreloadRowsAsync(connection, batch, BisTrackPosDataTable);

        /// <summary>
        /// Bulk inserts a batch of DRAVEZA6828 rows into their preload table on the open connection.
        /// </summary>
        private Task FlushBisTrackDraveza6828RowsAsync(SqlConnection connection, List<BisTrackDraveza6828BcpRow> batch) =>
            FlushPreloadRowsAsync(connection, batch, BisTrackDraveza6828PosDataTable);

        private async Task FlushPreloadRowsAsync<TRow>(SqlConnection connection, List<TRow> batch, string tableName) where TRow : class
        {
            using var bulk = new BulkOperation<TRow>(connection)
            {
                DestinationTableName = tableName,
                BatchSize = BisTrackBulkBatchSize,
                BatchTimeout = BisTrackBulkTimeout
            };
            await bulk.BulkInsertAsync(batch);
            logger.LogInformation("Flushed {Count:N0} rows into [{Table}]", batch.Count, tableName);
        }

        /// <summary>Escapes LIKE wildcards ('\' is the escape character).</summary>
        private static string EscapeLikePattern(string value) =>
            value.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_").Replace("[", "\\[");
    }
}
