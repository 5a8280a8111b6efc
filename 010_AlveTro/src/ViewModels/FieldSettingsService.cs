/*
 * Builds and caches two per-field lists with one entry for each MainTableFieldTypeEnum value. One
 * holds field items made by the injected factory; the other holds display-name mappings that lay
 * user overrides over defaults. Both read the user overrides, which are loaded lazily from the
 * VIEWMANAGER/NAMEMAPPINGS/USER config entry and then cached. The reset methods and
 * RefreshFieldMappingsAsync null these caches, so the next property read rebuilds them. Lookups by
 * enum or by name fall back to a mapping whose three texts all equal the field name.
 */
namespace AlveTro.ViewModels;

using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Helper.Views;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;

/// <summary>
/// The <see cref="FieldSettingsService"/> class is used to manage field mappings and metadata.
/// </summary>
public class FieldSettingsService : IFieldSettingsService
{
    private readonly ILogger<FieldSettingsService> logger;

    private readonly IGlobalFileConfigService globalFileConfigService;

    /// <summary>
    /// Called with the field type and the user's long and short texts, which are empty when no
    /// override exists, to build each IFieldItem.
    /// </summary>
    private readonly FieldItemFactoryDelegate fieldItemFactoryDelegate;

    private readonly ApplicationSettingsService applicationSettingsService;

    /// <summary>
    /// Cache of the stored user overrides; an empty list counts as not loaded and is read again on
    /// the next access.
    /// </summary>
    private List<FieldNameMapping> userFieldNameMappings;

    /// <summary>
    /// Built on demand by FieldItemList; null means it is rebuilt on the next read.
    /// </summary>
    private List<IFieldItem> fieldItemlist;

    /// <summary>
    /// Built on demand by FieldNameMappingList; null means it is rebuilt on the next read.
    /// </summary>
    private List<FieldNameMapping> fieldNameMappingList;

    /// <summary>
    /// Only stores dependencies; no configuration is read until a list property is first accessed.
    /// </summary>
    public FieldSettingsService(ILogger<FieldSettingsService> logger, IGlobalFileConfigService globalFileConfigService, FieldItemFactoryDelegate fieldItemFactoryDelegate, ApplicationSettingsService applicationSettingsService)
    {
        this.logger = logger;
        this.globalFileConfigService = globalFileConfigService;
        this.fieldItemFactoryDelegate = fieldItemFactoryDelegate;
        this.applicationSettingsService = applicationSettingsService;
    }

    /// <summary>
    /// Refreshes field mappings after database connection configuration changes.
    /// This should be called after the user changes their connection string in Preferences.
    /// </summary>
    /// <returns>A task representing the asynchronous operation.</returns>
    public async Task RefreshFieldMappingsAsync()
    {
        // The caches are cleared before the await, so they are already empty even if
        // EnsureInitializedAsync throws; the error is logged and rethrown.
        try
        {
            this.logger.LogInformation("Refreshing field mappings after database connection change");

            // Clear all cached data
            this.userFieldNameMappings = null;
            this.fieldNameMappingList = null;
            // Nothing is rebuilt here; the next read of FieldItemList or FieldNameMappingList
            // rebuilds against the initialized settings.
            this.fieldItemlist = null;

            // Ensure ApplicationSettingsService is initialized
            await this.applicationSettingsService.EnsureInitializedAsync();

            this.logger.LogInformation("Field mappings refreshed successfully");
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "Error refreshing field mappings");
            throw;
        }
    }

    /// <inheritdoc/>
    public FieldNameMapping NameMapping(MainTableFieldTypeEnum mainTableFieldType)
    {
        // Reading the property builds the list on first use.
        if (this.FieldNameMappingList != null)
        {
            var mapping = this.FieldNameMappingList.Where(x => x.MainTableFieldType == mainTableFieldType).FirstOrDefault();

            if (mapping != null)
            {
                return mapping;
            }
        }

        // Fallback when no entry matches: FieldName, DisplayText and DisplayTextShort all equal
        // the enum member's name.
        return new FieldNameMapping
        {
            FieldName = mainTableFieldType.ToString(),
            DisplayText = mainTableFieldType.ToString(),
            DisplayTextShort = mainTableFieldType.ToString(),
        };
    }

    /// <inheritdoc/>
    public FieldNameMapping NameMapping(string fieldName)
    {
        // This Enum.TryParse overload is case-sensitive and also accepts numeric strings, parsing
        // them as the underlying value.
        var mainTableFieldTypeEnumParsed = Enum.TryParse(fieldName, out MainTableFieldTypeEnum mainTableFieldType);

        if (mainTableFieldTypeEnumParsed)
        {
            return this.NameMapping(mainTableFieldType);
        }

        // Names that are not enum members map to themselves in all three texts.
        return new FieldNameMapping
        {
            FieldName = fieldName,
            DisplayText = fieldName,
            DisplayTextShort = fieldName,
        };
    }

    /// <summary>
    /// Resets the User name override mapping list thay held onto by this instance.
    /// </summary>
    public void ResetNameMappingList()
    {
        // Only the display mapping cache is dropped; cached user overrides and field items stay,
        // so the rebuild uses the overrides already in memory.
        this.fieldNameMappingList = null;
    }

    /// <summary>
    /// Gets the user field name mappings which consist of non-default field names.
    /// </summary>
    private List<FieldNameMapping> UserFieldNameMappings
    {
        get
        {
            // Null and empty both trigger a reload, so with no stored overrides the config is read
            // again on every access.
            if (this.userFieldNameMappings == null || this.userFieldNameMappings.Count == 0)
            {
                // A missing item or a null Value becomes an empty list.
                this.userFieldNameMappings = this.globalFileConfigService.GetGlobalFileConfigItemPlusJson<List<FieldNameMapping>>("VIEWMANAGER", "NAMEMAPPINGS", "USER", 30)?.Value ?? new List<FieldNameMapping>();
            }

            return this.userFieldNameMappings;
        }
    }

    /// <inheritdoc/>
    public List<IFieldItem> FieldItemList
    {
        get
        {
            if (this.fieldItemlist == null)
            {
                this.fieldItemlist = new List<IFieldItem>();
                // Adds one item per enum value, in the order Enum.GetValues returns them.
                foreach (var mainTableFieldType in Enum.GetValues<MainTableFieldTypeEnum>())
                {
                    // Overrides are matched by MainTableFieldType; if duplicates are stored, the
                    // first one is used.
                    var fieldNameMapping = this.UserFieldNameMappings.Where(x => x.MainTableFieldType == mainTableFieldType).FirstOrDefault();
                    if (fieldNameMapping != null)
                    {
                        // Null override texts become empty strings before the factory sees them.
                        var fieldItem = this.fieldItemFactoryDelegate(mainTableFieldType, fieldNameMapping.DisplayText ?? string.Empty, fieldNameMapping.DisplayTextShort ?? string.Empty);
                        this.fieldItemlist.Add(fieldItem);
                    }
                    else
                    {
                        var fieldItem = this.fieldItemFactoryDelegate(mainTableFieldType, string.Empty, string.Empty);
                        this.fieldItemlist.Add(fieldItem);
                    }
                }
            }

            return this.fieldItemlist;
        }
    }

    /// <inheritdoc/>
    public bool ResetFieldItemList()
    {
        this.userFieldNameMappings = null;
        this.fieldNameMappingList = null;
        this.fieldItemlist = null;
        // All three caches are dropped so stored overrides are read again; reading FieldItemList
        // rebuilds at once, and the result is true when at least one item is built.
        return this.FieldItemList.Count > 0;
    }

    /// <inheritdoc/>
    public List<FieldNameMapping> FieldNameMappingList
    {
        get
        {
            if (this.fieldNameMappingList == null)
            {
                this.fieldNameMappingList = new List<FieldNameMapping>();
                foreach (var mainTableFieldType in Enum.GetValues<MainTableFieldTypeEnum>())
                {
                    // Each entry starts from the helper's default for the type, then takes the
                    // Counterpoint labels, then user overrides, so later steps win.
                    var defaultfieldNameMapping = FieldDefaultHelper.DefaultFieldMapping(mainTableFieldType, this.applicationSettingsService);
                    var fieldNameMapping = this.UserFieldNameMappings.Where(x => x.MainTableFieldType == mainTableFieldType).FirstOrDefault();

                    // For Counterpoint, three price fields get fixed labels in place of the
                    // defaults; CompanyPrice_ChangeDate keeps its default short text.
                    if (this.applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Counterpoint)
                    {
                        // 53 = CompanyPrice_ChangeDate
                        // 54 = CompanyPrice_Last
                        // 179= CompanyPrice_EffectiveDate
                        if (mainTableFieldType == (MainTableFieldTypeEnum.CompanyPrice_Last))
                        {
                            defaultfieldNameMapping.DisplayText = "Last Sybefen $ Change";
                            defaultfieldNameMapping.DisplayTextShort = "LastSybefen$Chg";
                        }
                        else if (mainTableFieldType == (MainTableFieldTypeEnum.CompanyPrice_ChangeDate))
                        {
                            defaultfieldNameMapping.DisplayText = "Mi9 $ Change Date";
                        }
                        else if (mainTableFieldType == (MainTableFieldTypeEnum.CompanyPrice_EffectiveDate))
                        {
                            defaultfieldNameMapping.DisplayText = "Mi9 $ Effective Date";
                            defaultfieldNameMapping.DisplayTextShort = "Mi9$EffDate";
                        }
                    }

                    if (fieldNameMapping != null)
                    {
                        // Each user text replaces the default only when non-empty, so an override
                        // with only a short text keeps the default long text.
                        if (!string.IsNullOrEmpty(fieldNameMapping.DisplayText))
                        {
                            defaultfieldNameMapping.DisplayText = fieldNameMapping.DisplayText;
                        }

                        if (!string.IsNullOrEmpty(fieldNameMapping.DisplayTextShort))
                        {
                            defaultfieldNameMapping.DisplayTextShort = fieldNameMapping.DisplayTextShort;
                        }
                    }

                    // add the item
                    this.fieldNameMappingList.Add(defaultfieldNameMapping);
                }
            }

            return this.fieldNameMappingList;
        }
    }

    /// <inheritdoc/>
    public string GetReverseMappingLongName(string longMapName)
    {
        // Reverse lookup: the first mapping whose DisplayText matches the input, ignoring case,
        // yields its FieldName; unknown or empty input is returned unchanged.
        if (this.FieldNameMappingList != null && !string.IsNullOrEmpty(longMapName))
        {
            var mapping = this.FieldNameMappingList
                .FirstOrDefault(x => x.DisplayText
                    .Equals(longMapName, StringComparison.OrdinalIgnoreCase));

            if (mapping != null)
            {
                return mapping.FieldName;
            }
        }

        return longMapName;
    }

    /// <summary>
    /// Adds a custom field name mapping for <see cref="FieldNameMapping"/> list.
    /// </summary>
    /// <param name="fieldNameMapping">The <see cref="FieldNameMapping"/> being added.</param>
    /// <returns>The <see cref="FieldNameMapping"/> object.</returns>
    public FieldNameMapping AddCustomFieldNameMapping(FieldNameMapping fieldNameMapping)
    {
        // User field mapping are going to be saved using a GlobalFileConfig JSON File
        var mappingList = this.UserFieldNameMappings;

        // Existing user entries are matched by FieldName with an ordinal, case-sensitive
        // comparison, unlike the type-based lookups above.
        var existingMapping = mappingList.Where(x => x.FieldName == fieldNameMapping.FieldName).FirstOrDefault();
        if (existingMapping == null)
        {
            // Changes the cached override list itself; field items and display mappings that were
            // already built are not rebuilt here.
            mappingList.Add(fieldNameMapping);
        }
        else
        {
            existingMapping.DisplayText = fieldNameMapping.DisplayText;
            existingMapping.DisplayTextShort = fieldNameMapping.DisplayTextShort;
        }

        // Writes the whole override list back, replacing the stored entry.
        this.globalFileConfigService.SetJsonValue("VIEWMANAGER", "NAMEMAPPINGS", "USER", mappingList);
        // Returns the argument, not the existing entry it may have updated.
        return fieldNameMapping;
    }
}
