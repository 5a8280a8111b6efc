using AlveTro.Common.Models.DapperModels;

namespace AlveTro.DataImport.Helpers;

public static class GlobalFileConfigExtensions
{
    /// <summary>
    /// The whole setting as one line of text, "Section|Name|Key|Value" (a null part is empty), for
    /// matching a value anywhere in the setting.
    /// </summary>
    public static string AsString(this GlobalFileConfig config) =>
        $"{config.Section}|{config.Name}|{config.Key}|{config.Value}";
}
