using System.IO;

namespace AlveTro.Services.ErrorReporting;

/// <summary>
/// One log source to attach to a support request: the on-disk file to read and
/// the name to write it under in the zip.
/// </summary>
public sealed record SupportLogFile(FileInfo File, string EntryName);

/// <summary>
/// Pure log-file discovery and copying for the support log bundle. Stateless and
/// free of UI dependencies, and unit-testable against temp directories.
/// </summary>
public static class SupportLogFiles
{
    /// <summary>
    /// Velopack's known log locations, in precedence order: the app log and its
    /// rolled-over predecessor under local application data, then the two logs
    /// in the temp folder.
    /// </summary>
    public static IReadOnlyList<(string Path, string EntryName)> DefaultVelopackLogs
    {
        get
        {
            string appDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AlveTro");
            string tempFolder = Path.GetTempPath();

            // The entry names for the temp-folder logs are prefixed so they do not collide in the
            // zip with the same-named app-data log.
            return
            [
                (Path.Combine(appDataFolder, "velopack.log"), "velopack.log"),
                (Path.Combine(appDataFolder, "velopack.log.old"), "velopack.log.old"),
                (Path.Combine(tempFolder, "velopack_AlveTro.log"), "temp_velopack_AlveTro.log"),
                (Path.Combine(tempFolder, "velopack.log"), "temp_velopack.log"),
            ];
        }
    }


    /// <summary>
    /// Discovers the bundle's log sources. Application logs are capped at the
    /// most recently written <c>AlveTro-*.log</c> file.
    /// Velopack logs are included only when present and non-empty.
    /// </summary>
    public static List<SupportLogFile> Collect(
        string appLogDirectory,
        IEnumerable<(string Path, string EntryName)> velopackLogs)
    {
        List<SupportLogFile> results = [];

        if (Directory.Exists(appLogDirectory))
        {
            // Only the newest file by last write time is taken. Ties resolve in whatever order
            // GetFiles returns.
            FileInfo? mostRecentAppLog = Directory
                .GetFiles(appLogDirectory, "AlveTro-*.log")
                .Select(f => new FileInfo(f))
                .OrderByDescending(f => f.LastWriteTime)
                .FirstOrDefault();

            if (mostRecentAppLog is not null)
            {
                results.Add(new SupportLogFile(mostRecentAppLog, mostRecentAppLog.Name));
            }
        }

        foreach ((string path, string entryName) in velopackLogs)
        {
            FileInfo file = new(path);
            // Missing and zero-length files are skipped, so an empty updater log adds no entry.
            if (file.Exists && file.Length > 0)
            {
                results.Add(new SupportLogFile(file, entryName));
            }
        }

        return results;
    }

    /// <summary>
    /// Copies a log file that the logging framework may still hold open, opening
    /// it with full read/write/delete sharing so the copy does not fail on a
    /// file another writer still has open.
    /// </summary>
    public static void CopyShared(string source, string destination)
    {
        using FileStream input = new(
            source,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);

        using FileStream output = new(destination, FileMode.Create, FileAccess.Write, FileShare.None);
        // An existing destination file is overwritten.
        input.CopyTo(output);
    }
}
