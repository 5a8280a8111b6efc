using System.IO.Compression;
using System.IO;

namespace AlveTro.ViewModels;

/// <summary>
/// Gathers the transcripts that installation scripts write (InstallationScriptsViewModel: one
/// "&lt;script&gt;_yyyyMMdd_HHmmss.log" per run in %TEMP%\AlveTro\InstallationScripts\Logs) so an
/// issue submission can attach them as one ZIP.
/// </summary>
public static class ScriptLogCollector
{
    public static readonly string LogFolder = Path.Combine(Path.GetTempPath(), "AlveTro", "InstallationScripts", "Logs");

    /// <summary>
    /// The .log files of runs started on <paramref name="date"/> (by the name's date stamp, or by the
    /// file's last write for a log without one), oldest first. No folder gives an empty list.
    /// </summary>
    public static List<string> CollectLogFilesForDate(DateTime date)
    {
        if (!Directory.Exists(LogFolder))
            return [];

        string stamp = $"_{date:yyyyMMdd}_";
        return Directory.GetFiles(LogFolder, "*.log")
            .Where(f => Path.GetFileName(f).Contains(stamp, StringComparison.Ordinal)
                        || File.GetLastWriteTime(f).Date == date.Date)
            .OrderBy(File.GetLastWriteTime)
            .ToList();
    }

    /// <summary>
    /// Writes the files into a new ZIP at <paramref name="zipPath"/> (replacing any file there) and
    /// returns how many were added. A transcript still open by its PowerShell window is read shared;
    /// a file that cannot be read is left out.
    /// </summary>
    public static int CreateZipArchive(string zipPath, IEnumerable<string> files)
    {
        int added = 0;
        using var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        foreach (var file in files.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                using var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                var entry = archive.CreateEntry(Path.GetFileName(file), CompressionLevel.Optimal);
                using var target = entry.Open();
                source.CopyTo(target);
                added++;
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        return added;
    }
}
