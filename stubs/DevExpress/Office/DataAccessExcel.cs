// Compile-only stand-in for the DevExpress suite (DevExpress.DataAccess.Excel), not DevExpress: only the names AlveTro's code uses.
// It reads no Excel files: Fill throws NotSupportedException and the data source offers no schema provider.
using System.ComponentModel;

namespace DevExpress.DataAccess.Excel
{
    public enum ExcelDocumentFormat { Xlsx, Xls, Xlsm, Csv }

    public abstract class ExcelSettingsBase { }

    public class ExcelWorksheetSettings : ExcelSettingsBase
    {
        public ExcelWorksheetSettings(int worksheetIndex, string range) { }
    }

    public abstract class ExcelSourceOptionsBase
    {
        public bool SkipEmptyRows { get; set; } = true;
        public bool UseFirstRowAsHeader { get; set; } = true;
    }

    public class ExcelSourceOptions : ExcelSourceOptionsBase
    {
        /// <summary>
        /// The import settings are dropped in this stub. DevExpress keeps them as ImportSettings.
        /// </summary>
        public ExcelSourceOptions(ExcelSettingsBase importSettings) { }
    }

    public class FieldInfo
    {
        public string Name { get; set; }
    }

    public interface IExcelSchemaProvider
    {
        FieldInfo[] GetSchema(string fileName, string password, ExcelDocumentFormat format, ExcelSourceOptionsBase options, CancellationToken cancellationToken);
    }

    public static class ExcelSchemaProviderExtensions
    {
        public static FieldInfo[] GetSchema(this IExcelSchemaProvider provider, string fileName, string password, ExcelDocumentFormat format, ExcelSourceOptionsBase options)
            => provider.GetSchema(fileName, password, format, options, CancellationToken.None);
    }

    public class ExcelDataSource : Component
    {
        const string Refusal = "The DevExpress stand-in reads no Excel files.";

        public string FileName { get; set; }
        public ExcelSourceOptionsBase SourceOptions { get; set; }

        public void Fill() => throw new NotSupportedException(Refusal);
        public Task FillAsync() => throw new NotSupportedException(Refusal);

        public new object GetService(Type serviceType) => null;
    }
}
