/*
 * Holds six "about" settings and converts them to and from two forms. One is a list of About
 * records looked up by setting name. The other is a single pipe-separated line in a fixed field
 * order. Any value not found stays an empty string.
 */
using System.Collections.Generic;
using System.Linq;
using AlveTro.Common.Models.DapperModels;

namespace AlveTro.Helper;

public class DatabaseAboutSettings
{
    public string LastRun { get; set; } = string.Empty;

    public string PCName { get; set; } = string.Empty;

    public string POSSystem_Name { get; set; } = string.Empty;

    public string PrimaryVendorName { get; set; } = string.Empty;

    public string StoreNumber { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    public DatabaseAboutSettings()
    {
    }
    public DatabaseAboutSettings(List<About> settings)
    {
        LastRun = settingValue(settings, "LastRun");
        PCName = settingValue(settings, "PCName");
        Version = settingValue(settings, "Version");
        POSSystem_Name = settingValue(settings, "POSSystem_Name");
        PrimaryVendorName = settingValue(settings, "PrimaryVendorName");
        StoreNumber = settingValue(settings, "StoreNumber");
    }

    /// <summary>
    /// The order is LastRun, PCName, Version, POSSystem_Name, PrimaryVendorName, StoreNumber. Any
    /// split that does not give exactly six parts leaves every field empty, as happens when a value
    /// contains '|'.
    /// </summary>
    public DatabaseAboutSettings(string settingsDescriptionPipeLine)
    {
        string[] parts = settingsDescriptionPipeLine.Split('|');
        if (parts.Length == 6)
        {
            LastRun = parts[0];
            PCName = parts[1];
            Version = parts[2];
            POSSystem_Name = parts[3];
            PrimaryVendorName = parts[4];
            StoreNumber = parts[5];
        }
    }

    /// <summary>
    /// Uses the same field order as the pipe-line constructor, so the output can be read back by
    /// it.
    /// </summary>
    public string SettingsDescriptionPipeLine
    {
        get
        {
            List<string> parts =
                [
                    LastRun,
                    PCName,
                    Version,
                    POSSystem_Name,
                    PrimaryVendorName,
                    StoreNumber
                ];

            return string.Join("|", parts);
        }
    }

    /// <summary>
    /// Uses the first record whose Setting matches the name exactly. If there is no match, it
    /// returns an empty string.
    /// </summary>
    private string settingValue(List<About> settings, string setting)
    {
        About? record = settings.Where(x => x.Setting == setting).FirstOrDefault();
        if (record is not null)
        {
            return record.Value;
        }

        return string.Empty;
    }
}
