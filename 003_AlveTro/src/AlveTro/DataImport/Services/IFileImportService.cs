using System;
using System.Threading;
using System.Threading.Tasks;
using AlveTro.Common;
using AlveTro.DataImport.Abstractions;
using AlveTro.DataImport.Models;
using AlveTro.DataImport.Models.FileImport;

namespace AlveTro.DataImport.Services;

/// <summary>
/// Orchestrates header resolution, validation, materialization, and SQL bulk insert
/// using a file-import definition (declarative column mapping).
/// </summary>
public interface IFileImportService
{
    /// <summary>
    /// Status and progress callbacks are optional; cancellation stops the import.
    /// </summary>
    Task<FileImportResult> ImportFileAsync(
        FileImportDefinition definition,
        string fileName,
        Action<string>? onStatus = null,
        Action<SetSplashScreenProgressEventArgs>? onProgress = null,
        CancellationToken cancellationToken = default);
}
