/*
 * Declares Excel and CSV imports that each take a file path, a status callback and a two-number
 * progress callback, and return an integer Result.
 */
using AlveTro.Common.Models;
using System;
using System.Threading.Tasks;

namespace AlveTro.Services;

public interface IFalconImportService
{
    Task<Result<int>> ImportFalconExcelToStoreAsync(string excelFilePath, Action<string> onStatus, Action<double, double> onProgress);
    Task<Result<int>> ImportFalconCsvToStoreAsync(string csvFilePath, Action<string> onStatus, Action<double, double> onProgress);
}
