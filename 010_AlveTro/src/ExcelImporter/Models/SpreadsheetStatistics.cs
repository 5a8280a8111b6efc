/*
 * Builds per-column statistics and SQL mapping view models for one spreadsheet, either by reading
 * the first worksheet of an Excel workbook into a DataTable and scanning every cell, or by
 * deserializing a saved .xlmap JSON map. Both factory paths subscribe the instance to each
 * mapping's OnSqlCreateFieldModified and re-raise it with the instance as sender.
 * SpreadsheetStatisticsPOCO carries the serializable subset: SpreadsheetStatisticsAsPOCO produces
 * it and CreateFromMapFile consumes it. Two instances are equal when they have the same column
 * count and the same headers in the same column order.
 */
using ExcelImporter.Models;

using AlveTro.ClassLibraries.ExcelImporter.ViewModels;
using AlveTro.Common.Models;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ExcelImporter.Models
{
    public class SpreadsheetStatistics
    {
        /// <summary>
        /// Protected, so outside code gets instances through the static factories or a subclass.
        /// </summary>
        protected SpreadsheetStatistics(SourceTypeEnum sourceType, string filename) 
        {
            SourceType = sourceType;
            FileName = filename;
        }

        public virtual ObservableCollection<CustomScriptViewModel> CustomScripts { get; set; } = [];

        public ObservableCollection<ExcelToSqlMappingViewModel> ExcelToSqlMappings { get; set; } = [];

        public virtual MapOptions MapOptions { get; set; } = new MapOptions();

        public virtual string SqlTableName { get; set; } = string.Empty;

        /// <summary>
        /// One entry per column, keyed by its zero-based Column index; ColumnCount, Headers and the
        /// header check all read from it.
        /// </summary>
        private List<SpreadsheetColumnInformation> ColumnCellStatistics { get; set; } = [];

        /// <summary>
        /// The int argument is passed through unchanged from whichever mapping raised it.
        /// </summary>
        public event EventHandler<int>? OnSqlCreateFieldModified;

        public int ColumnCount => ColumnCellStatistics.Count;

        /// <summary>
        /// Left out of JSON output; it is set only by an Excel load and stays null for instances
        /// read from a map file.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public DataTable? DataTable { get; private set; }

        public bool FileLoadSuccess { get; private set; }

        public virtual string FileName { get; set; }

        public List<string> Headers
        {
            get
            {
                // Sorted by column index, so the order does not depend on the order in which
                // entries were added.
                return ColumnCellStatistics.OrderBy(x => x.Column).Select(x => x.ColumnName).ToList();
            }
        }

        public string HeadersJson => Newtonsoft.Json.JsonConvert.SerializeObject(Headers);

        public virtual SourceTypeEnum SourceType { get; set; }

        public static async Task<SpreadsheetStatistics?> CreateFromExcelFileAsync(string excelFileName)
        {
            var result = new SpreadsheetStatistics(SourceTypeEnum.Excel, excelFileName) { FileName = excelFileName };

            // LoadFileToDataTableAsync rethrows any load failure, so a missing or unreadable
            // workbook surfaces here as an exception.
            if (await result.LoadFileToDataTableAsync())
            {
                // The default table name is the file name without its extension; for example,
                // "C:\data\Sales.xlsx" gives "Sales".
                result.SqlTableName = Path.GetFileNameWithoutExtension(excelFileName);
                var itemList = result.ColumnCellStatistics.OrderBy(x => x.Column).Select(x => x.asExcelToSqlMappingViewModel).ToList();
                // Subscribing before the collection is built lets every mapping's edits bubble up
                // through this instance's event.
                itemList.ForEach(x => x.OnSqlCreateFieldModified += result.SpreadsheetStatistics_OnSqlCreateFieldModified);
                result.ExcelToSqlMappings = new ObservableCollection<ExcelToSqlMappingViewModel>(itemList);
                return result;
            }

            return null;
        }

        public static SpreadsheetStatistics? CreateFromMapFile(string fileName)
        {
            try
            {
                // A missing file yields null instead of an exception.
                if (!File.Exists(fileName))
                {
                    return null;
                }

                var json = File.ReadAllText(fileName);
                var item = Newtonsoft.Json.JsonConvert.DeserializeObject<SpreadsheetStatisticsPOCO>(json);
                if (item == null)
                {
                    return null;
                }

                var result = new SpreadsheetStatistics(SourceTypeEnum.Json, fileName);

                var itemList = item.ExcelToSqlMappings.Select(x => x.AsSpreadsheetStatistic).ToList();
                itemList.ForEach(x => x.OnSqlCreateFieldModified += result.SpreadsheetStatistics_OnSqlCreateFieldModified);
                result.MapOptions = item.MapOptions;
                result.SqlTableName = item.SqlTableName;
                result.ExcelToSqlMappings = new ObservableCollection<ExcelToSqlMappingViewModel>(itemList);
                result.CustomScripts = new ObservableCollection<CustomScriptViewModel>(item.CustomScripts.Select(x => x.AsCustomScriptViewModel).ToList());

                result.FileLoadSuccess = true;
                // Column statistics are rebuilt from the same mapping entries, so ColumnCount and
                // Headers reflect the map and not a workbook.
                foreach (var excelToSqlMappingViewModelPOCO in item.ExcelToSqlMappings)
                {
                    var columnCellStatistic = new SpreadsheetColumnInformation(excelToSqlMappingViewModelPOCO.AsSpreadsheetStatistic);
                    result.ColumnCellStatistics.Add(columnCellStatistic);
                }
                // Called only after every mapping, column, option and script has been assigned.
                result.ExcelToSqlMappings.ToList().ForEach(x => x.SetModelLoadingCompleted());
                return result;
            }
            catch (Exception)
            { }
            // Any failure above, such as malformed JSON or an I/O error, is swallowed, and the
            // caller receives null.
            return null;
        }

        public static Result<List<SpreadsheetStatistics>> LoadSpreadsheetStatisticsFromDirectory(string path, SearchOption searchOption)
        {
            var result = new List<SpreadsheetStatistics>();
            try
            {
                // A missing directory yields Success with an empty list.
                if (Directory.Exists(path))
                {
                    // Only *.xlmap files are read, and searchOption decides whether subdirectories
                    // are included.
                    var mapFiles = Directory.GetFiles(path, "*.xlmap", searchOption);
                    foreach (var mapFile in mapFiles)
                    {
                        try
                        {
                            var spreadsheetStatistics = CreateFromMapFile(mapFile);
                            // Map files that CreateFromMapFile cannot read come back as null and
                            // are skipped silently.
                            if (spreadsheetStatistics != null)
                            {
                                result.Add(spreadsheetStatistics);
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception ends the whole scan, and the maps already collected are
                            // discarded.
                            return Result<List<SpreadsheetStatistics>>.Failure(ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return Result<List<SpreadsheetStatistics>>.Failure(ex);
            }
            return Result<List<SpreadsheetStatistics>>.Success(result);
        }

        public void AddStarDotFileExtension(string extension)
        {
            // Restores an options object if one was set to null through the public setter.
            MapOptions ??= new MapOptions();
            // The duplicate check ignores case, so "*.XLSX" is not added when "*.xlsx" is present;
            // a new entry is stored exactly as given.
            if (!MapOptions.FilePatternMatches.Contains(extension, StringComparer.OrdinalIgnoreCase))
            {
                MapOptions.FilePatternMatches.Add(extension);
            }
        }

        public bool ColumnHeadersAreOk(out string warningMessage)
        {
            // Collects, in column order, the names that differ from their trimmed form; for
            // example, " Name" and "Qty " produce "Columns have leading or trailing spaces. Could
            // cause errors. [ Name, Qty ]", while a single name uses "Column has".
            var trimmableItems = ColumnCellStatistics.OrderBy(x => x.Column).Where(x => !x.ColumnName.Equals(x.ColumnName.Trim())).Select(x => x.ColumnName).ToList();

            if (trimmableItems.Count > 0)
            {
                warningMessage = $"Column{(trimmableItems.Count == 1 ? " has" : "s have")} leading or trailing spaces.  Could cause errors.  [{string.Join(", ", trimmableItems)}]";
                return false;
            }
            warningMessage = string.Empty;
            return true;
        }

        public override bool Equals(object? obj)
        {
            if (obj is SpreadsheetStatistics tempObj)
            {
                // The headers are compared as serialized JSON strings, so both the names and their
                // order must match exactly, with case sensitivity.
                return tempObj.ColumnCount == ColumnCount && tempObj.HeadersJson.Equals(HeadersJson);
            }
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public SpreadsheetStatisticsPOCO SpreadsheetStatisticsAsPOCO()
        {
            return new SpreadsheetStatisticsPOCO
            {
                SqlTableName = SqlTableName,
                ColumnCount = ColumnCount,
                Headers = Headers,
                MapOptions = MapOptions,
                ExcelToSqlMappings = [.. ExcelToSqlMappings.ToList().Select(x => x.POCO)],
                CustomScripts = [.. CustomScripts.ToList().Select(x => x.POCO)]
            };
        }

        private void Exporter_CellValueConversionError(object sender, DevExpress.Spreadsheet.Export.CellValueConversionErrorEventArgs e)
        {
            // A cell that cannot be converted causes its whole row to be left out of the
            // DataTable, instead of a partial value being stored.
            e.DataTableValue = null;
            e.Action = DevExpress.Spreadsheet.Export.DataTableExporterAction.SkipRow;
        }

        private async Task<bool> LoadFileToDataTableAsync()
        {
            try
            {
                using (var workbook = new DevExpress.Spreadsheet.Workbook())
                {
                    await workbook.LoadDocumentAsync(FileName);
                    // Only the first worksheet is read; any others are ignored.
                    var firstWorksheet = workbook.Worksheets[0];
                    var cellRange = firstWorksheet.GetUsedRange();
                    // The true argument makes the first row of the used range the column names,
                    // which become the header list below.
                    DataTable = firstWorksheet.CreateDataTable(cellRange, true);
                    var exporter = firstWorksheet.CreateDataTableExporter(cellRange, DataTable, true);
                    exporter.CellValueConversionError += Exporter_CellValueConversionError;
                    // Converts empty cells rather than treating them as errors, so blank cells do
                    // not trigger row skipping by themselves.
                    exporter.Options.ConvertEmptyCells = true;
                    exporter.Options.DefaultCellValueToColumnTypeConverter.SkipErrorValues = false;
                    exporter.Export();
                    var columnCount = cellRange.ColumnCount;
                    var rowCount = cellRange.RowCount;
                    var dataTableHeaders = new List<string>();

                    foreach (DataColumn dataColumn in DataTable.Columns)
                    {
                        dataTableHeaders.Add(dataColumn.ColumnName);
                    }

                    // Row 0 holds the headers, so the scan starts at 1; a sheet that has only a
                    // header row produces no column statistics, and ColumnCount stays 0.
                    for (int row = 1; row < rowCount; row++)
                    {
                        for (int column = 0; column < columnCount; column++)
                        {
                            // Linear lookup for each cell: the first data row creates a column's
                            // entry, and later rows update it. With 3 columns and rowCount 10,
                            // each column is created at row 1 and updated 8 times.
                            var columnStatistic = ColumnCellStatistics.Where(x => x.Column == column).FirstOrDefault();
                            if (columnStatistic == null)
                            {
                                // The header text is passed as both names, so a new column starts
                                // with its name unchanged.
                                ColumnCellStatistics.Add(SpreadsheetColumnInformation.CreateNewColumnCellStats(dataTableHeaders[column], dataTableHeaders[column], row, column, firstWorksheet[row, column]));
                            }
                            else
                            {
                                columnStatistic.UpdateColumnCellStats(row, firstWorksheet[row, column]);
                            }
                        }
                    }
                }

                FileLoadSuccess = true;
                return true;
            }
            catch (Exception)
            {
                // The flag is cleared before the exception is passed on to the caller.
                FileLoadSuccess = false;
                throw;
            }
        }

        private void SpreadsheetStatistics_OnSqlCreateFieldModified(object? sender, int e)
        {
            OnSqlCreateFieldModified?.Invoke(this, e);
        }

        /// <summary>
        /// Excel marks workbook loads and Json marks instances read from .xlmap files.
        /// </summary>
        public enum SourceTypeEnum
        {
            Excel,
            Json
        }
    }

    /// <summary>
    /// Serializable shape of a map; CreateFromMapFile reads the mappings, options, table name and
    /// scripts but not ColumnCount or Headers, which it recomputes from the mappings.
    /// </summary>
    public class SpreadsheetStatisticsPOCO
    {
        public int ColumnCount { get; set; }

        public List<CustomScriptPOCO> CustomScripts { get; set; } = [];

        public List<ExcelToSqlMappingViewModelPOCO> ExcelToSqlMappings { get; set; } = [];

        public List<string> Headers { get; set; } = [];

        public MapOptions MapOptions { get; set; } = new MapOptions();

        public string SqlTableName { get; set; } = string.Empty;
    }
}
