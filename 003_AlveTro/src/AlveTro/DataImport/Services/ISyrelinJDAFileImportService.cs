/*
 * Syrelin JDA imports: UI callbacks through Initialize, a file import in batches across threads
 * with cancellation, and a group-table build.
 */
using System.Threading;
using System.Threading.Tasks;
using AlveTro.Common;
using System;

namespace AlveTro.DataImport.Services;

public interface ISyrelinJDAFileImportService
{
    Task<bool> BuildSyrelinJDAGroupTablesAsync();
    void Initialize(Action showSplashScreen, Action<SetSplashScreenProgressEventArgs> setSplashScreenProgress, Action<string> setSplashScreenState, Action<string>? setTimeMessage = null);
    /// <summary>
    /// Defaults are a batch size of 25000 and 4 threads.
    /// </summary>
    Task<SyrelinJDAImportResult> ImportFileAsync(string filePath, int batchSize = 25000, int numberOfThreads = 4, CancellationToken cancellationToken = default);
}
