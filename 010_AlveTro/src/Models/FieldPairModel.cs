/*
 * Loads named lists of field names from the database for the configured point-of-sale type, and
 * looks them up by key. The list starts empty, so GetFieldPairs finds nothing until LoadFieldPairs
 * has run; RefreshFieldPair simply reloads. Both methods log and swallow exceptions, so a failed
 * load leaves the list empty or partly filled, and lookups then return null.
 */
using AlveTro.Common.Services;
using Dapper.FastCrud;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;

namespace AlveTro.Models;

/// <summary>
/// One key together with the field names parsed from its pipe-separated stored value.
/// </summary>
public class FieldPair
{
    public List<string> fieldNames = new List<string>();
    public string keyName = string.Empty;
}

public class FieldPairModel
{
    #region fields and properties

    private readonly List<FieldPair> fieldPairList;
    private readonly ILogger<FieldPairModel> logger;
    private readonly DatabaseService databaseService;
    private readonly ApplicationSettingsService applicationSettingsService;

    #endregion fields and properties

    #region constructor

    public FieldPairModel(ILogger<FieldPairModel> logger, DatabaseService databaseService, ApplicationSettingsService applicationSettingsService)
    {
        this.applicationSettingsService = applicationSettingsService;
        this.databaseService = databaseService;
        this.logger = logger;
        fieldPairList = new List<FieldPair>();
    }

    #endregion constructor

    #region methods

    /// <summary>
    /// A linear scan that returns the first pair whose key matches exactly (ordinal,
    /// case-sensitive), or null when nothing matches.
    /// </summary>
    public FieldPair? GetFieldPairs(string inKeyName)
    {
        try
        {
            foreach (FieldPair fp in fieldPairList)
            {
                if (fp.keyName == inKeyName)
                {
                    return fp;
                }
            }

            return null;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, ex.Message);
            return null;
        }
    }

    /// <summary>
    /// This will load all keys/ field pairs
    /// </summary>
    public void LoadFieldPairs()
    {
        try
        {
            fieldPairList.Clear();
            // GENERIC and WHOLESALECLUB share the "Generic" name. Any other type uses its own
            // name, so a type named X reads rows named "FieldPair-X".
            string posType = applicationSettingsService.PointOfSaleSystemTypeName;
            if (applicationSettingsService.PointOfSaleSystemType == Common.Enums.PointOfSaleSystemTypeEnum.GENERIC || applicationSettingsService.PointOfSaleSystemType == Common.Enums.PointOfSaleSystemTypeEnum.WHOLESALECLUB)
            {
                posType = "Generic";
            }
            var fieldName = "FieldPair-" + posType;

            var fpSettings = databaseService.Find<GlobalFileConfig>(x => x.Where($"Section = 'MMConfig2' AND Name=@FieldName").WithParameters(new { FieldName = fieldName })).ToList();
            foreach (var setting in fpSettings)
            {
                FieldPair fp = new FieldPair();
                // A value of "A|B|C" gives three field names, and an empty value gives a single
                // empty name.
                string[] names = setting.Value.Split('|');
                fp.keyName = setting.Key;
                fp.fieldNames = names.ToList();
                fieldPairList.Add(fp);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, ex.Message);
        }
    }

    public void RefreshFieldPair()
    {
        LoadFieldPairs();
    }

    #endregion methods
}
