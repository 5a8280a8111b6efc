/*
 * Converts a version-2 backup into the version-3 model. Top-level fields are carried across
 * directly, with null pricing strategies and application settings replaced by empty lists. The
 * flat BackupViews list is then split by section and name into selection-box views, column views,
 * custom field names and custom sort orders. Store match-ups are pulled out of the global file
 * configs, which are also passed through whole.
 */
using AlveTro.Common.Models;
using Newtonsoft.Json;

namespace AlveTro.Services;

public static class V2ToV3Mapper
{
    /// <summary>
    /// Views are matched case-insensitively. FIELDVIEW entries form one selection-box view per
    /// Name. Column views group SETTINGS/VIEWS entries by Key and other VIEWMANAGER entries (except
    /// NAMEMAPPINGS) by Name, so a SETTINGS/VIEWS entry keyed "Default" and a VIEWMANAGER entry
    /// named "Default" land in the same view.
    /// </summary>
    public static BackupDataModelV3 MapToV3(BackupDataModelV2 v2)
    {
        var v3 = new BackupDataModelV3
        {
            FormatVersion = 3,
            CreateDate = v2.CreateDate,
            CreatedOnComputerName = v2.CreatedOnComputerName,
            VendorName = v2.VendorName,
            StoreNumber = v2.StoreNumber,
            StoreName = v2.StoreName,
            ApplicationVersion = v2.ApplicationVersion,
            PricingStrategies = v2.BackupPricingStrategies ?? new(),
            ApplicationSettings = v2.BackupApplicationSettings ?? new(),
            StoreGroups = v2.BackupStoreGroups,
            DatabaseConnections = v2.BackupDatabaseConnections,
            GlobalFileConfigs = v2.BackupGlobalFileConfigs
        };

        // Categorize BackupViews entries
        if (v2.BackupViews is { Count: > 0 })
        {
            // FIELDVIEW entries → SelectionBoxViews
            v3.SelectionBoxViews = v2.BackupViews
                .Where(x => x.Section.Equals("FIELDVIEW", StringComparison.OrdinalIgnoreCase))
                .GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .Select(g => new BackupSelectionBoxView
                {
                    ViewName = g.Key,
                    Entries = g.ToList()
                })
                .ToList();

            // SETTINGS/Views + VIEWMANAGER entries → ColumnViews
            v3.ColumnViews = v2.BackupViews
                .Where(x => (x.Section.Equals("SETTINGS", StringComparison.OrdinalIgnoreCase) && x.Name.Equals("VIEWS", StringComparison.OrdinalIgnoreCase))
                         || (x.Section.Equals("VIEWMANAGER", StringComparison.OrdinalIgnoreCase) && !x.Name.Equals("NAMEMAPPINGS", StringComparison.OrdinalIgnoreCase)))
                .GroupBy(x => x.Name.Equals("VIEWS", StringComparison.OrdinalIgnoreCase) ? x.Key : x.Name,
                         StringComparer.OrdinalIgnoreCase)
                .Select(g => new BackupColumnView
                {
                    ViewName = g.Key, // VIEWS key = view name, other = name
                    Entries = g.ToList()
                })
                .ToList();

            // NameMappings → CustomFieldNames
            var nameMapping = v2.BackupViews
                .FirstOrDefault(x => x.Section.Equals("VIEWMANAGER", StringComparison.OrdinalIgnoreCase)
                                  && x.Name.Equals("NAMEMAPPINGS", StringComparison.OrdinalIgnoreCase)
                                  && x.Key.Equals("USER", StringComparison.OrdinalIgnoreCase));

            // A missing mapping or an empty value leaves CustomFieldNames untouched; JSON that
            // fails to parse is swallowed the same way, and a null parse result becomes an empty
            // list.
            if (nameMapping != null && !string.IsNullOrEmpty(nameMapping.Value))
            {
                try
                {
                    v3.CustomFieldNames = JsonConvert.DeserializeObject<List<BackupCustomFieldName>>(nameMapping.Value) ?? new();
                }
                catch { }
            }

            // PresetSortSequence → CustomSortOrders
            foreach (var seq in v2.BackupViews.Where(x => x.Key?.StartsWith("PresetSortSequence", StringComparison.OrdinalIgnoreCase) == true))
            {
                // Removing the prefix leaves the index, so key "PresetSortSequence3" gives "3" and
                // PresetIndex 3.
                var indexStr = seq.Key.Replace("PresetSortSequence", "");
                // Keys whose remainder is not an integer, or entries with an empty value, add no
                // sort order.
                if (int.TryParse(indexStr, out int idx) && !string.IsNullOrEmpty(seq.Value))
                {
                    v3.CustomSortOrders.Add(new BackupCustomSortOrder { PresetIndex = idx, JsonValue = seq.Value });
                }
            }
        }

        // StoreMatchUp from GlobalFileConfigs
        if (v2.BackupGlobalFileConfigs is { Count: > 0 })
        {
            // Only SETTINGS/STOREMATCHUP rows become match-ups, each Key being the vendor store
            // number and its Value the POS store number, with null values stored as "".
            v3.StoreMatchUps = v2.BackupGlobalFileConfigs
                .Where(x => x.Section.Equals("SETTINGS", StringComparison.OrdinalIgnoreCase) && x.Name.Equals("STOREMATCHUP", StringComparison.OrdinalIgnoreCase))
                .Select(x => new BackupStoreMatchUp
                {
                    VendorStoreNumber = x.Key,
                    PosStoreNumber = x.Value ?? ""
                })
                .ToList();
        }

        return v3;
    }
}
