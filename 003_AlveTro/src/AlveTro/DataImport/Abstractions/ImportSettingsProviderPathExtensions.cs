using AlveTro.Common.Enums;
using AlveTro.Common.Helper;

namespace AlveTro.DataImport.Abstractions;

/// <summary>
/// Small helpers that resolve container paths from the import settings in one place.
/// </summary>
public static class ImportSettingsProviderPathExtensions
{
    /// <summary>
    /// A missing setting is passed on as an empty string, leaving the fallback to
    /// ResolveRootFolder.
    /// </summary>
    public static string GetAlveTroFolder(this IImportSettingsProvider settings) =>
        AlveTroPaths.ResolveRootFolder(
            settings.GetValue<string>(ApplicationSettingKey.AlveTroDataFolderContainer, string.Empty));

    /// <summary>
    /// The import path is resolved relative to the AlveTro root folder when the setting does
    /// not give a full one.
    /// </summary>
    public static string GetDefaultImportPath(this IImportSettingsProvider settings) =>
        AlveTroPaths.ResolveImportExportFolder(
            settings.GetValue<string>(ApplicationSettingKey.DefaultImportPath, string.Empty),
            settings.GetAlveTroFolder());
}
