/*
 * Adapts ISyrelinJDAFileImportService to ISyrelinImportService by reshaping the splash-screen
 * callbacks and the import result.
 */
using AlveTro.Common;
using AlveTro.DataImport.Abstractions;
using AlveTro.DataImport.Models;
using AlveTro.DataImport.Services;

namespace AlveTro.Services.Adapters;

/// <summary>
/// Adapter that wraps the main ISyrelinJDAFileImportService to implement ISyrelinImportService.
/// </summary>
public class SyrelinImportServiceAdapter(ISyrelinJDAFileImportService syrelinService) : ISyrelinImportService
{
    public void Initialize(
        Action<object?, bool> showSplashScreen,
        Action<object?, SetSplashScreenProgressEventArgs> setSplashScreenProgress,
        Action<object?, string> setSplashScreenState,
        Action<object?, string>? setTimeMessage = null)
    {
        // Each two-argument callback is wrapped so the service calls it with null as the first
        // argument. showSplashScreen always receives true, and a missing setTimeMessage is passed
        // on as null.
        syrelinService.Initialize(
            () => showSplashScreen(null, true),
            (args) => setSplashScreenProgress(null, args),
            (msg) => setSplashScreenState(null, msg),
            setTimeMessage != null ? (msg) => setTimeMessage(null, msg) : null);
    }
    
    public async Task<SyrelinImportResult> ImportFileAsync(string filePath)
    {
        // The fixed values 25000 and 4 and a default last argument are passed. Only Success,
        // RecordsProcessed and Exception are copied into the returned result.
        var result = await syrelinService.ImportFileAsync(filePath, 25000, 4, default);
        return new SyrelinImportResult
        {
            Success = result.Success,
            RecordsProcessed = result.RecordsProcessed,
            Exception = result.Exception
        };
    }
}
