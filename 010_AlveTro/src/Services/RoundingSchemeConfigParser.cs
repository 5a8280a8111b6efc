/*
 * Turns stored key/value configuration records into a rounding scheme's rule lists, and copies the
 * model into the data object that RoundingEngine reads. PopulateModelFromConfig handles the "E"
 * and "S" keys itself and turns every other record into a RoundingDefinition.
 * LoadRoundingDefinitionsIntoModel then groups those definitions by rule type, derives each rule's
 * upper bound from the next rule's start, and refills the model's lists. ToSchemeData snapshots
 * the model into RoundingSchemeData.
 */
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.Rounding;
using AlveTro.Helper;

namespace AlveTro.Services;

/// <summary>
/// Helper class for parsing rounding configuration into strongly-typed lists.
/// </summary>
public static class RoundingSchemeConfigParser
{
    /// <summary>
    /// Populates the in-memory rounding rule collections on <paramref name="model"/>
    /// from the stored configuration records.
    /// </summary>
    public static void PopulateModelFromConfig(
        RoundingSchemeModel model,
        IReadOnlyList<GlobalFileConfig> configRecords,
        decimal maximumRetailValue)
    {
        var roundingDefinitions = new List<RoundingDefinition>();

        // Records are read in the order given; for a repeated "E" key, the last value wins.
        foreach (var configRecord in configRecords)
        {
            switch (configRecord.Key)
            {
                case "E":
                    model.EnabledValuesConfigText = configRecord.Value;
                    break;
                case "S":
                    model.StaticScheme = true;
                    break;
                default:
                    roundingDefinitions.Add(RoundingDefinition.Create(configRecord.Key, configRecord.Value));
                    break;
            }
        }

        // Calculate proper range/roll-back/right/left calculations
        LoadRoundingDefinitionsIntoModel(model, roundingDefinitions, maximumRetailValue);
    }
    /// <summary>
    /// Replaces the model's rule lists with the given definitions. Types are processed in enum
    /// order, and each type's rules are sorted by FromValue so that each upper bound can be taken
    /// from the next rule's start.
    /// </summary>
    private static void LoadRoundingDefinitionsIntoModel(
        RoundingSchemeModel model,
        List<RoundingDefinition> definitions,
        decimal maximumRetailValue)
    {
        // Clear existing rule lists
        model.RoundingRight.Clear();
        // All rule lists are cleared first, so calling this again rebuilds them instead of
        // appending.
        model.RoundingLeft.Clear();
        model.RoundingRollBack.Clear();
        model.RoundingIncrement.Clear();
        model.RoundingRange.Clear();
        model.MaximimRetail.Clear();

        // Process each rule type
        foreach (var roundingType in definitions
            .Where(x => x.RoundingType != RoundingType.WholeDollarIgnore)
            .Select(x => x.RoundingType)
            .Distinct()
            .OrderBy(x => x)
            .ToList())
        {
            var typeDefinitions = definitions
                .Where(x => x.RoundingType == roundingType)
                .OrderBy(x => x.FromValue)
                .ToList();

            // Calculate ToValue for each definition (except range and whole-dollar ignore rules)
            foreach (var rd in typeDefinitions)
            {
                // IndexOf finds the definition's position in the sorted list; the next entry, if
                // any, supplies its upper bound.
                var index = typeDefinitions.IndexOf(rd) + 1;

                if (roundingType != RoundingType.RoundingRange &&
                    roundingType != RoundingType.WholeDollarIgnore)
                {
                    if (index < typeDefinitions.Count)
                    {
                        // Example: FromValues 0, 10 and 50 with a maximum retail of 9999.99 give
                        // ToValues 9.99, 49.99 and 9999.99.
                        rd.ToValue = typeDefinitions[index].FromValue - 0.01m;
                    }
                    else
                    {
                        // The last rule of a type extends up to maximumRetailValue. Range rules
                        // keep the ToValue they were created with.
                        rd.ToValue = maximumRetailValue;
                    }
                }

                var newItem = new RoundingLevel(rd.FromValue, rd.ToValue, rd.SetValue, rd.BreakPoints);

                switch (rd.RoundingType)
                {
                    case RoundingType.RightType:
                        model.RoundingRight.Add(newItem);
                        break;
                    case RoundingType.LeftType:
                        model.RoundingLeft.Add(newItem);
                        break;
                    case RoundingType.RollBackType:
                        // A roll-back rule whose SetValue equals the maximum retail value has its
                        // SetValue and ToValue reset to 0.
                        if (newItem.SetValue == maximumRetailValue)
                        {
                            newItem.SetValue = 0;
                            newItem.ToValue = 0;
                        }

                        model.RoundingRollBack.Add(newItem);
                        break;
                    case RoundingType.Increment:
                        model.RoundingIncrement.Add(newItem);
                        break;
                    case RoundingType.RoundingRange:
                        model.RoundingRange.Add(newItem);
                        break;
                    case RoundingType.MaximumRetail:
                        model.MaximimRetail.Add(newItem);
                        break;
                    // Static rules set the flag only and add no level.
                    case RoundingType.Static:
                        model.StaticScheme = true;
                        break;
                    case RoundingType.WholeDollarIgnored:
                        // Nothing done here, simply used when calculating rounding scheme
                        break;
                    case RoundingType.BreakPointEnabled:
                        // Nothing done here, simply used when calculating rounding scheme
                        break;
                }
            }
        }

        // Derived from the rebuilt list, so it is false whenever no roll-back rules were loaded.
        model.RollbackDigitEnabled = model.RoundingRollBack.Count > 0;
    }

    /// <summary>
    /// Converts a RoundingSchemeModel to RoundingSchemeData.
    /// </summary>
    public static RoundingSchemeData ToSchemeData(RoundingSchemeModel model)
    {
        // ToList gives the scheme data its own list instances, so later changes to the model's
        // lists do not reach it; null lists become empty lists.
        return new RoundingSchemeData
        {
            SchemeName = model.SchemeName,
            StaticScheme = model.StaticScheme,
            WholeDollarIgnore = model.WholeDollarIgnore,
            RangeRoundingEnabled = model.RangeRoundingEnabled,
            RoundingRight = model.RoundingRight?.ToList() ?? [],
            RoundingLeft = model.RoundingLeft?.ToList() ?? [],
            RoundingRollBack = model.RoundingRollBack?.ToList() ?? [],
            RoundingIncrement = model.RoundingIncrement?.ToList() ?? [],
            RoundingRange = model.RoundingRange?.ToList() ?? [],
            MaximimRetail = model.MaximimRetail?.ToList() ?? []
        };
    }
}
