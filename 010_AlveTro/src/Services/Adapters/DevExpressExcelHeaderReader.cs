using DevExpress.Spreadsheet;
using AlveTro.DataImport.Abstractions;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services.Adapters;

/// <summary>
/// Implementation of IExcelHeaderReader using DevExpress Spreadsheet.
/// </summary>
public class DevExpressExcelHeaderReader(ILogger<DevExpressExcelHeaderReader> logger) : IExcelHeaderReader
{
}
