/*
 * Converts a saved pricing selection between its UI model and a rule text of "key~value" parts
 * joined by '|', and supplies the margin, price, variance and cost-code arithmetic used with it.
 * GetSelectionFormula reads the selection controls on each tab and the action settings of a
 * SavedSelectionUIModel, then writes the parts in a fixed order, calling GetPriceAction for each
 * comparison. GetUIFromStrategyString splits such text and lets FixMultiples merge repeated
 * numeric StoreCost, CurrentPrice and FuturePrice bounds into one range before it fills a new
 * model part by part. Both directions use the same token names, so a token changed on one side
 * must be matched on the other. Most public methods catch exceptions, log them and return a
 * fallback such as "ERROR", "00000", zero or null.
 */
using AlveTro.Common.Models;
using AlveTro.Common.Enums;
using AlveTro.Common.Services;
using AlveTro.Helper;
using AlveTro.Models;
using AlveTro.ValreTra.UserControls;
using AlveTro.Services.ConfigurationServices;
using AlveTro.ViewModels;
using DevExpress.Xpf.Core;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Threading;

namespace AlveTro.Services
{
    /// <summary>
    /// The class holds only the four readonly services set by the constructor, so calls share no
    /// mutable data. The settings service supplies the cost mask and primary vendor type, the field
    /// settings service supplies reverse long-name mappings, and the global file config service
    /// supplies min/max strategy lookups.
    /// </summary>
    public class StrategyFormulaService : IStrategyFormulaService
    {
        /// <summary>
        /// Receives the exceptions caught by the outer handlers before they return their fallback
        /// values, and a warning for a min/max strategy name that has no stored config.
        /// </summary>
        private readonly ILogger<StrategyFormulaService> logger;
        private readonly IGlobalFileConfigService globalFileConfigService;
        private readonly IFieldSettingsService fieldSettingsService;
        private readonly ApplicationSettingsService applicationSettingsService;

        public StrategyFormulaService(ILogger<StrategyFormulaService> logger,
            ApplicationSettingsService applicationSettingsService,
            IFieldSettingsService fieldSettingsService,
            IGlobalFileConfigService globalFileConfigService)
        {
            this.fieldSettingsService = fieldSettingsService;
            this.globalFileConfigService = globalFileConfigService;
            this.applicationSettingsService = applicationSettingsService;
            this.logger = logger;
        }

        /// <summary>
        /// Encodes a cost string as characters from the CostEncodeMask setting. The cost is rounded
        /// to two places away from zero and formatted with "#.00", and each digit then picks the
        /// mask character at that digit's index, while the decimal separator is dropped. Example:
        /// "12.345" rounds to 12.35, formats as "12.35", and yields mask[1], mask[2], mask[3] and
        /// mask[5].
        /// </summary>
        public string GetCostCode(string inCost)
		{
			try
			{
                var myCode = string.Empty;
				// decimal.Parse and the "#.00" format both follow the current culture, which is
				// why both '.' and ',' are skipped below. A value under one formats without a
				// leading zero, so "0.5" becomes ".50" and gives only two code characters.
				decimal d = decimal.Round(decimal.Parse(inCost), 2, MidpointRounding.AwayFromZero);
				inCost = d.ToString("#.00");

				// A mask setting that comes back empty makes the method return the fixed "00000"
				// instead of a code.
				string code = applicationSettingsService.GetValue<string>(ApplicationSettingKey.CostEncodeMask, string.Empty);
				if (!string.IsNullOrEmpty(code))
				{
					char[] codeArray = code.ToArray();

                    foreach (var numberChar in inCost)
                    {
                        // A minus sign from a negative cost is not a digit, so int.Parse throws
                        // and the catch returns "00000". A mask with no character at a digit's
                        // index ends in the same catch through the index error.
                        if (numberChar != '.' && numberChar != ',')
                        {
                            int encodedIndex = int.Parse(numberChar.ToString());
							if(encodedIndex < 0)
							{
                                encodedIndex = 9;
                            }
							myCode += codeArray[encodedIndex];
                        }
                    }

                    return myCode;
				}
				else
				{
					return "00000";
				}
			}
			catch (Exception ex)
			{
				logger.LogError(ex, ex.Message);
                return "00000";
			}
		}

		/// <summary>
		/// Returns the margin as a fraction of the pre-tax price, not as a percent. The price is
		/// divided by the tax rate, cost over that net price is subtracted from one, and the result
		/// is cut downward to five decimals. Example: cost 6, price 11 and tax 1.1 give a net price
		/// of 10, a ratio of 0.6 and a margin of 0.4.
		/// </summary>
		public decimal GetMarginFromCostAndPrice(decimal inCost, decimal inPrice, decimal inTaxRate)
		{
			try
			{
                if (inPrice != decimal.Zero)
                {
                    // A zero tax rate stands for no tax, so it becomes 1 and the price is used as
                    // it is. This also keeps the division below from dividing by zero.
                    if (inTaxRate == decimal.Zero) inTaxRate = decimal.One;
                    decimal noTax = inPrice / inTaxRate;
                    decimal calcPercent = inCost / noTax;
                    // decimal.Floor cuts toward negative infinity. Cost 2 and price 3 with no tax
                    // give 0.33333… → 33333.33 → 33333 → 0.33333, while cost 4 and price 3 give
                    // -33333.33 → -33334 → -0.33334.
                    return decimal.Floor((decimal.One - calcPercent) * 100000) / 100000;
                }
                // A zero price has no margin and returns zero instead of dividing by zero.
                return 0.0000m;

            }
			catch (Exception ex)
			{
                logger.LogError(ex, ex.Message);
                // Any arithmetic failure, such as an overflow, is logged and returns zero.
                return 0.0m;
			}
		}

        /// <summary>
        /// Turns one comparison from a price, cost, number or date box into "OPERATOR~from~to". The
        /// UI operator text picks the token, and the From text is appended with spaces removed and
        /// mapped to a long field name when one exists. A To text is added only for the two range
        /// operators. Example: "&gt; AND &lt;" with From "10" and To "20", where neither maps to a
        /// long name, gives "GREATERLESS~10~20". Callers treat an empty return as no condition.
        /// </summary>
        public string GetPriceAction(AlveTro.Common.Models.SelectionDetail inDetail)
        {
            try
            {
                string s = string.Empty;

                switch (inDetail.SelectionText)
                {
                    case "IS = TO":
                        s += "EQUAL~";
                        break;
                    case "IS > THAN":
                        s += "GREATER~";
                        break;
                    case "IS >= TO":
                        s += "GREATEREQUAL~";
                        break;
                    case "IS < THAN":
                        s += "LESS~";
                        break;
                    case "IS <= TO":
                        s += "LESSEQUAL~";
                        break;
                    case "> AND <":
                        s += "GREATERLESS~";
                        break;
                    case ">= AND <=":
                        s += "GREATERLESSEQUAL~";
                        break;
                    // An operator text outside the seven known ones, including null or empty,
                    // means the box has no condition, so nothing else is read.
                    default:
                        return string.Empty;
                }

                if (inDetail.FromText != null && !string.IsNullOrEmpty(inDetail.FromText))
                {
                    string tempText = inDetail.FromText.Replace(" ", string.Empty);

                    // Zone field names are turned around, for example "Zone Level1" → "ZoneLevel1"
                    // → "Level1Zone", so the reverse lookup receives the name in its LevelNZone
                    // form.
                    switch (tempText)
                    {
                        case "Zone Retail":
                        case "ZoneRetail":
                            tempText = "RetailZone";
                            break;
                        case "Zone Level1":
                        case "ZoneLevel1":
                            tempText = "Level1Zone";
                            break;
                        case "Zone Level2":
                        case "ZoneLevel2":
                            tempText = "Level2Zone";
                            break;
                    }

                    // If the field settings hold a long name for the text, the long name replaces
                    // it. Any other text, such as a typed number, passes through unchanged.
                    string longName = fieldSettingsService.GetReverseMappingLongName(tempText);
                    if (!string.IsNullOrEmpty(longName))
                    {
                        tempText = longName;
                    }

                    s += tempText + "~";
                }

                // Only the two range operators carry a second bound. For the other operators a To
                // text is ignored even when it is filled.
                if (inDetail.SelectionText == "> AND <" || inDetail.SelectionText == ">= AND <=")
                {
                    if (!string.IsNullOrEmpty(inDetail.ToText))
                    {
                        string tempText = inDetail.ToText.Replace(" ", string.Empty);
                        // On the To side the zone rename happens only when three things hold: the
                        // primary vendor type is DME, the To text contains "Zone", and the From
                        // text names a Retail, Level1 or Level2 field. In every other case the To
                        // text reaches the reverse lookup unchanged apart from its removed spaces.
                        if (applicationSettingsService?.PrimaryVendorType == VendorTypeEnum.DME && tempText.Contains("Zone"))
                        {
                            // Check that From is also a zone price field.
                            if (inDetail.FromText?.Contains("Retail") == true
                                || inDetail.FromText?.Contains("Level1") == true
                                || inDetail.FromText?.Contains("Level2") == true)
                            {
                                switch (tempText)
                                {
                                    case "Zone Retail":
                                    case "ZoneRetail":
                                        tempText = "RetailZone";
                                        break;
                                    case "Zone Level1":
                                    case "ZoneLevel1":
                                        tempText = "Level1Zone";
                                        break;
                                    case "Zone Level2":
                                    case "ZoneLevel2":
                                        tempText = "Level2Zone";
                                        break;
                                }
                            }
                        }

                        string longName = fieldSettingsService.GetReverseMappingLongName(tempText);
                        if (!string.IsNullOrEmpty(longName))
                        {
                            tempText = longName;
                        }
                        s += tempText + "~";
                    }
                }

                // Each appended piece ends with '~', so the trailing ones are trimmed. With an
                // operator and no From text, the result is just the token, such as "EQUAL".
                if (s.EndsWith("~"))
                {
                    s = s.TrimEnd('~');
                }

                return s;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
                // A null detail or a failing lookup is logged and returns "ERROR". Because that
                // text is not empty, GetSelectionFormula appends it like any other condition text.
                return "ERROR";
            }
        }

		/// <summary>
		/// Takes the margin as a percent, unlike the fraction returned by
		/// GetMarginFromCostAndPrice. It divides the cost by one minus the margin, multiplies by
		/// the tax rate and rounds to cents away from zero. Example: cost 6, margin 40 and tax 1.1
		/// give 6 / 0.6 = 10, then 11.00.
		/// </summary>
		public decimal GetPriceFromCostAndMargin(decimal inCost, decimal inMargin, decimal inTaxRate)
		{
			try
			{
				// A zero tax rate stands for no tax and is replaced by 1, so the price is not
				// multiplied down to zero.
				if (inTaxRate == decimal.Zero) inTaxRate = decimal.One;
				// A 100 percent margin divides by zero, which is caught and returns zero. Margins
				// above 100 give a negative price.
				return decimal.Round(inCost / (1 - (inMargin * 0.01m)) * inTaxRate, 2, MidpointRounding.AwayFromZero);
			}
			catch (Exception ex)
			{
                logger.LogError(ex, ex.Message);
                return 0.0m;
            }
		}

        /// <summary>
        /// Writes the UI model as the rule text that GetUIFromStrategyString reads back. Selection
        /// parts come first, or "ALL" when there are none. Then follow the ACTIONLEVEL part, the
        /// add/subtract adjustment, the set margin, the margin rule, rounding, no-decreases and
        /// min/max, and a vendor type part always comes last. An exception outside a single
        /// selection control turns the whole result into "ERROR".
        /// </summary>
        public string GetSelectionFormula(SavedSelectionUIModel inUI)
        {
            try
            {
                var s = string.Empty;

                // Children are read in panel order, so the order of parts follows the order of
                // controls on the tabs, and a null tab collection counts as empty. The Panel cast
                // sits outside the inner try, so a tab whose content is not a Panel ends in the
                // outer catch.
                foreach (DXTabItem tab in inUI.selectionTabs ?? new ObservableCollection<DXTabItem>())
                {
                    foreach (var elem in ((Panel)tab.Content).Children)
                    {
                        // The inner try has an empty catch, so a control that throws adds nothing
                        // while the remaining controls are still read.
                        try
                        {
                            if (elem is UC_MMSelectionBox)
                            {
                                var detail = ((UC_MMSelectionBox)elem).ListBoxDetail;
                                var selected = detail.ItemsCurrentlySelected;

                                if (selected != null && selected.Count > 0)
                                {
                                    // A selection of only "*Wildcard*" becomes a single Like part
                                    // carrying the box's specific value, or "*" when none is
                                    // given. For example, field Color with value "Re*" gives
                                    // "Color~Like:Re*|".
                                    if (selected.Count == 1 && selected.Contains("*Wildcard*"))
                                    {
                                        var wildSpecific = string.IsNullOrEmpty(detail.SpecificValue) ? "*" : detail.SpecificValue;

                                        var minus = string.Empty;

                                        // A Not list is marked by a leading '-' on the key, which
                                        // the parser keeps as part of the key when it rebuilds the
                                        // selection list.
                                        if (detail.MMSelectionListType == MMListSelectionType.Not)
                                        {
                                            minus += "-";
                                        }

                                        var fullString = minus + detail.ListBoxFieldName + "~Like:" + wildSpecific + "|";

                                        s += fullString;
                                    }
                                    else
                                    {
                                        // Otherwise each selected item becomes its own part under
                                        // the same field name, so three items give three
                                        // "field~item|" parts.
                                        foreach (var item in selected)
                                        {
                                            var minus = string.Empty;

                                            if (detail.MMSelectionListType == MMListSelectionType.Not)
                                            {
                                                minus += "-";
                                            }

                                            var fullString = minus + detail.ListBoxFieldName + "~" + item + "|";

                                            s += fullString;
                                        }
                                    }
                                }
                            }
                            else if (elem is UC_MMFPriceSelectionBox)
                            {
                                // The price, cost, number and date boxes all follow one pattern.
                                // GetPriceAction builds up to two conditions, and each non-empty
                                // one is written under FieldName1, so a box with two conditions
                                // gives two parts for the same field.
                                var holder = ((UC_MMFPriceSelectionBox)elem);
                                var string1 = GetPriceAction(holder.Selection1);
                                var string2 = GetPriceAction(holder.Selection2);

                                if (!string.IsNullOrEmpty(string1))
                                {
                                    s += holder.FieldName1 + "~" + string1 + "|";
                                }

                                if (!string.IsNullOrEmpty(string2))
                                {
                                    s += holder.FieldName1 + "~" + string2 + "|";
                                }
                            }
                            else if (elem is UC_MMCPriceSelectionBox)
                            {
                                var holder = ((UC_MMCPriceSelectionBox)elem);
                                var string1 = GetPriceAction(holder.Selection1);
                                var string2 = GetPriceAction(holder.Selection2);

                                if (!string.IsNullOrEmpty(string1))
                                {
                                    s += holder.FieldName1 + "~" + string1 + "|";
                                }

                                if (!string.IsNullOrEmpty(string2))
                                {
                                    s += holder.FieldName1 + "~" + string2 + "|";
                                }
                            }
                            else if (elem is UC_MMCostSelectionBox)
                            {
                                var holder = ((UC_MMCostSelectionBox)elem);
                                var string1 = GetPriceAction(holder.Selection1);
                                var string2 = GetPriceAction(holder.Selection2);

                                if (!string.IsNullOrEmpty(string1))
                                {
                                    s += holder.FieldName1 + "~" + string1 + "|";
                                }

                                if (!string.IsNullOrEmpty(string2))
                                {
                                    s += holder.FieldName1 + "~" + string2 + "|";
                                }
                            }
                            else if (elem is UC_MMIntSelectionBox)
                            {
                                var holder = ((UC_MMIntSelectionBox)elem);
                                var string1 = GetPriceAction(holder.Selection1);
                                var string2 = GetPriceAction(holder.Selection2);

                                if (!string.IsNullOrEmpty(string1))
                                {
                                    s += holder.FieldName1 + "~" + string1 + "|";
                                }

                                if (!string.IsNullOrEmpty(string2))
                                {
                                    s += holder.FieldName1 + "~" + string2 + "|";
                                }
                            }
                            else if (elem is UC_MMDateSelectionBox)
                            {
                                var holder = ((UC_MMDateSelectionBox)elem);
                                var string1 = GetPriceAction(holder.Selection1);
                                var string2 = GetPriceAction(holder.Selection2);

                                if (!string.IsNullOrEmpty(string1))
                                {
                                    s += holder.FieldName1 + "~" + string1 + "|";
                                }

                                if (!string.IsNullOrEmpty(string2))
                                {
                                    s += holder.FieldName1 + "~" + string2 + "|";
                                }
                            }

                        }
                        catch { }
                    }
                }

                // With no selection parts the rule applies to all items. The parser skips "ALL"
                // because it has no '~'.
                if (string.IsNullOrEmpty(s))
                {
                    s = "ALL|";
                }

                // The action level is written only when the model has price levels, and
                // keepCurrent takes precedence over any chosen level.
                if (inUI.priceLevels != null && inUI.priceLevels.Count() > 0)
                {
                    if (inUI.keepCurrent)
                    {
                        s += "ACTIONLEVEL~KEEPCURRENTPRICE|";
                    }
                    else
                    {
                        // When SetToPriceLevelEnum holds the enum's zero value, the level is taken
                        // from priceLevels at PriceLevelSelectedIndex. An index outside the list
                        // gives NotSet, which writes no level part.
                        var selectedLevel = inUI.SetToPriceLevelEnum;
                        if (selectedLevel == 0)
                        {
                            var selectedLevelIndex = inUI.PriceLevelSelectedIndex;
                            selectedLevel = selectedLevelIndex >= 0 && selectedLevelIndex < inUI.priceLevels.Count
                                ? inUI.priceLevels[selectedLevelIndex].PriceLevelEnum
                                : SetToPriceLevelEnum.NotSet;
                        }

                        switch (selectedLevel)
                        {
                            case SetToPriceLevelEnum.NotSet:
                                break;
                            case SetToPriceLevelEnum.Retail:
                                s += "ACTIONLEVEL~RETAIL|";
                                break;
                            case SetToPriceLevelEnum.Level1:
                                s += "ACTIONLEVEL~LEVEL1|";
                                break;
                            case SetToPriceLevelEnum.Level2:
                                s += "ACTIONLEVEL~LEVEL2|";
                                break;
                            case SetToPriceLevelEnum.Level3:
                                s += "ACTIONLEVEL~LEVEL3|";
                                break;
                            case SetToPriceLevelEnum.Level4:
                                s += "ACTIONLEVEL~LEVEL4|";
                                break;
                            case SetToPriceLevelEnum.Level5:
                                s += "ACTIONLEVEL~LEVEL5|";
                                break;
                            case SetToPriceLevelEnum.RetailZone:
                                s += "ACTIONLEVEL~RETAILZONE|";
                                break;
                            case SetToPriceLevelEnum.Level1Zone:
                                s += "ACTIONLEVEL~LEVEL1ZONE|";
                                break;
                            case SetToPriceLevelEnum.Level2Zone:
                                s += "ACTIONLEVEL~LEVEL2ZONE|";
                                break;
                            case SetToPriceLevelEnum.Level3Zone:
                                s += "ACTIONLEVEL~LEVEL3ZONE|";
                                break;
                            case SetToPriceLevelEnum.Level4Zone:
                                s += "ACTIONLEVEL~LEVEL4ZONE|";
                                break;
                            case SetToPriceLevelEnum.Level5Zone:
                                s += "ACTIONLEVEL~LEVEL5ZONE|";
                                break;
                            case SetToPriceLevelEnum.CurrentPrice:
                                s += "ACTIONLEVEL~CURRENTPRICE|";
                                break;
                            case SetToPriceLevelEnum.FuturePrice:
                                s += "ACTIONLEVEL~FUTUREPRICE|";
                                break;
                            case SetToPriceLevelEnum.RemoveChange:
                                s += "ACTIONLEVEL~REMOVECHANGE|";
                                break;
                            case SetToPriceLevelEnum.StoreCost:
                                s += "ACTIONLEVEL~STORECOST|";
                                break;
                            case SetToPriceLevelEnum.Sybefen_MSURetail:
                                s += "ACTIONLEVEL~Sybefen_MSURetail|";
                                break;
                            case SetToPriceLevelEnum.Sybefen_MapPriceAmt:
                                s += "ACTIONLEVEL~Sybefen_MapPriceAmt|";
                                break;
                            case SetToPriceLevelEnum.Sybefen_ImapPriceAmt:
                                s += "ACTIONLEVEL~Sybefen_ImapPriceAmt|";
                                break;
                            case SetToPriceLevelEnum.Comp1:
                            case SetToPriceLevelEnum.Comp2:
                            case SetToPriceLevelEnum.Comp3:
                            case SetToPriceLevelEnum.Comp4:
                            case SetToPriceLevelEnum.Comp5:
                            {
                                // Comparison levels write the reverse-mapped long name of the
                                // level's display text instead of a fixed token. When the list has
                                // no matching entry, the enum name is used.
                                var comp = inUI.priceLevels.FirstOrDefault(x => x.PriceLevelEnum == selectedLevel)?.DisplayText
                                    ?? selectedLevel.ToString();
                                s += "ACTIONLEVEL~" + fieldSettingsService.GetReverseMappingLongName(comp) + "|";
                                break;
                            }
                            case SetToPriceLevelEnum.ListPrice:
                                s += "ACTIONLEVEL~LISTPRICE|";
                                break;
                            case SetToPriceLevelEnum.MfgCost:
                                s += "ACTIONLEVEL~MFGCOST|";
                                break;
                            case SetToPriceLevelEnum.MarginSnapshot:
                                s += "ACTIONLEVEL~SnapshotMargin|";
                                break;
                            case SetToPriceLevelEnum.Sku:
                            {
                                // The "Sku: " label is stripped, so "Sku: 1234" writes
                                // "ACTIONLEVEL~SKU1234". The parser takes everything after the
                                // three SKU letters back out.
                                string sku = inUI.skuName;
                                sku = sku.Replace("Sku: ", string.Empty).Trim();
                                s += "ACTIONLEVEL~SKU" + sku + "|";
                                break;
                            }
                            case SetToPriceLevelEnum.Margin:
                            {
                                // The labels "Margin:", "%" and "Percent" are removed, and a
                                // single digit gets a leading zero. So "Margin: 5%" → "5" → "05"
                                // writes "ACTIONLEVEL~MARGIN05", and the parser drops the six
                                // MARGIN letters and reads 5 back.
                                string margin = inUI.marginName;
                                margin = margin.Replace("Margin:", string.Empty).Trim();
                                margin = margin.Replace("%", string.Empty).Trim();
                                margin = margin.Replace("Percent", string.Empty).Trim();

                                if (margin.Length == 1)
                                {
                                    margin = "0" + margin;
                                }

                                s += "ACTIONLEVEL~MARGIN" + margin.Trim() + "|";
                                // A cost basis other than Full adds an ACTIONMARGINCOST part with
                                // the basis token, while Full is left out. The parser sets
                                // costBasis only when this part is present.
                                if (inUI.costBasis != Common.Enums.MarginCostBasis.Full)
                                {
                                    s += "ACTIONMARGINCOST~" + inUI.costBasis.ToToken() + "|";
                                }
                                break;
                            }
                            case SetToPriceLevelEnum.CostBreak:
                                // The cost break name is appended right after COSTBREAK, and the
                                // parser removes those nine letters to recover the name.
                                s += "ACTIONLEVEL~COSTBREAK" + inUI.costBreakName + "|";
                                break;
                            case SetToPriceLevelEnum.FixedRetail:
                            {
                                // The labels "Retail", "Fixed", ":" and "$" are stripped before
                                // parsing, so "Fixed Retail: $9.99" writes "ACTIONSETPRICE~9.99".
                                // Text that still fails to parse writes 0, because TryParse leaves
                                // the out value at zero.
                                decimal.TryParse(inUI.setPrice.Replace("Retail", string.Empty).Replace("Fixed", string.Empty).Replace(":", string.Empty).Replace("$", string.Empty).Trim(), out var putPriceHere);
                                s += $"ACTIONSETPRICE~{putPriceHere}|";
                                break;
                            }
                        }
                    }
                }

                // Unless "none" is checked, one ACTIONADDSUBTRACT part is built from three pieces.
                // The direction is SUB when minus is checked and ADD otherwise. The unit is chosen
                // in the order cents, dollars, percent, with points as the default. The amount
                // comes last.
                if (!inUI.noneChecked)
                {
                    var tempString = string.Empty;
                    var spinAmount = "0";

                    if (inUI.minusChecked)
                    {
                        tempString += "ACTIONADDSUBTRACT~SUB";

                    }
                    else
                    {
                        tempString += "ACTIONADDSUBTRACT~ADD";
                    }

                    if (inUI.centChecked)
                    {
                        tempString += "CENT";
                    }
                    else if (inUI.dollChecked)
                    {
                        tempString += "DOLL";
                    }
                    else if (inUI.percChecked)
                    {
                        tempString += "PERC";
                    }
                    else
                    {
                        tempString += "POIN";
                    }

                    // The amount is turned into text and parsed back, both with the current
                    // culture.
                    spinAmount = inUI.spinAmount.ToString();

                    if (tempString.Contains("CENT"))
                    {
                        s += tempString + (decimal.Parse(spinAmount)).ToString() + "|";
                    }
                    else if (tempString.Contains("PERC"))
                    {
                        // Percent amounts are stored as fractions, so 5 becomes
                        // "ACTIONADDSUBTRACT~ADDPERC0.05", and the parser multiplies by 100 to
                        // restore 5.
                        s += tempString + ((decimal.Parse(spinAmount) * 0.01m)).ToString() + "|";
                    }
                    else
                    {
                        s += tempString + decimal.Parse(spinAmount).ToString() + "|";
                    }
                }

                if (inUI.setMargin != null &&
                    !string.IsNullOrEmpty(inUI.setMargin))
                {
                    // All leading dots are removed, so ".35" is written as "ACTIONSETMARGIN~35".
                    // This also changes setMargin on the model that was passed in.
                    if (inUI.setMargin.StartsWith('.'))
                    {
                        inUI.setMargin = inUI.setMargin.TrimStart('.');
                    }

                    // The value follows the key as it is, with no padding or percent stripping,
                    // unlike the Margin level path.
                    s += "ACTIONSETMARGIN~" + inUI.setMargin + "|";

                    // Only include ACTIONMARGINCOST when a non-default basis is selected.
                    if (inUI.costBasis != Common.Enums.MarginCostBasis.Full)
                    {
                        s += "ACTIONMARGINCOST~" + inUI.costBasis.ToToken() + "|";
                    }
                }

                if (inUI.applyMinMarg)
                {
                    // The UI's SET... rule names, and the APPLY... names the parser stores, are
                    // written as ACTIONAPPLY... keys. An unmatched rule writes nothing.
                    if (inUI.marginRule == "SETMINIMUMMARGINS" || inUI.marginRule == "APPLYMINIMUMMARGINS")
                    {
                        s += "ACTIONAPPLYMINIMUMMARGINS~NONE|";
                    }
                    else if (inUI.marginRule == "SETFIXEDMARGINS" || inUI.marginRule == "APPLYFIXEDMARGINS")
                    {
                        s += "ACTIONAPPLYFIXEDMARGINS~NONE|";
                    }
                    else if (inUI.marginRule == "SETMAXIMUMMARGINS" || inUI.marginRule == "APPLYMAXIMUMMARGINS")
                    {
                        s += "ACTIONAPPLYMAXIMUMMARGINS~NONE|";
                    }                    
                }

                if (inUI.useRounding)
                {
                    s += "ACTIONROUNDING~" + inUI.roundingScheme + "|";
                }

                if (inUI.noDecreases)
                {
                    // The placeholder value NONE gives the part a '~', without which the parser
                    // would skip it. The margin rule parts above use NONE for the same reason.
                    s += "ACTIONNODECREASES~NONE|";
                }

                if (inUI.minMaxEnabled)
                {
                    // Only the strategy name is written. When reading, the parser looks that name
                    // up in the global MINMAXSTRATEGIES config.
                    s += "ACTIONMINMAX~" + inUI.minMaxStrategyName + "|";
                }

                // Any vendor type other than VEND or NON, including null, is written as ALL, so
                // the rule text always ends with a vendor type part.
                switch (inUI.vendorType)
                {
                    case "VEND":
                        s += "ACTIONVENDORTYPE~VEND|";
                        break;
                    case "NON":
                        s += "ACTIONVENDORTYPE~NON|";
                        break;
                    default:
                        s += "ACTIONVENDORTYPE~ALL|";
                        break;
                }
                
                // TrimEnd removes every trailing '|', so the text does not end with an empty part.
                s = s.TrimEnd('|');

                return s;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
                // A failure outside a single control, such as a null skuName or marginName for the
                // chosen level, is logged and returns "ERROR". The parser ignores that text
                // because it has no '~'.
                return "ERROR";
            }
        }

		/// <summary>
		/// Rebuilds the UI model from rule text. Unknown keys become selection fields. A part that
		/// fails to parse is skipped, while other parts still apply. expectsResultField (true for custom groups and SKU exceptions) chooses how a MARGIN
		/// level is read back.
		/// </summary>
		public SavedSelectionUIModel GetUIFromStrategyString(string inCommandString, bool expectsResultField = false)
		{
			// The new model starts with no adjustment ("none" checked), no rounding, no margin
			// rule and empty price texts, so any part absent from the text leaves its setting off.
			try
			{
				var s = new SavedSelectionUIModel
				{
					minusChecked = false,
					noneChecked = true,
					plusChecked = false,
					poinChecked = false,
					percChecked = false,
					dollChecked = false,
					centChecked = false,
					useRounding = false,
					roundingScheme = string.Empty,
					applyMinMarg = false,
					noDecreases = false,
					spinAmount = 0.0m,
					setPrice = string.Empty,
					setMargin = string.Empty
				};

                // A null text gives an empty list, and so a model holding only these defaults.
                var commandList = inCommandString?.Split('|')?.ToList() ?? [];

                // These calls run before parsing so that two plain numeric bounds for one field
                // arrive as a single GREATERLESSEQUAL range part. The default branch below then
                // stores that part as one selection value.
                FixMultiples("StoreCost", commandList);
                FixMultiples("CurrentPrice", commandList);
                FixMultiples("FuturePrice", commandList);

                foreach (var s2 in commandList)
				{
                    try
                    {
                        if (!s2.Contains('~'))
                        {
                            continue;
                        }

                        // Splitting with a limit of two keeps every later '~' in the value. So
                        // "StoreCost~GREATERLESSEQUAL~3~5" gives the key StoreCost and the value
                        // "GREATERLESSEQUAL~3~5".
                        string[] sArray = s2.Split(new char[] { '~' }, 2);

						// Keys are matched without regard to case, but level names and other
						// values below are matched case-sensitively.
						switch (sArray[0].ToUpper(CultureInfo.InvariantCulture))
						{
							case "ACTIONLEVEL":
								// Several levels share a PriceLevelSelectedIndex, and only the
								// enum value set with it differs. LEVEL2 to LEVEL5 all set 3,
								// LEVEL2ZONE to LEVEL5ZONE set 6, and REMOVECHANGE through the
								// Sybefen levels set 9.
								switch (sArray[1])
								{
									// keepCurrent is set here, and index -1 with NotSet records
									// that no level is chosen.
									case "KEEPCURRENTPRICE":
										s.keepCurrent = true;
										s.PriceLevelSelectedIndex = -1;
										s.SetToPriceLevelEnum = SetToPriceLevelEnum.NotSet;
										break;
									case "NOTSET":
										s.PriceLevelSelectedIndex = 0;
										s.SetToPriceLevelEnum = SetToPriceLevelEnum.NotSet;
										break;
									case "RETAIL":
										s.PriceLevelSelectedIndex = 1;
										s.SetToPriceLevelEnum = SetToPriceLevelEnum.Retail;
										break;
									case "LEVEL1":
										s.PriceLevelSelectedIndex = 2;
										s.SetToPriceLevelEnum = SetToPriceLevelEnum.Level1;
										break;
									case "LEVEL2":
										s.PriceLevelSelectedIndex = 3;
										s.SetToPriceLevelEnum = SetToPriceLevelEnum.Level2;
										break;
									case "LEVEL3":
										s.PriceLevelSelectedIndex = 3;
										s.SetToPriceLevelEnum = SetToPriceLevelEnum.Level3;
										break;
									case "LEVEL4":
										s.PriceLevelSelectedIndex = 3;
										s.SetToPriceLevelEnum = SetToPriceLevelEnum.Level4;
										break;
									case "LEVEL5":
										s.PriceLevelSelectedIndex = 3;
										s.SetToPriceLevelEnum = SetToPriceLevelEnum.Level5;
										break;
									case "RETAILZONE":
										s.PriceLevelSelectedIndex = 4;
										s.SetToPriceLevelEnum = SetToPriceLevelEnum.RetailZone;
										break;
									case "LEVEL1ZONE":
										s.PriceLevelSelectedIndex = 5;
										s.SetToPriceLevelEnum = SetToPriceLevelEnum.Level1Zone;
										break;
									case "LEVEL2ZONE":
										s.PriceLevelSelectedIndex = 6;
										s.SetToPriceLevelEnum = SetToPriceLevelEnum.Level2Zone;
										break;
									case "LEVEL3ZONE":
										s.PriceLevelSelectedIndex = 6;
										s.SetToPriceLevelEnum = SetToPriceLevelEnum.Level3Zone;
										break;
									case "LEVEL4ZONE":
										s.PriceLevelSelectedIndex = 6;
										s.SetToPriceLevelEnum = SetToPriceLevelEnum.Level4Zone;
										break;
									case "LEVEL5ZONE":
										s.PriceLevelSelectedIndex = 6;
										s.SetToPriceLevelEnum = SetToPriceLevelEnum.Level5Zone;
										break;
									case "CURRENTPRICE":
										s.PriceLevelSelectedIndex = 7;
										s.SetToPriceLevelEnum = SetToPriceLevelEnum.CurrentPrice;
										break;
									case "FUTUREPRICE":
										s.PriceLevelSelectedIndex = 8;
										s.SetToPriceLevelEnum = SetToPriceLevelEnum.FuturePrice;
										break;
									case "REMOVECHANGE":
										s.SetToPriceLevelEnum = SetToPriceLevelEnum.RemoveChange;
										s.PriceLevelSelectedIndex = 9;
										break;
									case "STORECOST":
										s.SetToPriceLevelEnum = SetToPriceLevelEnum.StoreCost;
										s.PriceLevelSelectedIndex = 9;
										break;
									case "Sybefen_MSURetail":
										s.SetToPriceLevelEnum = SetToPriceLevelEnum.Sybefen_MSURetail;
										s.PriceLevelSelectedIndex = 9;
										break;
									case "Sybefen_MapPriceAmt":
										s.SetToPriceLevelEnum = SetToPriceLevelEnum.Sybefen_MapPriceAmt;
										s.PriceLevelSelectedIndex = 9;
										break;
									case "Sybefen_ImapPriceAmt":
										s.SetToPriceLevelEnum = SetToPriceLevelEnum.Sybefen_ImapPriceAmt;
										s.PriceLevelSelectedIndex = 9;
										break;
									case "SnapshotMargin":
										s.SetToPriceLevelEnum = SetToPriceLevelEnum.MarginSnapshot;
										s.PriceLevelSelectedIndex = 10;
										break;
									default:
									{
										// MARGIN levels are read in two ways. With
										// expectsResultField, the raw text after MARGIN is kept in
										// setMargin and the parsed number goes into marginName.
										// Otherwise only marginName is set, along with index 10.
										// Example: "MARGIN05" gives marginName "5", and text that
										// fails to parse gives "0".
										if(sArray[1].StartsWith("MARGIN"))
										{
                                            s.SetToPriceLevelEnum = SetToPriceLevelEnum.Margin;
                                            if (expectsResultField == true)
                                            {
                                                s.setMargin = sArray[1].Substring(6);
                                                decimal tempMargin;
                                                decimal.TryParse(sArray[1].Substring(6).Replace(":", string.Empty).Replace("%", string.Empty).Trim(), out tempMargin);
                                                s.marginName = tempMargin.ToString();
                                            }
                                            else
                                            {
                                                s.PriceLevelSelectedIndex = 10;
                                                decimal tempMargin;
                                                decimal.TryParse(sArray[1].Substring(6).Replace(":", string.Empty).Replace("%", string.Empty).Replace("Margin", string.Empty).Trim(), out tempMargin);
                                                s.marginName = tempMargin.ToString();
                                            }
                                            break;
                                        }
										else if(sArray[1].StartsWith("SKU"))
										{
                                            s.SetToPriceLevelEnum = SetToPriceLevelEnum.Sku;
                                            s.skuName = sArray[1].Substring(3);
                                            break;
                                        }
                                        else if (sArray[1].StartsWith("Comp1"))
                                        {
                                            s.SetToPriceLevelEnum = SetToPriceLevelEnum.Comp1;
											// The index is "12" followed by the character at
											// position 4, which is the comparison's digit, so
											// "Comp3" gives 123 and "Comp5" gives 125. The other
											// Comp branches below work the same way.
											s.PriceLevelSelectedIndex = Int32.Parse("12" + sArray[1].Substring(4,1));
                                            break;
                                        }
                                        else if (sArray[1].StartsWith("Comp2"))
                                        {
                                            s.SetToPriceLevelEnum = SetToPriceLevelEnum.Comp2;
                                            s.PriceLevelSelectedIndex = Int32.Parse("12" + sArray[1].Substring(4, 1));
                                            break;
                                        }
                                        else if (sArray[1].StartsWith("Comp3"))
                                        {
                                            s.SetToPriceLevelEnum = SetToPriceLevelEnum.Comp3;
                                            s.PriceLevelSelectedIndex = Int32.Parse("12" + sArray[1].Substring(4, 1));
                                            break;
                                        }
                                        else if (sArray[1].StartsWith("Comp4"))
                                        {
                                            s.SetToPriceLevelEnum = SetToPriceLevelEnum.Comp4;
                                            s.PriceLevelSelectedIndex = Int32.Parse("12" + sArray[1].Substring(4, 1));
                                            break;
                                        }
                                        else if (sArray[1].StartsWith("Comp5"))
                                        {
                                            s.SetToPriceLevelEnum = SetToPriceLevelEnum.Comp5;
                                            s.PriceLevelSelectedIndex = Int32.Parse("12" + sArray[1].Substring(4, 1));
                                            break;
                                        }
                                        else if (sArray[1].StartsWith("LISTPRICE"))
                                        {
                                            s.SetToPriceLevelEnum = SetToPriceLevelEnum.ListPrice;                                            
                                            break;
                                        }
                                        else if (sArray[1].StartsWith("MFGCOST"))
                                        {
                                            s.SetToPriceLevelEnum = SetToPriceLevelEnum.MfgCost;
                                            break;
                                        }

                                        // Any level text not matched above is taken as a cost
                                        // break. The nine letters of COSTBREAK are cut off to
                                        // leave the name, so "COSTBREAKBulk" gives "Bulk".
                                        s.SetToPriceLevelEnum = SetToPriceLevelEnum.CostBreak;
										s.PriceLevelSelectedIndex = 11;
                                        s.costBreakName = sArray[1].Substring(9);
                                        break;
									}									
								}
								break;
							case "ACTIONADDSUBTRACT":
								// noneChecked is cleared before the code is examined, so a part
								// with an unknown seven-letter code still turns the adjustment on
								// without setting an amount.
								s.noneChecked = false;
								// The first seven characters hold the direction and unit, such as
								// ADDPERC, and the rest is the amount.
								switch(sArray[1].Substring(0, 7))
								{
									case "ADDPOIN":
										s.plusChecked = true;
										s.poinChecked = true;
										s.spinAmount = decimal.Parse(sArray[1].Substring(7));
										break;
									case "SUBPOIN":
										s.minusChecked = true;
										s.poinChecked = true;
										s.spinAmount = decimal.Parse(sArray[1].Substring(7));
										break;
									case "ADDPERC":
										s.plusChecked = true;
										s.percChecked = true;
										// Percent amounts were stored as fractions and are scaled
										// back here, so "ADDPERC0.05" gives a spin amount of 5.
										s.spinAmount = decimal.Parse(sArray[1].Substring(7)) * 100m;
										break;
									case "SUBPERC":
										s.minusChecked = true;
										s.percChecked = true;
										s.spinAmount = decimal.Parse(sArray[1].Substring(7)) * 100m;
										break;
									case "ADDDOLL":
										s.plusChecked = true;
										s.dollChecked = true;
										s.spinAmount = decimal.Parse(sArray[1].Substring(7));
										break;
									case "SUBDOLL":
										s.minusChecked = true;
										s.dollChecked = true;
										s.spinAmount = decimal.Parse(sArray[1].Substring(7));
										break;
									case "ADDCENT":
										s.plusChecked = true;
										s.centChecked = true;
										// A whole cent amount is used as it is, while a fractional
										// one is read as dollars and shifted two places. So
										// "ADDCENT5" and "ADDCENT0.05" both give 5.
										decimal toCheck = decimal.Parse(sArray[1].Substring(7));
                                        if (toCheck - Math.Truncate(toCheck) == 0m)
                                        {
											s.spinAmount = Convert.ToInt32(toCheck);
                                        }
										else
										{
                                            s.spinAmount = Convert.ToInt32(toCheck * 100m); // Shifts two decimal places to right.
                                        }
                                        
										break;
									case "SUBCENT":
										s.minusChecked = true;
										s.centChecked = true;
                                        decimal toCheck2 = decimal.Parse(sArray[1].Substring(7));
                                        if (toCheck2 - Math.Truncate(toCheck2) == 0m)
                                        {
                                            s.spinAmount = Convert.ToInt32(toCheck2);
                                        }
                                        else
                                        {
                                            s.spinAmount = Convert.ToInt32(toCheck2 * 100m); // Shifts two decimal places to right.
                                        }
                                        break;
								}
								break;
							case "ACTIONROUNDING":
								// useRounding follows the scheme text, so "ACTIONROUNDING~" with
								// an empty value leaves rounding off.
								s.roundingScheme = sArray[1];
								s.useRounding = !string.IsNullOrEmpty(s.roundingScheme);
								break;
							// All three margin rule keys set applyMinMarg. marginRule records the
							// rule in its APPLY form, which GetSelectionFormula also accepts when
							// writing.
							case "ACTIONAPPLYMINIMUMMARGINS":
                                s.applyMinMarg = true;
                                s.marginRule = "APPLYMINIMUMMARGINS";
                                break;
							case "ACTIONAPPLYMAXIMUMMARGINS":
                                s.applyMinMarg = true;
                                s.marginRule = "APPLYMAXIMUMMARGINS";
                                break;
                            case "ACTIONAPPLYFIXEDMARGINS":
                                s.applyMinMarg = true;
                                s.marginRule = "APPLYFIXEDMARGINS";
                                break;
                            case "ACTIONNODECREASES":
                                s.noDecreases = true;
                                break;
							case "ACTIONSETPRICE":
								// The price text is kept as written, and GetSelectionFormula
								// strips its labels and parses it again.
								s.setPrice = sArray[1];
                                s.SetToPriceLevelEnum = SetToPriceLevelEnum.FixedRetail;
								break;
							case "ACTIONSETMARGIN":
								// The value goes into marginName with the Margin level, not into
								// setMargin. A rebuilt model therefore writes it back through the
								// ACTIONLEVEL~MARGIN path, where a single digit such as 5 becomes
								// MARGIN05.
								s.marginName = sArray[1];
                                s.SetToPriceLevelEnum = SetToPriceLevelEnum.Margin;
                                break;
							case "ACTIONMARGINCOST":
								s.costBasis = MarginCostBasisExtensions.FromToken(sArray[1]);
								break;
							case "ACTIONVENDORTYPE":
								// A vendor value other than VEND, NON or ALL leaves vendorType as
								// the model had it.
								switch(sArray[1])
								{
									case "VEND":
                                        s.vendorType = "VEND";
                                        break;
									case "NON":
                                        s.vendorType = "NON";
                                        break;
									case "ALL":
                                        s.vendorType = "ALL";
                                        break;
								}
                                break;
                            case "ACTIONMINMAX":
                                var mostCurrentMinMaxStrategyName = sArray[1];
								
                                // When the lookup finds a stored model, its Name is used.
                                // Otherwise the name from the text is kept and a warning is
                                // logged, so min/max still shows as enabled.
                                var mostCurrentMinMaxStrategy = globalFileConfigService.GetGlobalFileConfigItemPlusJson<MinMaxStrategyModel>(
                                    "MINMAXSTRATEGIES",
									"MODELS",
                                    mostCurrentMinMaxStrategyName)?.Value;

                                s.minMaxEnabled = true;
								s.minMaxStrategyName = mostCurrentMinMaxStrategy?.Name ?? mostCurrentMinMaxStrategyName;

								if (mostCurrentMinMaxStrategy == null)
								{
									logger.LogWarning("MinMax strategy '{MinMaxStrategy}' referenced in rule text was not found in this database.", mostCurrentMinMaxStrategyName);
								}

                                break;

							// These keys carry no setting for the model and are skipped. A bare
							// "ALL" part has already been skipped for having no '~'.
							case "ACTIVE":
							case "ALL":
							case "ACTIONLOCK":
							case "ERROR":
								break;

							default:
                                // The key is kept as it is, including a leading '-' for a Not
                                // list. Repeated keys add their values to one list, so "Color~Red"
                                // and "Color~Blue" give Color → [Red, Blue]. Dollar signs are
                                // removed from each value.
                                string field = sArray[0];
                                if (!s.selectionTabsList.ContainsKey(sArray[0]))
                                {
                                    s.selectionTabsList.Add(sArray[0], new List<string>());
                                }
                                string val = sArray[1].Replace("$", string.Empty);
                                // Normalize boolean-like fields to have "1" or "0".
                                string bareField = field.StartsWith('-') ? field.Substring(1) : field;
                                // The check uses the name without its '-', so a Not list on a
                                // boolean-like field is normalized as well.
                                if (TypeConverterHelper.IsBooleanLikeField(bareField))
                                {
                                    val = TypeConverterHelper.NormalizeBooleanValue(val);
                                }
                                s.selectionTabsList[sArray[0]].Add(val);
                                break;
						}
					}
					catch (Exception)
					{
						
					}
					
				}

				return s;
			}
			catch (Exception ex)
			{
                logger.LogError(ex, ex.Message);
                // A failure outside the per-part handler is logged and returns null rather than a
                // partial model.
                return null;
			}
		}

		/// <summary>
		/// Builds a DataTable whose columns are the public properties of the first non-null item's
		/// runtime type, then adds one row per non-null item. A null list gives an empty table with
		/// no columns, and so does a list holding only nulls.
		/// </summary>
		public DataTable LINQtoDT<T>(IEnumerable<T> vlist)
		{
			var dataTable = new DataTable();
			PropertyInfo[]? listProperties = null;
			if (vlist == null)
			{
				return dataTable;
			}

			foreach (T item in vlist)
			{
				if (item == null)
				{
					continue;
				}

				// Columns are created only once, from the first non-null item, and later items are
				// read through the same PropertyInfo array.
				if (listProperties == null)
				{
					listProperties = item.GetType().GetProperties();
					foreach (PropertyInfo property in listProperties)
					{
						Type columnType = property.PropertyType;
						if (columnType.IsGenericType && columnType.GetGenericTypeDefinition() == typeof(Nullable<>))
						{
							// DataColumn does not accept Nullable<T>, so the underlying type is used.
							columnType = columnType.GetGenericArguments()[0];
						}

						dataTable.Columns.Add(new DataColumn(property.Name, columnType));
					}
				}

				DataRow row = dataTable.NewRow();
				// item is guaranteed non-null by the check above.
				foreach (PropertyInfo property in listProperties)
				{
					object? value = property.GetValue(item, null);
					// A null property value is stored as DBNull.Value, the marker DataRow cells
					// use for a missing value.
					row[property.Name] = value ?? (object)DBNull.Value;
				}

				dataTable.Rows.Add(row);
			}

			return dataTable;
		}

        /// <summary>
        /// Returns the percent change from "from" to "to", rounded to two places with Math.Round's
        /// default to-even rule for midpoints. Example: 80 to 100 gives 25.00, and 3 to 4 gives
        /// 33.33. A missing value or a zero start gives 0 instead of dividing by zero.
        /// </summary>
        public decimal Variance(decimal? from, decimal? to)
        {
            if (!from.HasValue ||
                !to.HasValue ||
                from == 0)
            {
                return 0;
            }
            else
            {
                return Math.Round(((to.Value - from.Value) / from.Value) * 100, 2);
            }
        }

		/// <summary>
		/// Merges repeated numeric parts for one field into a single inclusive range part appended
		/// at the end of the list. Example: "StoreCost~5" and "StoreCost~$3" are removed and
		/// "StoreCost~GREATERLESSEQUAL~3~5" is added, with the smaller number first. A single match
		/// is left alone.
		/// </summary>
		private void FixMultiples(string fieldName, List<string> ruleParts)
		{
			// This is a prefix match, ignoring case, so any part whose key starts with the field
			// name and whose value is a number, including ACTION-less variants, is caught. A part
			// with a leading '-' is not caught.
			var multiples = ruleParts.Where(x => x.StartsWith(fieldName, StringComparison.OrdinalIgnoreCase)
				&& x.Contains('~')
				&& decimal.TryParse(x.Split('~')[1].Replace("$", string.Empty), out _)).ToList();
			if (multiples.Count > 1)
			{
				// With more than two matches, every match is removed, but only the first two
				// values form the range.
				multiples.ForEach(x => ruleParts.Remove(x));
				// The value after the first '~' is a number here. Parts with anything else, such
				// as an operator word, are left in the list as they are.
				decimal.TryParse(multiples.First().Split('~')[1].Replace("$", string.Empty), out var firstNumber);
                decimal.TryParse(multiples.Skip(1).First().Split('~')[1].Replace("$", string.Empty), out var secondNumber);
				
				if (firstNumber <= secondNumber)
				{
					// The key is written with the fieldName given here, so a matched "storecost~5"
					// comes back under "StoreCost". Equal numbers give a range such as 4~4, and
					// the numbers are formatted with the current culture.
					ruleParts.Add($"{fieldName}~GREATERLESSEQUAL~{firstNumber}~{secondNumber}");
				}
				else
				{
                    ruleParts.Add($"{fieldName}~GREATERLESSEQUAL~{secondNumber}~{firstNumber}");
                }
			}
		}
	}
}
