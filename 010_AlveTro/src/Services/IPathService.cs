using AlveTro.Common.Enums;

namespace AlveTro.Services;

/// <summary>
/// Builds the folder and file paths used by the application.
/// </summary>
public interface IPathService
{
    string GetHomePath();
    string GetDownloadsFolderPath();
    string GetCommonApplicationDataPath();
    string GetCommonApplicationDataLorraBexPath();
    string GetConfigFilePath(string fileName);
    /// <summary>
    /// Without an argument, these four path methods resolve for AlveTro. The two sub-path
    /// variants require the application type to be given.
    /// </summary>
    string GetCommonApplicationDataLorraBexApplicationPath(
        LorraBexApplicationType lorraBexApplicationType = LorraBexApplicationType.AlveTro);
    string GetCommonApplicationDataLorraBexApplicationLogPath(
        LorraBexApplicationType lorraBexApplicationType = LorraBexApplicationType.AlveTro);
    string GetCommonApplicationDataLorraBexApplicationLogSubPath(
        LorraBexApplicationType lorraBexApplicationType, string subPath);
    string GetCommonApplicationDataLorraBexApplicationSubPath(
        LorraBexApplicationType lorraBexApplicationType, string subPath);
    string GetExtractorScheduleFileName();
    /// <summary>
    /// When baseFileName is null, the file name depends on the settings type only.
    /// </summary>
    string GetExtractorSettingsTypeFileName(System.Type type, string? baseFileName = null);
    /// <summary>
    /// Takes a file path, not a folder path, so the folder to create is taken from the path.
    /// </summary>
    void EnsureDirectoryExists(string filePath);

    /// <summary>
    /// Executable path of the currently running process (e.g.
    /// C:\Users\...\Documents\AlveTroDEV\net10.0-windows\AlveTro.exe).
    /// Null if the path cannot be determined (e.g. unpackaged / sandboxed host).
    /// </summary>
    string? AlveTroExeFilePath { get; }

    /// <summary>
    /// The folder containing the running executable. Null if AlveTroExeFilePath is null.
    /// </summary>
    string? AlveTroExeDirectory { get; }

    /// <summary>
    /// Folder where Import File Layout configuration files (XML/JSON layouts) live.
    /// Derived from the .exe location as "&lt;exe dir&gt;\AlveTroPricingAndMarginControl\ImportFileLayouts" in the C:\Program Files path case.
    /// </summary>
    string? PathToImportFileLayouts { get; }
}
