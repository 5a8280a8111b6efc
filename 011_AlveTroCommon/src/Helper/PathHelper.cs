/*
 * Works out the folders the application keeps files in: the executable's folder, the import-layout
 * folder beside it, a shared tree under CommonApplicationData with one subfolder per application
 * type, a per-user fallback under LocalApplicationData, and the user's home and Downloads folders.
 * Most getters create the folder before returning it, so callers can write at once. Creation
 * errors are caught only in the writable-path, probe and cleanup methods. The lazily built paths
 * are computed once per process and then reused, and each application path is built on the shared
 * LorraBex root.
 */
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using Microsoft.Win32;
using System;
using System.IO;

namespace AlveTro.Common.Helper;

public static class PathHelper
{
    private static readonly Lazy<string?> _alveTroExeFilePath = new(() => Environment.ProcessPath);
    private static readonly Lazy<string?> _alveTroExeDirectory = new(() => Path.GetDirectoryName(_alveTroExeFilePath.Value));
    /// <summary>
    /// Built on first access only. A null executable directory makes the factory throw, and a Lazy
    /// in its default mode rethrows that same exception on every later read.
    /// </summary>
    private static readonly Lazy<string> _pathToImportFileLayouts = new(() =>
    {
        var importFileLayouts = Path.Combine(_alveTroExeDirectory.Value ?? throw new ArgumentNullException("path1"), "ImportFileLayouts");
        EnsurePathExists(importFileLayouts);
        return importFileLayouts;
    });
    private static readonly Lazy<string> _commonApplicationDataPath = new(() =>
    {
        var commonPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        EnsurePathExists(commonPath);
        return commonPath;
    });
    private static readonly Lazy<string> _commonLorraBexPath = new(() =>
    {
        var lorraBexPath = Path.Combine(GetCommonApplicationDataPath(), "LorraBex");
        EnsurePathExists(lorraBexPath);
        return lorraBexPath;
    });

    public static string? AlveTroExeFilePath => _alveTroExeFilePath.Value;
    public static string? AlveTroExeDirectory => _alveTroExeDirectory.Value;
    /// <summary>
    /// Age is measured against local time: with a timeSpan of 7 days, a file last written 8 days
    /// ago is deleted and one written 6 days ago is kept. A failure on one file is swallowed so the
    /// rest are still processed, and a failing directory listing ends the call silently.
    /// </summary>
    public static void DeleteFilesOlderThan(string rootPath, string searchPattern, SearchOption searchOption, TimeSpan timeSpan)
    {
        try
        {
            if (Directory.Exists(rootPath))
            {
                var files = Directory.GetFiles(rootPath, searchPattern, searchOption);
                foreach (var file in files)
                {
                    try
                    {
                        var fi = new FileInfo(file);
                        if (DateTime.Now.Subtract(fi.LastWriteTime) >= timeSpan)
                        {
                            file.TryDelete();
                        }
                    }
                    catch (Exception)
                    {
                        // ignored
                    }
                }
            }
        }
        catch (Exception)
        {
            // ignored
        }
    }
    public static string PathToImportFileLayouts => _pathToImportFileLayouts.Value;

    public static string? GetHomePath() => Environment.OSVersion.Platform == PlatformID.Unix
        ? Environment.GetEnvironmentVariable("HOME")
        : Environment.ExpandEnvironmentVariables("%HOMEDRIVE%%HOMEPATH%");

    public static string GetDownloadsFolderPath()
    {
        // On Windows the folder is read from the current user's Shell Folders registry key; a
        // missing key or value comes back as an empty string rather than null.
        return Environment.OSVersion.Platform == PlatformID.Unix
            ? Path.Combine(GetHomePath() ?? throw new ArgumentNullException("path1"), "Downloads")
            : Convert.ToString(Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders", "{374DE290-123F-4565-9164-39C4925E467B}",
                string.Empty)) ?? string.Empty;
    }

    public static string GetCommonApplicationDataPath() => _commonApplicationDataPath.Value;
    public static string GetCommonApplicationDataLorraBexPath() => _commonLorraBexPath.Value;

    public static string GetFenteBexqlConnectionsFileName()
    {
        return Path.Combine(GetCommonApplicationDataLorraBexApplicationPath(), "SqlConnections.json");
    }

    /// <summary>
    /// The enum member's name becomes the folder name, and the folder is checked and created on
    /// every call, not only the first.
    /// </summary>
    public static string GetCommonApplicationDataLorraBexApplicationPath(LorraBexApplicationType lorraBexApplicationType = LorraBexApplicationType.AlveTro)
    {
        var path = Path.Combine(GetCommonApplicationDataLorraBexPath(), lorraBexApplicationType.ToString());
        EnsurePathExists(path);
        return path;
    }

    public static string GetCommonApplicationDataLorraBexApplicationLogPath(LorraBexApplicationType lorraBexApplicationType = LorraBexApplicationType.AlveTro)
    {
        return GetCommonApplicationDataLorraBexApplicationSubPath(lorraBexApplicationType, "Logs");
    }

    public static string GetCommonApplicationDataLorraBexApplicationLogSubPath(LorraBexApplicationType lorraBexApplicationType, string subPath) =>
        GetCommonApplicationDataLorraBexApplicationSubPath(lorraBexApplicationType, Path.Combine("Logs", subPath));

    public static string GetCommonApplicationDataLorraBexApplicationSubPath(LorraBexApplicationType lorraBexApplicationType, string subPath)
    {
        var path = Path.Combine(GetCommonApplicationDataLorraBexApplicationPath(lorraBexApplicationType), subPath);
        EnsurePathExists(path);
        return path;
    }

    /// <summary>
    /// CreateDirectory also creates any missing parent folders; its exceptions propagate to the
    /// caller.
    /// </summary>
    private static void EnsurePathExists(string path)
    {
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }
    }

    /// <summary>
    /// Per-user writable location for this application — the fallback used when
    /// <see cref="GetCommonApplicationDataLorraBexApplicationSubPath"/> cannot be
    /// written (a standard user may be denied CommonApplicationData).
    /// </summary>
    public static string GetLocalApplicationDataLorraBexApplicationSubPath(LorraBexApplicationType lorraBexApplicationType, string subPath)
    {
        // Unlike the shared tree, this path does not go through the cached roots, so it still
        // works when CommonApplicationData cannot be created.
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LorraBex",
            lorraBexApplicationType.ToString(),
            subPath);
        EnsurePathExists(path);
        return path;
    }

    /// <summary>
    /// Resolves a per-application writable directory for <paramref name="subPath"/>: the
    /// shared CommonApplicationData location when this process can actually write there,
    /// otherwise a per-user path under LocalApplicationData.
    /// <paramref name="usedLocalAppDataFallback"/> is true in the latter case so callers can
    /// disclose it in their own log.
    /// </summary>
    public static string GetWritableApplicationDataSubPath(LorraBexApplicationType lorraBexApplicationType, string subPath, out bool usedLocalAppDataFallback)
    {
        // A failure to create the shared folder and a failed write probe both lead to the per-user
        // path.
        try
        {
            var commonPath = GetCommonApplicationDataLorraBexApplicationSubPath(lorraBexApplicationType, subPath);
            if (IsDirectoryWritable(commonPath))
            {
                usedLocalAppDataFallback = false;
                return commonPath;
            }
        }
        catch (Exception)
        {
            // CommonApplicationData itself could not be created/probed — fall through to the
            // per-user path, which does not depend on it.
        }

        usedLocalAppDataFallback = true;
        return GetLocalApplicationDataLorraBexApplicationSubPath(lorraBexApplicationType, subPath);
    }

    /// <summary>
    /// True when a file can actually be created in <paramref name="path"/> — the only
    /// reliable test for write access, since Directory.Exists does not prove
    /// CreateDirectory / file-write permission. Creates and immediately deletes a
    /// uniquely-named probe file.
    /// </summary>
    public static bool IsDirectoryWritable(string path)
    {
        try
        {
            EnsurePathExists(path);
            // A fresh GUID in the name keeps concurrent probes from colliding. CreateNew fails
            // rather than reuse an existing file, and DeleteOnClose removes the probe when the
            // stream is disposed at the end of the try block.
            var probe = Path.Combine(path, $".writeprobe-{Guid.NewGuid():N}.tmp");
            using var stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose);
            stream.WriteByte(0);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static string GetExtractorScheduleFileName()
    {
        // The type argument does not affect the result here, since a base file name is given: the
        // file is ExtractorSchedule.json in the AlveTroDataService folder.
        return GetExtractorSettingsTypeFileName(typeof(object), "ExtractorSchedule");
    }

    public static string GetExtractorSettingsTypeFileName(Type type, string? baseFileName = null)
    {
        // A leading 'I' is dropped, and "_Settings" is appended unless the name already contains
        // "settings": IFooSettings gives FooSettings.json, and IFoo gives Foo_Settings.json.
        var typeName = type.Name.StartsWith('I') ? type.Name[1..] : type.Name;
        var path = GetCommonApplicationDataLorraBexApplicationPath(LorraBexApplicationType.AlveTroDataService);
        var fileName = !string.IsNullOrEmpty(baseFileName)
            ? baseFileName + ".json"
            : typeName.IndexOf("settings", StringComparison.OrdinalIgnoreCase) > -1
                ? typeName + ".json"
                : typeName + "_Settings.json";
        var filePath = Path.Combine(path, fileName);
        // The application folder already exists from the call above; this matters when the base
        // file name itself contains a subfolder.
        EnsureDirectoryExists(filePath);
        return filePath;
    }

    public static void EnsureDirectoryExists(string filePath)
    {
        // GetDirectoryName returns null for a root path, which leads to the ArgumentNullException
        // below.
        var directory = Path.GetDirectoryName(filePath);
        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory ?? throw new ArgumentNullException("path"));
        }
    }
}
