using DevExpress.Spreadsheet;
using AlveTro.Common.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace AlveTro.Helper
{
    public class ExcelHelper
    {
        #region Import Methods

        #region Save Excel

        /// <summary>
        /// Saves a list of any object to an Excel file (.xlsx) using DevExpress Spreadsheet.
        /// Uses reflection to automatically create columns based on public properties.
        /// </summary>
        /// <typeparam name="T">The type of the objects in the list.</typeparam>
        /// <param name="data">The list of objects to export.</param>
        /// <param name="filePath">The full path where the Excel file will be saved.</param>
        /// <returns>Result containing success, error, exception, or stack trace</returns>
        public static async Task<Result<bool>> SaveObjectListToExcelAsync<T>(IList<T> data, string filePath)
        {                     
            try
            {
                // This check runs before the workbook is created, so nothing is written for empty
                // input.
                if (data == null || !data.Any())
                {
                    // Returning a successful empty export is often preferred, 
                    // but returning a Result::Failure for an invalid input is also acceptable.
                    return Result<bool>.Failure(new ArgumentException("Data list is null or empty."));
                }

                // Using reflection to generate DataTable from the object list
                DataTable dataTable = ConvertToDataTable(data);

                // Create a new Workbook
                using Workbook workbook = new();

                // Get the first worksheet
                Worksheet worksheet = workbook.Worksheets[0];
                worksheet.Name = "ExportedData";

                // Import the DataTable into the worksheet, starting at cell A1
                worksheet.Import(dataTable, true, 0, 0);

                // Optional: Apply basic formatting (number format for numerical columns)
                for (int i = 0; i < dataTable.Columns.Count; i++)
                {
                    DataColumn column = dataTable.Columns[i];

                    // Decimal and double get "0.00", and the other numeric types, float included,
                    // get "0".
                    if (IsNumericType(column.DataType))
                    {
                        // Heading is the column letter, e.g. index 0 gives "A".
                        string columnLetter = worksheet.Columns[i].Heading;
                        // Data starts at row 2 because row 1 holds the imported headers, so 3 data
                        // rows give e.g. A2:A4.
                        worksheet.Range[$"{columnLetter}2:{columnLetter}{dataTable.Rows.Count + 1}"]
                            .NumberFormat = (column.DataType == typeof(decimal) || column.DataType == typeof(double)) ? "0.00" : "0";
                    }
                }

                // Auto-fit column widths
                worksheet.Columns.AutoFit(0, dataTable.Columns.Count - 1);

                // Save the document
                await workbook.SaveDocumentAsync(filePath, DevExpress.Spreadsheet.DocumentFormat.OpenXml); // .xlsx

                // On success, return a successful Result<bool>
                return Result<bool>.Success(true);
            }
            catch (Exception ex)
            {
                // On failure, return a failed Result<bool> with contextual error information
                return Result<bool>.Failure(new Exception("Failed to save object list to Excel file. Error: " + ex.Message, ex));
            }
        }

        /// <summary>
        /// Converts a list of objects to a DataTable using reflection.
        /// </summary>
        /// <typeparam name="T">Type of objects in list.</typeparam>
        /// <param name="data">List of data to convert.</param>
        /// <returns>DataTable representing the list.</returns>
        private static DataTable ConvertToDataTable<T>(IList<T> data)
        {
            var dataTable = new DataTable(typeof(T).Name);
            // Only readable properties with non-virtual getters become columns, so virtual
            // properties are never exported.
            var properties = typeof(T).GetProperties()
                .Where(p => p.CanRead && !(p.GetGetMethod()?.IsVirtual ?? false))
                .ToList();

            // Create columns in the DataTable
            foreach (PropertyInfo prop in properties)
            {
                // Nullable<T> properties use T, since DataColumn cannot be typed as Nullable<T>.
                // Their nulls are stored as DBNull.
                Type columnType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                dataTable.Columns.Add(prop.Name, columnType);
            }

            // Populate rows
            foreach (T item in data)
            {
                DataRow row = dataTable.NewRow();
                foreach (PropertyInfo prop in properties)
                {
                    object value = prop.GetValue(item) ?? DBNull.Value;
                    row[prop.Name] = value;
                }
                dataTable.Rows.Add(row);
            }

            return dataTable;
        }

        /// <summary>
        /// Determines whether the specified type is a numeric type.
        /// </summary>
        private static bool IsNumericType(Type type)
        {
            // Nullable numbers arrive here already unwrapped. Types such as uint, ulong, ushort
            // and sbyte are not counted as numeric.
            return type == typeof(int) ||
                   type == typeof(double) ||
                   type == typeof(decimal) ||
                   type == typeof(float) ||
                   type == typeof(long) ||
                   type == typeof(short) ||
                   type == typeof(byte);
        }

        #endregion

        // Function created to open an Excel file for editing
        /// <summary>
        /// Uses the operating system to attempt to open an Excel file with the default 
        /// associated application.
        /// </summary>
        /// <param name="filePath">The full path to the Excel file (.xlsx or .xls).</param>
        /// <returns>
        /// A <see cref="Result{T}"/> object indicating success/failure and containing any error details.
        /// The Value is always true on success.
        /// </returns>
        public static Result<bool> TryOpenExcelFile(string filePath)
        {
            // --- Input Validation ---
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                // A missing file fails before any process is started.
                return Result<bool>.Failure(new ArgumentException("The Excel file path is invalid or the file does not exist."));
            }

            try
            {
                // Check if the file is an Excel format (optional but good practice for confirmation)
                string extension = Path.GetExtension(filePath).ToLower();
                // Only .xlsx and .xls pass, so .xlsm, .csv or a name with no extension is
                // rejected.
                if (!extension.Equals(".xlsx", StringComparison.OrdinalIgnoreCase) &&
                    !extension.Equals(".xls", StringComparison.OrdinalIgnoreCase))
                {
                    // For robustness, we'll return a failure on a known invalid file type.
                    return Result<bool>.Failure(new ArgumentException("The file is not a recognized Excel file format (.xlsx or .xls)."));
                }

                // 🛠️ The core action: Use ProcessStartInfo to launch the file with the OS-registered application.
                var startInfo = new ProcessStartInfo
                {
                    FileName = filePath,
                    // Essential: Set UseShellExecute to true to use the OS file association system.
                    UseShellExecute = true,
                    // Explicitly calling 'open' verb is good practice for file association.
                    Verb = "open"
                };

                // Success means only that the shell accepted the launch, not that the file
                // actually opened.
                Process.Start(startInfo);

                // Success! Return the result indicating the process was successfully initiated.
                return Result<bool>.Success(true);
            }
            catch (Win32Exception wEx)
            {
                // Catching a specific exception when the OS cannot find a registered application for the file.
                return Result<bool>.Failure(new Exception("Failed to start the process for the Excel file. This may be due to no associated application.", wEx));
            }
            catch (Exception ex)
            {
                // Catch all other general exceptions (e.g., related to security or invalid paths).
                return Result<bool>.Failure(new Exception("An unexpected error occurred while trying to open the Excel file.", ex));
            }
        }

        #endregion
    }
}
