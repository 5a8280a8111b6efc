/*
 * Converts future-price settings between a settings model, a list of "COMMAND~VALUE" rule strings,
 * and a UI selection model. ToRuleParts writes parts in a fixed order: price level, plus/minus,
 * rounding, no-decreases, margin cost basis, then margin adjustment. FromRuleParts splits each
 * part at its first tilde and sends it to a handler keyed on the uppercased command; when two
 * parts set the same field, the later part wins. The two UI methods copy fields one to one and
 * translate groups of checkbox flags and margin-rule strings. The only state is the logger, which
 * is used only when a plus/minus amount fails to parse.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using AlveTro.Models;
using AlveTro.Common.Enums;

using Microsoft.Extensions.Logging;

namespace AlveTro.Services
{
    /// <summary>
    /// Translates between FuturePriceSettingsModel and the
    /// legacy SavedSelectStruct / rule format.
    /// </summary>
    public class FuturePriceRuleTranslator : IFuturePriceRuleTranslator
    {
        /// <summary>
        /// Read only in DeserializePlusMinus, through a null-conditional call, so a null logger
        /// just skips the warning.
        /// </summary>
        private readonly ILogger<FuturePriceRuleTranslator> _logger;
        public FuturePriceRuleTranslator(ILogger<FuturePriceRuleTranslator> logger) => _logger = logger;
        #region Model to Rule

        /// <summary>
        /// Converts a FuturePriceSettingsModel into the rule parts list.
        /// </summary>
        public List<string> ToRuleParts(FuturePriceSettingsModel settings)
        {
            // Parts are appended in this order, and FromRuleParts replays them in list order, so a
            // later part can overwrite a field set by an earlier one.
            var rule = new List<string>();

            // Price level
            rule.AddRange(SerializePriceLevel(settings));

            // Plus / Minus
            rule.AddRange(SerializePlusMinus(settings));

            // Rounding
            if (settings.UseRounding && !string.IsNullOrEmpty(settings.SelectedRoundingScheme))
            {
                // Both conditions are needed, so UseRounding with an empty scheme writes nothing,
                // and reading the rule back gives UseRounding false.
                rule.Add($"ACTIONROUNDING~{settings.SelectedRoundingScheme}");
            }

            // No decreases
            if (settings.NoDecreasesAllowed)
            {
                // FromRuleParts never reads the value after the tilde for this command; only the
                // command's presence matters.
                rule.Add("ACTIONNODECREASES~NONE");
            }

            // Margin cost basis (only relevant when Margin level is selected)
            if (settings.SelectedPriceLevel == SetToPriceLevelEnum.Margin
                && settings.MarginCostBasis != MarginCostBasis.Standard)
            {
                // The Standard basis is never written, and any basis is dropped for levels other
                // than Margin; reading such a rule leaves MarginCostBasis at the new model's
                // initial value.
                rule.Add($"ACTIONMARGINCOST~{settings.MarginCostBasis.ToToken()}");
            }

            // Margin adjustment
            if (settings.ApplyMarginAdjustment)
            {
                // For an unrecognised type this adds an empty string, which FromRuleParts skips
                // because it contains no tilde.
                rule.Add(SerializeMarginAdjustment(settings.MarginAdjustmentType));
            }

            return rule;
        }
        /// <summary>
        /// Maps SetToPriceLevelEnum to the rule string format.
        /// </summary>
        private List<string> SerializePriceLevel(FuturePriceSettingsModel settings)
        {
            // Yields one part or none; NotSet, a blank margin, an unparseable fixed retail value
            // and any level without a case here add nothing.
            var parts = new List<string>();

            // Tokens are written in mixed case in places, but the reader uppercases before
            // matching, so case does not affect round trips.
            switch (settings.SelectedPriceLevel)
            {
                case SetToPriceLevelEnum.Retail:
                    parts.Add("ACTIONLEVEL~RETAIL");
                    break;
                case SetToPriceLevelEnum.Level1:
                    parts.Add("ACTIONLEVEL~LEVEL1");
                    break;
                case SetToPriceLevelEnum.Level2:
                    parts.Add("ACTIONLEVEL~LEVEL2");
                    break;
                case SetToPriceLevelEnum.Level3:
                    parts.Add("ACTIONLEVEL~LEVEL3");
                    break;
                case SetToPriceLevelEnum.Level4:
                    parts.Add("ACTIONLEVEL~LEVEL4");
                    break;
                case SetToPriceLevelEnum.Level5:
                    parts.Add("ACTIONLEVEL~LEVEL5");
                    break;
                case SetToPriceLevelEnum.RetailZone:
                    parts.Add("ACTIONLEVEL~RETAILZONE");
                    break;
                case SetToPriceLevelEnum.Level1Zone:
                    parts.Add("ACTIONLEVEL~LEVEL1ZONE");
                    break;
                case SetToPriceLevelEnum.Level2Zone:
                    parts.Add("ACTIONLEVEL~LEVEL2ZONE");
                    break;
                case SetToPriceLevelEnum.Level3Zone:
                    parts.Add("ACTIONLEVEL~LEVEL3ZONE");
                    break;
                case SetToPriceLevelEnum.Level4Zone:
                    parts.Add("ACTIONLEVEL~LEVEL4ZONE");
                    break;
                case SetToPriceLevelEnum.Level5Zone:
                    parts.Add("ACTIONLEVEL~LEVEL5ZONE");
                    break;
                case SetToPriceLevelEnum.CurrentPrice:
                    parts.Add("ACTIONLEVEL~CURRENTPRICE");
                    break;
                case SetToPriceLevelEnum.FuturePrice:
                    parts.Add("ACTIONLEVEL~FUTUREPRICE");
                    break;
                case SetToPriceLevelEnum.RemoveChange:
                    parts.Add("ACTIONLEVEL~REMOVECHANGE");
                    break;
                case SetToPriceLevelEnum.StoreCost:
                    parts.Add("ACTIONLEVEL~STORECOST");
                    break;
                case SetToPriceLevelEnum.Sybefen_MSURetail:
                    parts.Add("ACTIONLEVEL~Sybefen_MSURetail");
                    break;
                case SetToPriceLevelEnum.Sybefen_MapPriceAmt:
                    parts.Add("ACTIONLEVEL~Sybefen_MapPriceAmt");
                    break;
                case SetToPriceLevelEnum.Sybefen_ImapPriceAmt:
                    parts.Add("ACTIONLEVEL~Sybefen_ImapPriceAmt");
                    break;
                case SetToPriceLevelEnum.SnapshotMargin:
                    // Read back through the "SNAPSHOTMARGIN" case after uppercasing.
                    parts.Add("ACTIONLEVEL~SnapshotMargin");
                    break;
                case SetToPriceLevelEnum.ListedPrice:
                    // The SKU text is appended straight after the prefix: "123" gives
                    // "ACTIONLEVEL~SKU123". A null value interpolates as empty, so it reads back
                    // as "" rather than null.
                    parts.Add($"ACTIONLEVEL~SKU{settings.SpecificSkuValue}");
                    break;
                case SetToPriceLevelEnum.Margin:
                    // A blank margin value writes no level part at all, so a rule built from it
                    // reads back with the level left at the model's initial value.
                    string marginValue = settings.SpecificMarginValue;
                    if (!string.IsNullOrWhiteSpace(marginValue))
                    {
                        // Pad single-digit to two digits
                        if (marginValue.Length == 1)
                            marginValue = "0" + marginValue;

                        // "5" is padded to "05" and written as "ACTIONLEVEL~MARGIN05"; the reader
                        // strips the prefix and stores "05", not "5".
                        parts.Add($"ACTIONLEVEL~MARGIN{marginValue}");
                    }
                    break;
                case SetToPriceLevelEnum.CostBreak:
                    // Written as "COSTBREAK" followed by the raw value, for example
                    // "ACTIONLEVEL~COSTBREAK1"; the reader strips nine characters to get it back.
                    parts.Add($"ACTIONLEVEL~COSTBREAK{settings.SpecificCostBreakValue}");
                    break;
                case SetToPriceLevelEnum.SetFixedRetail:
                    // Fixed retail uses the ACTIONSETPRICE command, not ACTIONLEVEL. Parsing and
                    // interpolation both use the current culture, so "12.50" becomes
                    // "ACTIONSETPRICE~12.50", keeping the trailing zero.
                    if (decimal.TryParse(settings.SpecificFixedRetailValue, out var fixedRetail))
                    {
                        parts.Add($"ACTIONSETPRICE~{fixedRetail}");
                    }
                    break;
                case SetToPriceLevelEnum.Comp1:
                    // The reader maps any value starting with COMP1 through COMP5 back to these
                    // levels.
                    parts.Add("ACTIONLEVEL~Comp1");
                    break;
                case SetToPriceLevelEnum.Comp2:
                    parts.Add("ACTIONLEVEL~Comp2");
                    break;
                case SetToPriceLevelEnum.Comp3:
                    parts.Add("ACTIONLEVEL~Comp3");
                    break;
                case SetToPriceLevelEnum.Comp4:
                    parts.Add("ACTIONLEVEL~Comp4");
                    break;
                case SetToPriceLevelEnum.Comp5:
                    parts.Add("ACTIONLEVEL~Comp5");
                    break;
                case SetToPriceLevelEnum.ListPrice:
                    parts.Add("ACTIONLEVEL~LISTPRICE");
                    break;
                case SetToPriceLevelEnum.MfgCost:
                    parts.Add("ACTIONLEVEL~MFGCOST");
                    break;
                // NotSet writes nothing; the reader also accepts an explicit "NOTSET" value.
                case SetToPriceLevelEnum.NotSet:
                    break;
            }

            return parts;
        }

        /// <summary>
        /// Serializes the plus/minus settings into rule parts.
        /// </summary>
        private List<string> SerializePlusMinus(FuturePriceSettingsModel settings)
        {
            // Returns an empty list when there is no adjustment or the unit type has no case
            // below.
            var parts = new List<string>();

            if (settings.PlusMinusType == PlusMinusType.None)
                return parts;

            // Any type other than Plus, Minus included, is written as SUB.
            string prefix = settings.PlusMinusType == PlusMinusType.Plus
                ? "ACTIONADDSUBTRACT~ADD"
                : "ACTIONADDSUBTRACT~SUB";

            switch (settings.UnitsType)
            {
                case PlusMinusUnitsType.Percent:
                    // Percent is stored as a fraction: UnitsValue 5 gives 0.05, so
                    // "ACTIONADDSUBTRACT~ADDPERC0.05"; DeserializePlusMinus multiplies by 100 to
                    // restore 5.
                    parts.Add($"{prefix}PERC{settings.UnitsValue * 0.01m}");
                    break;
                case PlusMinusUnitsType.Points:
                    parts.Add($"{prefix}POIN{settings.UnitsValue}");
                    break;
                case PlusMinusUnitsType.Cents:
                    // Cents are written as the whole number, for example 25 gives "SUBCENT25",
                    // which reads back as 25 because it has no fraction.
                    parts.Add($"{prefix}CENT{settings.UnitsValue}");
                    break;
                case PlusMinusUnitsType.Dollars:
                    parts.Add($"{prefix}DOLL{settings.UnitsValue}");
                    break;
            }

            return parts;
        }

        /// <summary>
        /// Maps the margin adjustment type to its rule string. Returns empty when not applicable.
        /// </summary>
        private string SerializeMarginAdjustment(MarginAdjustmentType type)
        {
            // Each known type maps to its own command with the ignored value NONE; anything else
            // yields an empty string.
            return type switch
            {
                MarginAdjustmentType.MinimumMargin => "ACTIONAPPLYMINIMUMMARGINS~NONE",
                MarginAdjustmentType.FixedMargin => "ACTIONAPPLYFIXEDMARGINS~NONE",
                MarginAdjustmentType.MaximumMargin => "ACTIONAPPLYMAXIMUMMARGINS~NONE",
                _ => string.Empty
            };
        }

        #endregion

        #region Rule to Model

        /// <summary>
        /// Converts a legacy SavedSelectStruct-style rule collection
        /// into a FuturePriceSettingsModel.
        /// </summary>
        public FuturePriceSettingsModel FromRuleParts(List<string> ruleParts)
        {
            // Fields no part touches keep this new instance's initial values.
            var settings = new FuturePriceSettingsModel();

            // Parts without a tilde are skipped. Parts are handled in list order, so later parts
            // overwrite earlier ones.
            foreach (var part in ruleParts.Where(p => p.Contains('~')))
            {
                // A count of 2 splits only at the first tilde, so "ACTIONROUNDING~A~B" gives the
                // value "A~B".
                var split = part.Split('~', 2);
                // Commands match without regard to case, and unknown commands are ignored without
                // notice.
                var command = split[0].ToUpperInvariant();
                // The filter above guarantees a tilde, so split always has two elements here.
                var value = split.Length > 1 ? split[1] : string.Empty;

                switch (command)
                {
                    case "ACTIONLEVEL":
                        DeserializePriceLevel(value, settings);
                        break;

                    case "ACTIONADDSUBTRACT":
                        DeserializePlusMinus(value, settings);
                        break;

                    case "ACTIONROUNDING":
                        // The scheme is stored exactly as given, even if empty, so UseRounding can
                        // end up true with an empty scheme.
                        settings.UseRounding = true;
                        settings.SelectedRoundingScheme = value;
                        break;

                    case "ACTIONNODECREASES":
                        settings.NoDecreasesAllowed = true;
                        break;

                    case "ACTIONSETPRICE":
                        // ACTIONLEVEL, ACTIONSETPRICE and ACTIONSETMARGIN all set
                        // SelectedPriceLevel, so whichever appears last decides the level.
                        settings.SelectedPriceLevel = SetToPriceLevelEnum.SetFixedRetail;
                        settings.SpecificFixedRetailValue = value;
                        break;

                    case "ACTIONSETMARGIN":
                        // ToRuleParts never writes ACTIONSETMARGIN; it writes margins as
                        // "ACTIONLEVEL~MARGINnn", which DeserializePriceLevel handles.
                        settings.SelectedPriceLevel = SetToPriceLevelEnum.Margin;
                        settings.SpecificMarginValue = value;
                        break;

                    case "ACTIONMARGINCOST":
                        // Token parsing is left to MarginCostBasisExtensions.FromToken.
                        settings.MarginCostBasis = MarginCostBasisExtensions.FromToken(value);
                        break;

                    case "ACTIONAPPLYMINIMUMMARGINS":
                        // Each of the three margin-adjustment commands sets both fields, so if
                        // several appear, the last one decides the type.
                        settings.ApplyMarginAdjustment = true;
                        settings.MarginAdjustmentType = MarginAdjustmentType.MinimumMargin;
                        break;

                    case "ACTIONAPPLYFIXEDMARGINS":
                        settings.ApplyMarginAdjustment = true;
                        settings.MarginAdjustmentType = MarginAdjustmentType.FixedMargin;
                        break;

                    case "ACTIONAPPLYMAXIMUMMARGINS":
                        settings.ApplyMarginAdjustment = true;
                        settings.MarginAdjustmentType = MarginAdjustmentType.MaximumMargin;
                        break;
                }
            }

            return settings;
        }

        /// <summary>
        /// Matches the level value without regard to case. Values that match no case and no known
        /// prefix leave SelectedPriceLevel unchanged.
        /// </summary>
        private void DeserializePriceLevel(string value, FuturePriceSettingsModel settings)
        {
            switch (value.ToUpperInvariant())
            {
                // KEEPCURRENTPRICE and CURRENTPRICE both map to CurrentPrice, and ToRuleParts
                // writes it back as CURRENTPRICE.
                case "KEEPCURRENTPRICE":
                    settings.SelectedPriceLevel = SetToPriceLevelEnum.CurrentPrice;
                    break;
                case "NOTSET":
                    settings.SelectedPriceLevel = SetToPriceLevelEnum.NotSet;
                    break;
                case "RETAIL":
                    settings.SelectedPriceLevel = SetToPriceLevelEnum.Retail;
                    break;
                case "LEVEL1":
                    settings.SelectedPriceLevel = SetToPriceLevelEnum.Level1;
                    break;
                case "LEVEL2":
                    settings.SelectedPriceLevel = SetToPriceLevelEnum.Level2;
                    break;
                case "LEVEL3":
                    settings.SelectedPriceLevel = SetToPriceLevelEnum.Level3;
                    break;
                case "LEVEL4":
                    settings.SelectedPriceLevel = SetToPriceLevelEnum.Level4;
                    break;
                case "LEVEL5":
                    settings.SelectedPriceLevel = SetToPriceLevelEnum.Level5;
                    break;
                case "RETAILZONE":
                    settings.SelectedPriceLevel = SetToPriceLevelEnum.RetailZone;
                    break;
                case "LEVEL1ZONE":
                    settings.SelectedPriceLevel = SetToPriceLevelEnum.Level1Zone;
                    break;
                case "LEVEL2ZONE":
                    settings.SelectedPriceLevel = SetToPriceLevelEnum.Level2Zone;
                    break;
                case "LEVEL3ZONE":
                    settings.SelectedPriceLevel = SetToPriceLevelEnum.Level3Zone;
                    break;
                case "LEVEL4ZONE":
                    settings.SelectedPriceLevel = SetToPriceLevelEnum.Level4Zone;
                    break;
                case "LEVEL5ZONE":
                    settings.SelectedPriceLevel = SetToPriceLevelEnum.Level5Zone;
                    break;
                case "CURRENTPRICE":
                    settings.SelectedPriceLevel = SetToPriceLevelEnum.CurrentPrice;
                    break;
                case "FUTUREPRICE":
                    settings.SelectedPriceLevel = SetToPriceLevelEnum.FuturePrice;
                    break;
                case "REMOVECHANGE":
                    settings.SelectedPriceLevel = SetToPriceLevelEnum.RemoveChange;
                    break;
                case "STORECOST":
                    settings.SelectedPriceLevel = SetToPriceLevelEnum.StoreCost;
                    break;
                case "SYBEFEN_MSURETAIL":
                    settings.SelectedPriceLevel = SetToPriceLevelEnum.Sybefen_MSURetail;
                    break;
                case "SYBEFEN_MAPPRICEAMT":
                    settings.SelectedPriceLevel = SetToPriceLevelEnum.Sybefen_MapPriceAmt;
                    break;
                case "SYBEFEN_IMAPPRICEAMT":
                    settings.SelectedPriceLevel = SetToPriceLevelEnum.Sybefen_ImapPriceAmt;
                    break;
                case "LISTPRICE":
                    settings.SelectedPriceLevel = SetToPriceLevelEnum.ListPrice;
                    break;
                case "MFGCOST":
                    settings.SelectedPriceLevel = SetToPriceLevelEnum.MfgCost;
                    break;
                case "SNAPSHOTMARGIN":
                    settings.SelectedPriceLevel = SetToPriceLevelEnum.SnapshotMargin;
                    break;
                default:
                    // Handle parameterized values: MARGIN12, SKU123, COSTBREAK1, COMP1
                    if (value.StartsWith("MARGIN", StringComparison.OrdinalIgnoreCase))
                    {
                        settings.SelectedPriceLevel = SetToPriceLevelEnum.Margin;
                        // Strips the six-letter "MARGIN" prefix: "MARGIN12" gives "12". The exact
                        // value "MARGIN" gives "".
                        settings.SpecificMarginValue = value.Substring(6);
                    }
                    else if (value.StartsWith("SKU", StringComparison.OrdinalIgnoreCase))
                    {
                        settings.SelectedPriceLevel = SetToPriceLevelEnum.ListedPrice;
                        // Strips "SKU": "SKU123" gives "123".
                        settings.SpecificSkuValue = value.Substring(3);
                    }
                    else if (value.StartsWith("COSTBREAK", StringComparison.OrdinalIgnoreCase))
                    {
                        settings.SelectedPriceLevel = SetToPriceLevelEnum.CostBreak;
                        // Strips the nine-letter "COSTBREAK" prefix: "COSTBREAK1" gives "1". No
                        // clash with COMP, since "COSTBREAK" does not start with "COMP".
                        settings.SpecificCostBreakValue = value.Substring(9);
                    }
                    else if (value.StartsWith("COMP", StringComparison.OrdinalIgnoreCase))
                    {
                        // Matching is by prefix, so "COMP12" maps to Comp1, while "COMP" alone or
                        // "COMP9" maps to NotSet.
                        settings.SelectedPriceLevel = value.ToUpperInvariant() switch
                        {
                            var v when v.StartsWith("COMP1") => SetToPriceLevelEnum.Comp1,
                            var v when v.StartsWith("COMP2") => SetToPriceLevelEnum.Comp2,
                            var v when v.StartsWith("COMP3") => SetToPriceLevelEnum.Comp3,
                            var v when v.StartsWith("COMP4") => SetToPriceLevelEnum.Comp4,
                            var v when v.StartsWith("COMP5") => SetToPriceLevelEnum.Comp5,
                            _ => SetToPriceLevelEnum.NotSet
                        };
                    }
                    break;
            }
        }

        private void DeserializePlusMinus(string value, FuturePriceSettingsModel settings)
        {
            // The value needs at least 3 operation characters plus 4 unit characters; anything
            // shorter is ignored. Exactly 7, as in "ADDPERC", leaves an empty amount, which then
            // fails to parse.
            if (value.Length < 7)
                return;

            // Format: ADD/SUB + UNITTYPE(4) + Value
            var operation = value.Substring(0, 3); // ADD or SUB
            // Unlike the command, the operation and unit substrings are compared case-sensitively.
            var unitType = value.Substring(3, 4); // PERC, POIN, CENT, DOLL
            // Everything after the unit code is the amount, for example "0.05" in "ADDPERC0.05".
            var amountStr = value.Substring(7);

            // Only an exact "ADD" gives Plus; any other prefix gives Minus. This is set before the
            // amount is parsed, so a bad amount still changes PlusMinusType.
            settings.PlusMinusType = operation == "ADD"
                ? PlusMinusType.Plus
                : PlusMinusType.Minus;

            // Parsed with the current culture. On failure, UnitsType and UnitsValue stay
            // unchanged.
            if (!decimal.TryParse(amountStr, out var amount))
            {
                _logger?.LogWarning("Failed to parse plus/minus amount: {Amount}", amountStr);
                return;
            }

            // An unknown unit code leaves UnitsType and UnitsValue unchanged.
            switch (unitType)
            {
                case "PERC":
                    settings.UnitsType = PlusMinusUnitsType.Percent;
                    // Reverses the fraction written by SerializePlusMinus: 0.05 becomes 5.
                    settings.UnitsValue = amount * 100;
                    break;
                case "POIN":
                    settings.UnitsType = PlusMinusUnitsType.Points;
                    settings.UnitsValue = amount;
                    break;
                case "CENT":
                    settings.UnitsType = PlusMinusUnitsType.Cents;
                    // Whole amounts are taken as cents; fractional amounts are
                    // taken as dollars and converted to whole cents.
                    var cents = amount - Math.Truncate(amount);
                    // "25" has no fraction and gives 25 cents, while "0.25" is treated as dollars
                    // and gives 0.25 × 100 = 25. Convert.ToInt32 rounds non-integral results and
                    // throws OverflowException outside the int range.
                    settings.UnitsValue = cents == 0m
                        ? Convert.ToInt32(amount)
                        : Convert.ToInt32(amount * 100);
                    break;
                case "DOLL":
                    settings.UnitsType = PlusMinusUnitsType.Dollars;
                    // Dollar amounts are stored unchanged.
                    settings.UnitsValue = amount;
                    break;
            }
        }
        #endregion

        #region Convenience Method for FuturePriceSettings Content

        /// <summary>
        /// Converts legacy SavedSelectionUIModel directly into
        /// FuturePriceSettingsModel.
        /// </summary>
        public FuturePriceSettingsModel FromSavedSelectionUI(SavedSelectionUIModel uiModel)
        {
            // Scalar fields are copied as they are. The flag applyMinMarg drives
            // ApplyMarginAdjustment for all three adjustment types, not only the minimum one.
            var settings = new FuturePriceSettingsModel()
            {
                SelectedPriceLevel = uiModel.SetToPriceLevelEnum,
                UseRounding = uiModel.useRounding,
                SelectedRoundingScheme = uiModel.roundingScheme,
                ApplyMarginAdjustment = uiModel.applyMinMarg,
                NoDecreasesAllowed = uiModel.noDecreases,
                SpecificMarginValue = uiModel.marginName,
                SpecificCostBreakValue = uiModel.costBreakName,
                SpecificSkuValue = uiModel.skuName,
                SpecificFixedRetailValue = uiModel.setPrice,
                UnitsValue = uiModel.spinAmount,
            };

            // Plus/Minus
            if (uiModel.plusChecked)
                settings.PlusMinusType = PlusMinusType.Plus;
            else if (uiModel.minusChecked)
                settings.PlusMinusType = PlusMinusType.Minus;
            else
                settings.PlusMinusType = PlusMinusType.None;

            // Units type
            if (uiModel.percChecked)
                settings.UnitsType = PlusMinusUnitsType.Percent;
            else if (uiModel.poinChecked)
                settings.UnitsType = PlusMinusUnitsType.Points;
            else if (uiModel.centChecked)
                settings.UnitsType = PlusMinusUnitsType.Cents;
            else if (uiModel.dollChecked)
                settings.UnitsType = PlusMinusUnitsType.Dollars;

            // Margin adjustment type
            if (uiModel.applyMinMarg)
            {
                // APPLY and SET spellings map to the same type; any other rule, including null,
                // falls back to FixedMargin. When applyMinMarg is false, the type is left at its
                // initial value.
                settings.MarginAdjustmentType = uiModel.marginRule switch
                {
                    "APPLYMINIMUMMARGINS" or "SETMINIMUMMARGINS" => MarginAdjustmentType.MinimumMargin,
                    "APPLYFIXEDMARGINS" or "SETFIXEDMARGINS" => MarginAdjustmentType.FixedMargin,
                    "APPLYMAXIMUMMARGINS" or "SETMAXIMUMMARGINS" => MarginAdjustmentType.MaximumMargin,
                    _ => MarginAdjustmentType.FixedMargin,
                };
            }

            // In the flag groups above, the first checked flag wins: plus over minus, and percent,
            // points, cents, dollars in that order. If no unit flag is set, UnitsType keeps its
            // initial value.
            return settings;
        }

        /// <summary>
        /// Build a SavedSelectionUIModel from settings
        /// </summary>
        public SavedSelectionUIModel ToSavedSelectionUI(FuturePriceSettingsModel settings)
        {
            // Each flag is an equality test, so at most one flag per group is true.
            // FromSavedSelectionUI ignores noneChecked and treats "neither plus nor minus" as None
            // instead.
            var uiModel = new SavedSelectionUIModel
            {
                SetToPriceLevelEnum = settings.SelectedPriceLevel,
                useRounding = settings.UseRounding,
                roundingScheme = settings.SelectedRoundingScheme,
                applyMinMarg = settings.ApplyMarginAdjustment,
                noDecreases = settings.NoDecreasesAllowed,
                marginName = settings.SpecificMarginValue,
                costBreakName = settings.SpecificCostBreakValue,
                skuName = settings.SpecificSkuValue,
                setPrice = settings.SpecificFixedRetailValue,
                spinAmount = settings.UnitsValue,

                noneChecked = settings.PlusMinusType == PlusMinusType.None,
                plusChecked = settings.PlusMinusType == PlusMinusType.Plus,
                minusChecked = settings.PlusMinusType == PlusMinusType.Minus,

                percChecked = settings.UnitsType == PlusMinusUnitsType.Percent,
                poinChecked = settings.UnitsType == PlusMinusUnitsType.Points,
                centChecked = settings.UnitsType == PlusMinusUnitsType.Cents,
                dollChecked = settings.UnitsType == PlusMinusUnitsType.Dollars,
            };

            // Margin rule
            if (settings.ApplyMarginAdjustment)
            {
                // Only APPLY spellings are produced, so a SET rule read by FromSavedSelectionUI
                // comes back as its APPLY form. When no adjustment applies, marginRule keeps the
                // UI model's initial value.
                uiModel.marginRule = settings.MarginAdjustmentType switch
                {
                    MarginAdjustmentType.MinimumMargin => "APPLYMINIMUMMARGINS",
                    MarginAdjustmentType.FixedMargin => "APPLYFIXEDMARGINS",
                    MarginAdjustmentType.MaximumMargin => "APPLYMAXIMUMMARGINS",
                    _ => "APPLYFIXEDMARGINS"
                };
            }

            // The returned UI model is newly built on each call and holds no reference back to the
            // settings instance.
            return uiModel;
        }
        #endregion
    }
}
