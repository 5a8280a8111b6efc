using System.Threading.Tasks;
using AlveTro.Common.Models;

namespace AlveTro.Services;

/// <summary>
/// Analyzes backup files to determine their format version and extract metadata.
/// </summary>
public interface IBackupFormatDetector
{
    /// <summary>
    /// Analyzes a backup file and returns format information.
    /// </summary>
    Task<BackupFileAnalysisResult> AnalyzeBackupFileAsync(string filePath);

    /// <summary>
    /// Cleans up temporary files created during analysis.
    /// </summary>
    void CleanupTempFiles(BackupFileAnalysisResult result);
}
