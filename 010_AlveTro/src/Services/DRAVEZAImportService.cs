/*
 * Imports a CSV price file into a SQL Server staging table and then applies its retail prices to
 * mainTable. LoadDIBCSVPriceFile opens the file and passes the stream to LoadExcelFromStream. That
 * method first compares the file's header row with a fixed list, then loads the workbook, exports
 * the used range into a DataTable with cleaned column names, and recreates the staging table. It
 * bulk-copies rows in batches with retries and finally calls UpdateMainTableAsync. The source file
 * is renamed to a .bak name only when the returned result reports success. Status text and
 * progress reach the caller through the two splash-screen callbacks.
 */
using Dapper;
using DevExpress.DataAccess.Excel;
using DevExpress.Spreadsheet;
using DevExpress.Spreadsheet.Export;
using global::AlveTro.Common;
using global::AlveTro.Common.Models;
using global::AlveTro.Common.Services;
using global::AlveTro.DataImport.Helpers;
using global::AlveTro.Helper;
using global::AlveTro.Models.DRAVEZA;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace AlveTro.Services
{
	public partial class DRAVEZAImportService
	{
		/// <summary>
		/// Rows per SqlBulkCopy call; for example, 25,000 rows upload as batches of 10,000, 10,000
		/// and 5,000.
		/// </summary>
		private const int BatchSize = 10000;
		/// <summary>
		/// Attempts per batch; after the third failure the import stops, keeping any earlier
		/// batches in the staging table and leaving mainTable untouched.
		/// </summary>
		private const int MaxRetries = 3;
		private const string DIBCSVPriceFileTableName = "DRAVEZA_CSV_PriceFile";

		public static async Task<DRAVEZAImportDataResult> LoadDIBCSVPriceFile(
			IConnectionStringProvider connectionStringProvider, string fileName, Action<string> setSplashScreenState,
			Action<SetSplashScreenProgressEventArgs> setSplashScreenProgress)
		{
			DRAVEZAImportDataResult resultObject;
			using (FileStream fileStream = File.OpenRead(fileName))
			{
				// Maps the workbook load percentage onto a 0–100 splash progress bar and a status
				// line.
				var progress = new Progress<int>(p =>
				{
					setSplashScreenProgress(new SetSplashScreenProgressEventArgs(p, 100));
					setSplashScreenState($"Loading CSV file [{p}%]...");
				});
				resultObject =
					await LoadExcelFromStream(connectionStringProvider, fileStream, fileName, setSplashScreenState,
						setSplashScreenProgress, progress);
			}

			// A rename failure only shows its message for two seconds; it does not change the
			// returned result.
			if (resultObject.Success==true)
			{
				// rename the csv File, add a .bak extension
				Result<bool> result = RenameCSVToBak(fileName);
				if (!result.IsSuccess)
				{
					if (result.Exceptions.Count != 0)
					{
						setSplashScreenState(result.Exceptions.First().Message);
					}
					else
					{
						setSplashScreenState("Error renaming CSV file to .bak.");
					}

					await Task.Delay(2000);
				}
			}

			return resultObject;
		}

		/// <summary>
		/// Reads only A1:H1 of the first worksheet, so at most eight headers are collected, and
		/// headers with empty names are dropped.
		/// </summary>
		private static async Task<DIBCSVPriceFileInfo> IsDIBCSVPriceFile(string fileName, Action<string> setSplashScreenState)
{
    // Initialize result object
    var result = new DIBCSVPriceFileInfo(fileName);

    // tell splashscreen state
    setSplashScreenState(
        "Inspecting file " + Path.GetFileName(fileName) + " for DRAVEZA CSV Price File format...");

    // Load Excel file into ExcelDataSource
    using var excelDataSource = new ExcelDataSource { FileName = fileName };
    excelDataSource.Fill();

    // Configure Excel source options
    var worksheetSettings = new ExcelWorksheetSettings(worksheetIndex: 0, range: "A1:H1");
    // These header options take effect only in the FillAsync call that follows.
    excelDataSource.SourceOptions = new ExcelSourceOptions(worksheetSettings)
    {
        SkipEmptyRows = false,
        UseFirstRowAsHeader = true
    };

    // tell splashscreen state
    setSplashScreenState("Validating DRAVEZA CSV Price File format...");

    // Re-fill with updated options
    await excelDataSource.FillAsync();

	// Access the underlying Excel schema provider
	var schemaProvider = excelDataSource.GetService(typeof(IExcelSchemaProvider)) as IExcelSchemaProvider;

	// Get all valid, non-null headers
	var validHeaders =
		schemaProvider!.GetSchema(excelDataSource.FileName, null, ExcelDocumentFormat.Csv, excelDataSource.SourceOptions)
			.Where(x => !string.IsNullOrEmpty(x.Name))
			.ToList();

	// Collect headers
	foreach (FieldInfo header in validHeaders)
	{
		result.Headers.Add(header.Name);
	}

	// Serialize headers for comparison
	string result1 = JsonConvert.SerializeObject(result.Headers);

	// The match is an exact string comparison of the serialized list, so header order, case and
	// spacing must equal the expected JSON.
	result.IsDIBCSVPriceFileFormat = result1 == DIBCSVPriceFileHeaderJSON;
	return result;
}


/// <summary>
/// The eight expected column headers, in the required order.
/// </summary>
private static string DIBCSVPriceFileHeaderJSON { get { return "[\"Member Number\",\"SKU\",\"Description\",\"Margin\",\"Member Retail\",\"Suggested Retail\",\"Auxiliary\",\"Personal SKU\"]"; } }

    /// <summary>
    /// BeforeImport handler of the price-file workbook: the CSV is imported with the importer's
    /// default options, so nothing is changed here and the load goes on.
    /// </summary>
    private static void ExceptionSwallower(object sender, BeforeImportEventArgs e)
    {
    }

    private static async Task<DRAVEZAImportDataResult> LoadExcelFromStream(IConnectionStringProvider connectionStringProvider,
									    Stream fileStream, string fileName, Action<string> setSplashScreenState, 
									    Action<SetSplashScreenProgressEventArgs> setSplashScreenProgress,
									    IProgress<int>? progress)
		{
			var results = new DRAVEZAImportDataResult(fileName);
			// check if the csv file is indeed a DRAVEZA Price List format
			DIBCSVPriceFileInfo dravezaCSVPriceFileInfo = await IsDIBCSVPriceFile(fileName, setSplashScreenState);
			if (dravezaCSVPriceFileInfo.IsDIBCSVPriceFileFormat)
			{
				// tell splashscreen state
				setSplashScreenState("Loading DRAVEZA CSV Price File\t" + Path.GetFileName(fileName)+ "...");

				using var excel = new Workbook();

				// The format check read the file by name, not from this stream, so rewinding makes
				// sure the workbook load starts at the first byte.
				fileStream.Position = 0;

				excel.BeforeImport += ExceptionSwallower;

				await excel.LoadDocumentAsync(fileStream, progress);

				// get first worksheet from excel
				Worksheet worksheet = excel.Worksheets.First();

				// get used range
				CellRange usedRange = worksheet.GetUsedRange();

				// Passing true takes column names from the first row; the loop below replaces them
				// with cleaned names.
				var dataTable = worksheet.CreateDataTable(usedRange, true);

				// create a DataTableExporter object
				var exporter = worksheet.CreateDataTableExporter(usedRange, dataTable, true);

				exporter.Options.ConvertEmptyCells = true;
				exporter.Options.SkipEmptyRows = true;
				// With error values kept, a failed conversion raises CellValueConversionError, and
				// the handler below only writes the cell value to the console.
				exporter.Options.DefaultCellValueToColumnTypeConverter.SkipErrorValues = false;

				// set the event handler for CellValueConversionError event
				exporter.CellValueConversionError += (sender, e) =>
				{
					Console.WriteLine(e.CellValue);
				};

				// call the Export() method to fill the table
				exporter.Export();

				dataTable.TableName = DIBCSVPriceFileTableName;

				// Clean columns
				for (int i = 0; i < dataTable.Columns.Count; i++)
				{
					// Indexes the validated headers by column position, so the table must not have
					// more columns than headers. For example, "Member Number" becomes
					// "MemberNumber" and "Suggested Retail" becomes "SuggestedRetail", the names
					// the update SQL expects.
					string newHeaderName = dravezaCSVPriceFileInfo.Headers[i]
						.Replace(" ", string.Empty)
						.Replace("-", string.Empty)
						.Replace("?", string.Empty)
						.Replace("#", "Number")
						.Replace("%", "Percent")
						.Replace("$", "Dollars");
					dataTable.Columns[i].ColumnName = newHeaderName;
				}

				// generate create table sql
				string createTable = DataTableSQLHelper.GenerateCreateTableSql(dataTable);
				
				// Counts rows after empty rows were skipped during export.
				results.RowsInFile = dataTable.Rows.Count;				

				using (var conn = new SqlConnection(connectionStringProvider.ActiveConnectionString))
				{
					await conn.OpenAsync();

					// drop the price file table if it exists
					await conn.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(DIBCSVPriceFileTableName));

					// create the price file table
					await conn.ExecuteAsync(createTable);

					int totalRows = dataTable.Rows.Count;
					int processedRows = 0;
					// Each pass re-enumerates the table from the start and skips the rows already
					// processed.
					while (processedRows < totalRows)
					{
						// Take the next batch of rows
						var batch = dataTable.AsEnumerable()
							.Skip(processedRows)
							.Take(BatchSize)
							.CopyToDataTable();

						bool batchUploaded = false;
						int retries = 0;
						// Every attempt reuses the same open connection and resends the whole
						// batch.
						while (!batchUploaded && retries < MaxRetries)
						{
							try
							{
								using (var bulkCopy = new SqlBulkCopy(conn))
								{
									bulkCopy.DestinationTableName = DIBCSVPriceFileTableName;
									await bulkCopy.WriteToServerAsync(batch);
									batchUploaded = true;
								}
							}
							catch (Exception ex)
							{
								retries++;
								Console.WriteLine($"Error uploading batch. Retry {retries}/{MaxRetries}: {ex.Message}");
								if (retries == MaxRetries)
								{
									setSplashScreenState($"Error uploading batch. Retry {retries}/{MaxRetries}: {ex.Message}");
									await Task.Delay(2000);
									results.Exception = new Exception("Max retries reached. Aborting upload.", ex);
									return results;
								}
							}
						}

						// Advances by the actual batch size, because the last batch may hold fewer
						// rows than BatchSize.
						processedRows += batch.Rows.Count;

						setSplashScreenState("Uploading Excel Data to Database...");
						setSplashScreenProgress(new SetSplashScreenProgressEventArgs(processedRows, totalRows));
					}

				}
				// This line is reached only when every batch was uploaded, so the imported count
				// equals the row total.
				results.RecordsImported = dataTable.Rows.Count;

				await UpdateMainTableAsync(connectionStringProvider, setSplashScreenState, setSplashScreenProgress);
			}
			else
			{
				// A file that does not match the header format returns without touching the
				// database.
				results.Exception = new Exception("File is not in DRAVEZA CSV Price File  format.");
			}

			return results;
		}
		
		/// <summary>
		/// Reports errors through Result.Exceptions instead of throwing. For example,
		/// "C:\data\prices.csv" becomes "C:\data\prices[csv].bak". A missing file, a non-.csv
		/// extension, or an existing target that makes File.Move throw all end up in Exceptions,
		/// with Value left unset.
		/// </summary>
		public static Result<bool> RenameCSVToBak(string filePath)
		{
			var result = new Result<bool>();
			try
			{
				if (!File.Exists(filePath))
				{
					throw new FileNotFoundException("The specified file does not exist.", filePath);
				}

				// Get the directory, file name without extension, and extension
				string? directoryPath = Path.GetDirectoryName(filePath);
				string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(filePath);
				string? extension = Path.GetExtension(filePath);

				if (string.IsNullOrEmpty(extension) || !extension.Equals(".csv", StringComparison.CurrentCultureIgnoreCase))
				{
					throw new ArgumentException("The specified file is not a CSV file.", nameof(filePath));
				}

				// Create the new file name with .bak extension
				var newFileName = fileNameWithoutExtension+"[csv]"+ ".bak";
				// GetDirectoryName returns null for a root path, and Path.Combine with an empty
				// directory yields only the new file name.
				if (directoryPath == null) directoryPath = string.Empty;
				var newFilePath = Path.Combine(directoryPath, newFileName);

				// Rename the file
				File.Move(filePath, newFilePath);
				result.Value = true;
				return result;
				
			}
			catch (Exception ex)
			{
				
				result.Exceptions.Add(ex);
				return result;
			}
		}

        // Update main table retails from the imported price file
        private static async Task UpdateMainTableAsync(IConnectionStringProvider connectionStringProvider,
	        Action<string> setSplashScreenState,
	        Action<SetSplashScreenProgressEventArgs> setSplashScreenProgress)
        {
            // Joins the staging table to mainTable on SKU and store number and updates only rows
            // whose CurrentPrice differs from MemberRetail. It takes the bracketed column names
            // from the header cleaning step.
            const string updateSql =
                @$"UPDATE mainTable
                SET CurrentPrice = p.MemberRetail,
                    DRAVEZA_SuggestedRetail = p.[SuggestedRetail],
                    DRAVEZA_SuggPARMargin = p.[Margin],
                    LastPriceChange = GetDate(),
                    LastUpdate = GetDate()
                FROM[{DIBCSVPriceFileTableName}] p
                INNER JOIN mainTable m on m.SKU = p.SKU AND m.StoreNumber = p.MemberNumber
                WHERE m.CurrentPrice<> p.MemberRetail";

            setSplashScreenState("Updating AlveTro with DRAVEZA CSV Price File Retails...");
            // The update is a single statement, so progress jumps from a fixed 50% to 100% when it
            // completes.
            setSplashScreenProgress(new SetSplashScreenProgressEventArgs(50, 100));
            using var conn = new SqlConnection(connectionStringProvider.ActiveConnectionString);
            await conn.OpenAsync();
            int rows = await conn.ExecuteAsync(updateSql);
            setSplashScreenProgress(new SetSplashScreenProgressEventArgs(100, 100));
            setSplashScreenState($"Updated {rows} Retail Prices in AlveTro.");
            // Keeps the updated-row count visible on the splash screen before control returns.
            await Task.Delay(2000);
        }
    }
}
