using AlveTro.Common;
using AlveTro.DataImport.Models;
using System;
using System.Threading.Tasks;

namespace AlveTro.DataImport.Abstractions;

/// <summary>
/// Unified service interface for Syrelin import operations.
/// </summary>
public interface ISyrelinImportService
{
    /// <summary>
    /// Initialize the service with UI callbacks for splash screen updates.
    /// </summary>
    void Initialize(
        Action<object, bool> showSplashScreen,
        Action<object, SetSplashScreenProgressEventArgs> setSplashScreenProgress,
        Action<object, string> setSplashScreenState,
        Action<object, string>? setTimeMessage = null);

    /// <summary>
    /// Run Initialize first so splash updates have callbacks to report to.
    /// </summary>
    Task<SyrelinImportResult> ImportFileAsync(string filePath);
}
