/*
 * Returns the header text of a workbook's first sheet, given its file name.
 */
using AlveTro.Common;

namespace AlveTro.DataImport.Abstractions
{
    public interface IExcelHeaderReader
    {
        string GetFirstSheetHeaderText(string fileName);
    }
}
