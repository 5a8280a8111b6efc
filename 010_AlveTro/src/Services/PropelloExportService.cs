/*
 * Turns a list of mainTable records into one of two Propello import row shapes, builds a DataTable
 * from that shape's properties, and saves it as a spreadsheet file through DevExpress. The public
 * method deletes any old file, updates the splash screen, maps the records, calls ToDataTable and
 * then ExportToDocumentAsync. Any exception along that path is stored on the returned result
 * instead of being thrown.
 */
using DevExpress.Spreadsheet;
using AlveTro.Common;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Models.Propello;
using AlveTro.Common.Extensions;
using AlveTro.Models.Propello;
using System.ComponentModel;
using System.Data;
using AlveTro.Helper;

namespace AlveTro.Services
{
    /// <summary>
    /// Exports price changes from AlveTro to Propello.
    /// </summary>
    public class PropelloExportService
    {
        public static async Task<PropelloExportResult> ExportPriceChangesToDocumentAsync(
            List<mainTable> mainTables,
            string fileName,
            PropelloExportType propelloExportType,
            DocumentFormat documentFormat,
            Action<string> setSplashScreenState,
            Action<SetSplashScreenProgressEventArgs> setSplashScreenProgress,
            DateOnly? effectiveDate = null)
        {
            // The result is created before the try block, so every failure path still returns the
            // file name and export type.
            var propelloExportResult = new PropelloExportResult(fileName, propelloExportType);

            try
            {
                propelloExportResult.MainTableRecordCount = mainTables.Count;

                // If deleting the existing target file fails, the export stops before any data is
                // mapped.
                if (!FileExtension.TryDelete(fileName))
                {
                    throw new Exception("Could not delete existing file.");
                }

                setSplashScreenProgress(new SetSplashScreenProgressEventArgs(30, 100));

                setSplashScreenState("Preparing Propello Export Data...");
                await Task.Delay(250);

                DataTable exportTable;

                if (propelloExportType == PropelloExportType.PriceChanges)
                {
                    // Each record becomes one row, so the row count equals mainTables.Count;
                    // effectiveDate is passed to every row and is null when the caller omits it.
                    var priceChangeImports = mainTables
                        .Select(x => new PriceChangeImport(x, effectiveDate))
                        .ToList();

                    exportTable = ToDataTable(priceChangeImports);
                }
                else if (propelloExportType == PropelloExportType.AlternateRetailPrices)
                {
                    // This shape takes only the record, so effectiveDate has no effect on
                    // alternate retail price exports.
                    var alternateRetailPrices = mainTables.Select(x =>
                        new AlternatPricesImport(x))
                        .ToList();

                    exportTable = ToDataTable(alternateRetailPrices);
                }
                else
                {
                    // Any other enum value ends up in the catch below and is recorded on the
                    // result.
                    throw new Exception("Invalid Propello Export Type");
                }

                setSplashScreenProgress(new SetSplashScreenProgressEventArgs(30, 100));

                setSplashScreenState($"Creating Propello {documentFormat.ToFileTypeName()} File...");
                await Task.Delay(250);

                // ExportToDocumentAsync either returns true or throws, so RecordsExported is set
                // only after a successful save.
                if (await ExportToDocumentAsync(exportTable, fileName, documentFormat))
                {
                    propelloExportResult.RecordsExported = exportTable.Rows.Count;
                }
            }
            catch (Exception ex)
            {
                // On failure RecordsExported keeps its default value, and the caller must check
                // Exception to tell the outcome.
                propelloExportResult.Exception = ex;
            }

            return propelloExportResult;
        }

        /// <summary>
        /// Task.Run builds and saves the workbook off the calling thread; errors are written to the
        /// console and rethrown with their original stack.
        /// </summary>
        private static async Task<bool> ExportToDocumentAsync(DataTable dataTable, string filePath, DocumentFormat documentFormat)
        {
            try
            {
                // Create a new workbook
                await Task.Run(() =>
                {
                    Workbook workbook = new Workbook();

                    // Access the first worksheet
                    Worksheet worksheet = workbook.Worksheets[0];

                    // Use DevExpress's Import method to efficiently load data
                    worksheet.Import(dataTable, true, 0, 0);

                    // Save the file in the specified format
                    workbook.SaveDocument(filePath, documentFormat);
                });

                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("An error occurred: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Columns follow the TypeDescriptor property order, and ColumnNameAttribute overrides the
        /// header text. For example, a decimal? property carrying ColumnName("Retail") becomes a
        /// decimal column named "Retail", because DataColumn cannot hold Nullable types.
        /// </summary>
        private static DataTable ToDataTable<T>(List<T> items)
        {
            var dataTable = new DataTable(typeof(T).Name);

            // Get all the properties of the type T
            var properties = TypeDescriptor.GetProperties(typeof(T));

            // Add columns to DataTable based on the properties of the class
            foreach (PropertyDescriptor prop in properties)
            {
                // Check if the property has a ColumnName attribute
                var columnAttr = prop.Attributes
                    .OfType<ColumnNameAttribute>()
                    .FirstOrDefault();

                // Use the ColumnName from the attribute if it exists, otherwise use the property name
                var columnName = columnAttr != null ? columnAttr.ColumnName : prop.Name;

                // Add columns to DataTable with correct type
                dataTable.Columns.Add(columnName, Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType);
            }

            // Add rows based on list items
            foreach (var item in items)
            {
                // Values are filled in the same property order as the columns, so each value lands
                // in its matching column.
                var values = new object[properties.Count];

                for (var i = 0; i < properties.Count; i++)
                {
                    // Null property values become DBNull, which is the form a DataRow accepts for
                    // a missing value.
                    values[i] = properties[i].GetValue(item) ?? DBNull.Value;
                }

                // An empty list gives a table with columns but no rows, and the exported file then
                // holds only the header row.
                dataTable.Rows.Add(values);
            }

            return dataTable;
        }
    }
}
