/*
 * Loads an Excel workbook into an in-memory DataTable, asynchronously, given the file's path.
 */
using System.Data;
using System.Threading.Tasks;

namespace AlveTro.DataImport.Abstractions
{
    public interface IExcelBcpImporter
    {
        Task<DataTable> LoadExcelToDataTableAsync(string excelFilePath);
    }
}
