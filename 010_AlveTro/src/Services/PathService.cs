/*
 * Resolves, and creates when missing, the folders the application uses: the executable's folder,
 * an ImportFileLayouts folder next to it, and a tree under the common application data folder of
 * the form LorraBex\<application>. Lazy fields work out each fixed path once, on first use, and
 * create its directory at that moment, so constructing the service touches no disk. The LorraBex
 * paths build outward from the common application data path, so asking for a deep folder also
 * creates its parents. Application and sub-folder paths are recomputed on every call, while home
 * and Downloads paths come from environment variables or the registry depending on the platform.
 */
using AlveTro.Common.Enums;
using Microsoft.Win32;
using System.IO;
using System.Reflection;

namespace AlveTro.Services;

public class PathService : IPathService
{
    private readonly Lazy<string> _alveTroExeFilePath;
    private readonly Lazy<string> _alveTroExeDirectory;
    private readonly Lazy<string> _pathToImportFileLayouts;
    private readonly Lazy<string> _commonApplicationDataPath;
    private readonly Lazy<string> _commonLorraBexPath;
    private readonly Lazy<string> _commonLorraBexAlveTroPath;

    public PathService()
    {
        // Uses the location of the assembly that contains PathService.
        _alveTroExeFilePath = new Lazy<string>(() => Assembly.GetExecutingAssembly().Location);
        _alveTroExeDirectory = new Lazy<string>(() => Path.GetDirectoryName(_alveTroExeFilePath.Value)!);
        _pathToImportFileLayouts = new Lazy<string>(() =>
        {
            // This folder is created beside the executable the first time PathToImportFileLayouts
            // is read, which throws if it is missing and that folder is not writable.
            var path = Path.Combine(_alveTroExeDirectory.Value, "ImportFileLayouts");
            EnsurePathExists(path);
            return path;
        });
        _commonApplicationDataPath = new Lazy<string>(() =>
        {
            var path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            EnsurePathExists(path);
            return path;
        });
        _commonLorraBexPath = new Lazy<string>(() =>
        {
            // Built from _commonApplicationDataPath, so the first read here also ensures the root
            // folder.
            var path = Path.Combine(_commonApplicationDataPath.Value, "LorraBex");
            EnsurePathExists(path);
            return path;
        });
        _commonLorraBexAlveTroPath = new Lazy<string>(() =>
        {
            // This calls through the public method, so the AlveTro folder, its parent LorraBex
            // folder and the ProgramData root are all created in that order.
            var path = GetCommonApplicationDataLorraBexApplicationPath(LorraBexApplicationType.AlveTro);
            EnsurePathExists(path);
            return path;
        });
    }

    public string AlveTroExeFilePath => _alveTroExeFilePath.Value;
    public string AlveTroExeDirectory => _alveTroExeDirectory.Value;
    public string PathToImportFileLayouts => _pathToImportFileLayouts.Value;

    /// <summary>
    /// Any platform other than Unix is treated as Windows and gets HOMEDRIVE followed by HOMEPATH;
    /// on Unix a missing HOME gives an empty string.
    /// </summary>
    public string GetHomePath()
    {
        // Check OS platform.
        if (Environment.OSVersion.Platform != PlatformID.Unix)
        {
            // Windows.
            return Environment.ExpandEnvironmentVariables("%HOMEDRIVE%%HOMEPATH%");
        }
        else
        {
            // Unix.
            return Environment.GetEnvironmentVariable("HOME") ?? string.Empty;
        }
    }

    /// <summary>
    /// On Windows the path is read from the current user's Shell Folders key, using the value named
    /// by the GUID; a missing key or value gives an empty string.
    /// </summary>
    public string GetDownloadsFolderPath()
    {
        // Check OS platform.
        if (Environment.OSVersion.Platform == PlatformID.Unix)
        {
            // On Unix the folder is always HOME\Downloads, so an empty HOME gives the relative
            // path "Downloads".
            return Path.Combine(GetHomePath(), "Downloads");
        }

        // Windows.
        return Convert.ToString(Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders", "{374DE290-123F-4565-9164-39C4925E467B}", String.Empty)) ?? string.Empty;

    }

    /// <summary>Returns the full path to a config file inside LorraBex\AlveTro in ProgramData,
    /// e.g. GetConfigFilePath("LicensingAgent.json") → C:\ProgramData\LorraBex\AlveTro\LicensingAgent.json</summary>
    public string GetConfigFilePath(string fileName)
        => Path.Combine(_commonLorraBexAlveTroPath.Value, fileName);

    public string GetCommonApplicationDataPath() => _commonApplicationDataPath.Value;

    public string GetCommonApplicationDataLorraBexPath() => _commonLorraBexPath.Value;

    /// <summary>
    /// Not cached: each call joins the enum name to the LorraBex path and checks the folder again,
    /// e.g. ETL gives ...\LorraBex\ETL.
    /// </summary>
    public string GetCommonApplicationDataLorraBexApplicationPath(LorraBexApplicationType lorraBexApplicationType = LorraBexApplicationType.AlveTro)
    {
        var path = Path.Combine(GetCommonApplicationDataLorraBexPath(), lorraBexApplicationType.ToString());
        EnsurePathExists(path);
        return path;
    }

    /// <summary>
    /// With the default argument this gives ...\LorraBex\AlveTro\Logs, created if missing.
    /// </summary>
    public string GetCommonApplicationDataLorraBexApplicationLogPath(LorraBexApplicationType lorraBexApplicationType = LorraBexApplicationType.AlveTro)
        => GetCommonApplicationDataLorraBexApplicationSubPath(lorraBexApplicationType, "Logs");

    /// <summary>
    /// subPath is placed under Logs, e.g. "Import" gives ...\AlveTro\Logs\Import.
    /// </summary>
    public string GetCommonApplicationDataLorraBexApplicationLogSubPath(LorraBexApplicationType lorraBexApplicationType, string subPath)
        => GetCommonApplicationDataLorraBexApplicationSubPath(lorraBexApplicationType, Path.Combine("Logs", subPath));

    /// <summary>
    /// Every level from the common application data folder down to the sub-folder exists when this
    /// returns.
    /// </summary>
    public string GetCommonApplicationDataLorraBexApplicationSubPath(LorraBexApplicationType lorraBexApplicationType, string subPath)
    {
        var path = Path.Combine(GetCommonApplicationDataLorraBexApplicationPath(lorraBexApplicationType), subPath);
        EnsurePathExists(path);
        return path;
    }

    public string GetExtractorScheduleFileName()
    {
        // The type has no effect here because baseFileName is given; the result is
        // ExtractorSchedule.json in the ETL folder.
        return GetExtractorSettingsTypeFileName(typeof(object), "ExtractorSchedule");
    }

    public string GetExtractorSettingsTypeFileName(Type type, string? baseFileName = null)
    {
        // A leading 'I' is dropped, e.g. "IImportSettings" becomes "ImportSettings.json", while
        // "IMapper" becomes "Mapper" and then "Mapper_Settings.json" because that name lacks
        // "settings".
        var name = type.Name.StartsWith('I') ? type.Name.Substring(1) : type.Name;
        // Settings files always go in the ETL folder, whatever type is passed.
        var extractorSettingsApplicationFolder = GetCommonApplicationDataLorraBexApplicationPath(LorraBexApplicationType.ETL);
        string fileName;
        if (!string.IsNullOrEmpty(baseFileName))
            fileName = baseFileName + ".json";
        else 
            fileName = name.IndexOf("settings", StringComparison.OrdinalIgnoreCase) > -1 ? name + ".json" : name + "_Settings.json";

        var filePath = Path.Combine(extractorSettingsApplicationFolder, fileName);
        // This creates the file's own directory, which differs from the ETL folder only when
        // baseFileName includes a sub-folder.
        EnsureDirectoryExists(filePath);
        return filePath;
    }

    public void EnsureDirectoryExists(string filePath)
    {
        var directory = Path.GetDirectoryName(filePath);
        // A bare file name has no directory part, so nothing is created.
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }

    private void EnsurePathExists(string path)
    {
        // CreateDirectory also creates any missing parent folders on the way.
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }
    }

}
