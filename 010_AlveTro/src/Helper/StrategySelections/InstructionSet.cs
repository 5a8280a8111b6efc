/*
 * Parses a pipe-delimited pricing rule into conditions, actions and flags, and writes it back out
 * in the same segment format. The constructor splits the text on '|' and passes the parts to
 * LoadInstructions, which splits each part on '~' and routes it by its first field. ACTION… parts
 * set flags or add StrategyAction entries, ACTIVE and ERROR set state, and other parts with a
 * tilde become StrategyCondition entries. GetRuleText reverses this by joining the conditions,
 * comparison selections and actions formulas with '|'. ActionLevelText, ActionType and
 * FuturePriceAction turn the loaded actions into display text, resolving cost break models and
 * field display names through the injected services, and deleted condition values are forwarded
 * through OnConditionDeleted.
 */
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Extensions;
using AlveTro.Models;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.ViewModels;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;


namespace AlveTro.Helper.StrategySelections
{
    /// <summary>
    /// One instance holds one rule; conditions and actions sit in their lists in the order their
    /// segments appeared, and the formula methods write them back in that same list order.
    /// </summary>
    public class InstructionSet : IInstructionSet
    {
        #region Fields

        /// <summary>
        /// Public multicast callback that receives the ConditionDetail passed on by
        /// ConditionDeleted from conditions created in LoadInstructions; the forwarding uses a null
        /// check, so having no subscriber is allowed.
        /// </summary>
        public Action<ConditionDetail> OnConditionDeleted;

        /// <summary>
        /// These services serve display and name resolution: cost break models come from the global
        /// file config, field display names from field settings, min-max strategy names from the
        /// min-max service, and the primary vendor type plus the levels flag from application
        /// settings.
        /// </summary>
        private readonly IGlobalFileConfigService globalFileConfigService;
        private readonly IFieldSettingsService fieldSettingsService;
        private readonly IMinMaxService minMaxService;
        private readonly ApplicationSettingsService applicationSettingsService;

        /// <summary>
        /// UI index for the apply-to-SKUs choice; its setter also moves strategyVendorSkuType, with
        /// 0 meaning VEND, 1 meaning NON and any other value ALL.
        /// </summary>
        private int applyToSkusSelectedIndex;
        private StrategyVendorSkuType strategyVendorSkuType;

        #endregion Fields

        #region Public Methods
        /// <summary>
        /// Adds to the handler chain rather than replacing it, so several listeners each receive
        /// every deleted condition value.
        /// </summary>
        public void AddOnConditionDeleted(Action<ConditionDetail> action)
        {
            OnConditionDeleted += action;
        }
        /// <summary>
        /// Drops every subscriber at once, including ones attached directly through the public
        /// field.
        /// </summary>
        public void RemoveOnConditionDeleted()
        {
            OnConditionDeleted = null;
        }

        /// <summary>
        /// Filled from an ERROR~ segment during loading; none of the formula methods write
        /// ErrorMessage back into the rule text.
        /// </summary>
        public string ErrorMessage { get; set; } = string.Empty;

        /// <summary>
        /// Written as ACTIONROUNDING~name only while UseRounding is true and this name is not
        /// blank.
        /// </summary>
        public string RoundingName { get; set; } = string.Empty;
        
        /// <summary>
        /// Starts as the name in the ACTIONMINMAX segment and is replaced by the model's Name when
        /// the min-max service finds it; that resolved name is what StrategyActionsFormula writes
        /// back.
        /// </summary>
        public string MinMaxStrategyName { get; set; } = string.Empty;

        /// <summary>
        /// The three lists are created before parsing because LoadInstructions adds to them; a null
        /// or empty text leaves an instance with empty lists and default flags, to be filled
        /// through the setters.
        /// </summary>
        public InstructionSet(string instructionText, IGlobalFileConfigService globalFileConfigService, IFieldSettingsService fieldSettingsService,
            IMinMaxService minMaxService, ApplicationSettingsService applicationSettingsService)
        {
            this.minMaxService = minMaxService;
            this.applicationSettingsService = applicationSettingsService;
            this.fieldSettingsService = fieldSettingsService;
            this.globalFileConfigService = globalFileConfigService;

            StrategyConditions = new List<StrategyCondition>();
            StrategyComparisonSelections = new List<StrategyComparisonSelection>();
            StrategyActions = new List<StrategyAction>();

            if (!string.IsNullOrEmpty(instructionText))
            {
                // Each '|' separated part is one segment; a '~' inside a part separates that
                // segment's fields.
                var instructionParts = instructionText.Split('|');
                LoadInstructions(instructionParts.ToList());
            }
        }

        /// <summary>
        /// Recomputed on every read, so with a cost break action each read queries the global file
        /// config again.
        /// </summary>
        public virtual string Action
        {
            get
            {
                return ActionLevelText();
            }
        }

        /// <summary>
        /// Newtonsoft skips this UI index when serializing; the vendor choice travels as
        /// StrategyVendorSkuType and in the ACTIONVENDORTYPE segment.
        /// </summary>
        [JsonIgnore]
        public int ApplyToSkusSelectedIndex
        {
            get { return applyToSkusSelectedIndex; }
            set
            {
                // Only a changed index updates the type, so writing the current index again leaves
                // strategyVendorSkuType as it is, even if the type was set directly through the
                // StrategyVendorSkuType property.
                if (applyToSkusSelectedIndex != value)
                {
                    applyToSkusSelectedIndex = value;
                    switch (applyToSkusSelectedIndex)
                    {
                        case 0:
                            strategyVendorSkuType = StrategyVendorSkuType.VEND;
                            break;
                        case 1:
                            strategyVendorSkuType = StrategyVendorSkuType.NON;
                            break;
                        default:
                            strategyVendorSkuType = StrategyVendorSkuType.ALL;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// One-letter action code from ActionType, recomputed on each read.
        /// </summary>
        public virtual string ExceptionType
        {
            get
            {
                return ActionType();
            }
        }

        [JsonIgnore]
        public string FuturePriceAction
        {
            get
            {
                // One line for the level or price text, then an indented '   and …' line for the
                // add/subtract adjustment; both use AppendLine, so non-empty output ends with a
                // newline, and the result is empty when neither part has text.
                var sb = new StringBuilder();

                if (StrategyActions != null)
                {
                    var actionLevelText = ActionLevelText();

                    if (!string.IsNullOrEmpty(actionLevelText))
                    {
                        sb.AppendLine(actionLevelText);
                    }

                    if (PlusOrMinus != null)
                    {
                        var addSubtractText = PlusOrMinus.FriendlyString();
                        if (!string.IsNullOrEmpty(addSubtractText))
                        {
                            sb.AppendLine($"   and {addSubtractText}");
                        }
                    }
                }

                return sb.ToString();
            }
        }

        public bool HasError
        {
            get
            {
                return !string.IsNullOrEmpty(ErrorMessage);
            }
        }

        /// <summary>
        /// Written as ACTIVE~TRUE only when set; an inactive rule writes no ACTIVE segment at all.
        /// </summary>
        public bool IsActive { get; set; }

        /// <summary>
        /// Also switches the cost break table heading from Target Margin to Minimum Margin when no
        /// level uses a fixed price.
        /// </summary>
        public bool NoDecreases { get; set; }

        /// <summary>
        /// Written to the rule text only when its unit type is not None; FuturePriceAction shows
        /// its friendly text.
        /// </summary>
        public StrategyPlusOrMinus PlusOrMinus { get; set; }

        public List<StrategyAction> StrategyActions { get; set; }

        public List<StrategyComparisonSelection> StrategyComparisonSelections { get; set; }

        public List<StrategyCondition> StrategyConditions { get; set; }

        /// <summary>
        /// Setting this does not move ApplyToSkusSelectedIndex; only the vendor-type branch of
        /// LoadInstructions sets both together.
        /// </summary>
        public StrategyVendorSkuType StrategyVendorSkuType
        {
            get { return strategyVendorSkuType; }
            set
            {
                if (strategyVendorSkuType != value)
                {
                    strategyVendorSkuType = value;
                }
            }
        }

        /// <summary>
        /// Set only by an ACTIONMINMAX segment that carries a name; when true, the name is written
        /// back even if it is empty.
        /// </summary>
        public bool MinMaxEnabled { get; set; }

        public bool UseRounding { get; set; }

        /// <summary>
        /// Detaches ConditionDeleted from each condition still in the list; conditions already
        /// removed from StrategyConditions keep their subscription.
        /// </summary>
        public void Dispose()
        {
            StrategyConditions?.ForEach(x => x.OnConditionDeleted -= (this.ConditionDeleted));
        }

        public List<object> SelectedStores()
        {
            // Only the first condition named StoreNumber counts; its value texts are returned as
            // objects, and an empty list means there is no store filter.
            var storeSelection = StrategyConditions.Where(x => x.ConditionName == "StoreNumber")?.FirstOrDefault();

            if (storeSelection == null)
            {
                return [];
            }

            return storeSelection.ConditionCollection.Select(x => x.Text).ToList<object>();
        }

        /// <summary>
        /// A null list removes the store condition, and a non-null list replaces its values
        /// wholesale. When no store condition exists, any non-null list, even an empty one, creates
        /// a new Include condition.
        /// </summary>
        public void SetSelectedStores(List<string> selectedStores)
        {
            var storeSelection = StrategyConditions.Where(x => x.ConditionName == "StoreNumber")?.FirstOrDefault();

            if (storeSelection == null)
            {
                if (selectedStores != null)
                {
                    storeSelection = DI.Get<StrategyCondition>();

                    storeSelection.Initialize("StoreNumber", IncludeExclude.Include);

                    foreach (var storeNumber in selectedStores)
                    {
                        storeSelection.ConditionCollection.Add(ConditionDetail.Create("StoreNumber", storeNumber, true));
                    }

                    // The first condition in the list stays unjoined and every later one is marked
                    // as an AND condition, the same rule LoadInstructions applies.
                    if (this.StrategyConditions.Count > 0)
                    {
                        storeSelection.IsAndCondition = true;
                    }
                    // The display collection is rebuilt after values change because
                    // StrategySelectionFormula reads ConditionCollectionDisplay to choose its
                    // output form.
                    storeSelection.RebuildConditionCollectionDisplay();
                    this.StrategyConditions.Add(storeSelection);
                }
            }
            else
            {
                if (selectedStores == null)
                {
                    this.StrategyConditions.Remove(storeSelection);
                }
                else
                {
                    // A fresh collection replaces the old one rather than clearing it, so anything
                    // still holding the previous collection keeps the old values.
                    storeSelection.ConditionCollection = new ObservableCollection<ConditionDetail>();

                    foreach (var storeNumber in selectedStores)
                    {
                        storeSelection.ConditionCollection.Add(ConditionDetail.Create("StoreNumber", storeNumber, true));
                    }
                    storeSelection.RebuildConditionCollectionDisplay();
                }
            }
        }

        /// <summary>
        /// Writes the action section in a fixed order: each StrategyAction, add/subtract, rounding,
        /// min-max, no-decreases, vendor type, active. Example: a Level action MARGIN30 with
        /// rounding R1, vendor type NON and not active gives
        /// ACTIONLEVEL~MARGIN30|ACTIONROUNDING~R1|ACTIONVENDORTYPE~NON.
        /// </summary>
        public string StrategyActionsFormula()
        {
            var result = new StringBuilder();

            if (StrategyActions != null)
            {
                foreach (var strategyAction in StrategyActions)
                {
                    AddTrailingChar(result);
                    result.Append(StrategyActionFormula(strategyAction));
                }
            }

            if (PlusOrMinus != null && PlusOrMinus.AddSubtractUnitType != StrategyAddSubtractUnitType.None)
            {
                AddTrailingChar(result);
                result.Append(PlusOrMinus.ToString());
            }

            if (UseRounding && !string.IsNullOrWhiteSpace(RoundingName))
            {
                AddTrailingChar(result);
                result.Append($"ACTIONROUNDING~{RoundingName}");
            }

            if (MinMaxEnabled)
            {
                AddTrailingChar(result);
                result.Append($"ACTIONMINMAX~{MinMaxStrategyName}");
            }

            if (NoDecreases)
            {
                AddTrailingChar(result);
                result.Append("ACTIONNODECREASES~NONE");
            }

            // Custom-group and SKU-level-exception rules carry no vendor type segment; every other
            // rule writes one, with ALL for any type other than the vendor or non-vendor values.
            if (!IsSpecial())
            {
                AddTrailingChar(result);
                result.Append($"ACTIONVENDORTYPE~{StrategyVendorSkuTypeString(this.StrategyVendorSkuType)}");
            }

            if (IsActive)
            {
                AddTrailingChar(result);
                result.Append("ACTIVE~TRUE");
            }

            return result.ToString();
        }

        /// <summary>
        /// Each comparison selection becomes field~COMPARISON~value1~value2, with '|' between
        /// selections; LoadInstructions never adds to this list, so it is filled only by outside
        /// callers.
        /// </summary>
        public string StrategyComparisonSelectionsFormula()
        {
            var result = new StringBuilder();

            if (StrategyComparisonSelections != null)
            {
                foreach (var strategyComparisonSelection in StrategyComparisonSelections)
                {
                    AddTrailingChar(result);
                    result.Append(StrategyComparisonSelectionFormula(strategyComparisonSelection));
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Conditions are written in list order; one condition with several values can expand into
        /// several '|' separated segments, as StrategySelectionFormula shows.
        /// </summary>
        public string StrategyConditionsFormula()
        {
            var result = new StringBuilder();

            if (StrategyConditions != null)
            {
                foreach (var strategyCondition in StrategyConditions)
                {
                    AddTrailingChar(result);
                    result.Append(StrategySelectionFormula(strategyCondition));
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// AddTrailingChar adds '|' only when the text so far is non-empty and does not already end
        /// with one, so an empty section leaves no doubled separator, and the final trim removes
        /// the pipe left when the action section is empty. Example: condition text A, no
        /// comparisons and action text B give A|B.
        /// </summary>
        public string GetRuleText()
        {
            StringBuilder sb = new StringBuilder();

            var conditionText = StrategyConditionsFormula();
            var comparisonText = StrategyComparisonSelectionsFormula();

            sb.Append(conditionText);
            AddTrailingChar(sb);
            sb.Append(comparisonText);
            AddTrailingChar(sb);
            sb.Append(StrategyActionsFormula());

            return TrimTrailingChar(sb.ToString());
        }

        #endregion Public Methods

        #region Static Methods

        /// <summary>
        /// TrimEnd removes every trailing copy of the character, not just one, so a|| becomes a.
        /// </summary>
        private static string TrimTrailingChar(string formula, char toTrim = '|')
        {
            if (formula.EndsWith(toTrim))
            {
                formula = formula.TrimEnd(toTrim);
            }
            return formula;
        }

        /// <summary>
        /// The builder is converted to a string on each call to test its last character; the
        /// default '|' is the segment delimiter of the rule text.
        /// </summary>
        private static void AddTrailingChar(StringBuilder result, char addChar = '|')
        {
            if (result.Length > 0 && !result.ToString().EndsWith(addChar))
            {
                result.Append(addChar);
            }
        }
        #endregion

        /// <summary>
        /// Only StrategyActions is reset before reloading. Conditions in the list are appended to
        /// the existing ones, and NoDecreases, UseRounding, MinMaxEnabled and IsActive change only
        /// when their own segment is present.
        /// </summary>
        public void UpdateFuturePricePanelSetting(List<string> futurePriceActions)
        {
            StrategyActions = new List<StrategyAction>(); 
            LoadInstructions(futurePriceActions);
        }

        #region Private Methods

        /// <summary>
        /// A Level action takes priority over SetPrice. Other action types give an
        /// empty string.
        /// </summary>
        private string ActionLevelText()
        {
            var result = string.Empty;

            if (StrategyActions != null)
            {
                StrategyAction strategyAction;


                // Only the first Level action is used; a SetPrice action is considered only when
                // there is no Level action.
                strategyAction = StrategyActions.Where(x => x.StrategyActionType == StrategyActionType.Level).FirstOrDefault();
                if(strategyAction != null)
                {
                    // The test is by substring with MARGIN first, so an action containing both
                    // words displays as a margin. Substring(6) drops the first six characters, the
                    // length of MARGIN, so MARGIN30 reads a 30% Margin.
                    if(strategyAction.Action.Contains("MARGIN"))
                    {
                        return "a " + strategyAction.Action.Substring(6) + "% Margin";
                    }
                    else if(strategyAction.Action.Contains("COSTBREAK"))
                    {
                        // Heading of the value column, used when no cost break level uses a fixed
                        // price.
                        var heading = this.NoDecreases ? "Minimum Margin" : "Target Margin";

                        StringBuilder sb = new StringBuilder();
                        // Skips the nine characters of COSTBREAK, so COSTBREAKStd names the
                        // strategy Std.
                        var costOrCostBreakName = strategyAction.Action.Substring(9);
                        sb.AppendLine($"  Using Cost Break Strategy '{costOrCostBreakName}'");

                        // Looks up the named model under COSTBREAKVIEW and MODELS in the global
                        // file config; a null value leads to the not-found line below.
                        var getCostBreakSelection = this.globalFileConfigService.GetGlobalFileConfigItemPlusJson<CostBreakJSONModel>("COSTBREAKVIEW", "MODELS", costOrCostBreakName);

                        var costBreakSelection = getCostBreakSelection?.Value;

                        if (costBreakSelection != null)
                        {
                            var costBreakModel = costBreakSelection.AsCostBreakModel();
                            var options = costBreakModel?.Levels;
                            // A model with no levels produces only the strategy line, with no
                            // table.
                            if (options?.Count > 0)
                            {
                                var anyUseFixedPrice = options.Any(l => l.UseFixedPrice);
                                var anyNotUseFixedPrice = options.Any(l => !l.UseFixedPrice);

                                // Mixed levels give Fixed $ / Margin, all-fixed levels give Fixed
                                // $, and levels with no fixed price use the margin heading chosen
                                // above.
                                var thirdHeading = anyUseFixedPrice && anyNotUseFixedPrice ? "Fixed $ / Margin" : anyUseFixedPrice ? "Fixed $" : heading;

                                // Header columns are padded to 14 characters to line up with the
                                // rows; the Replace calls turn FromAmount and ToAmount into From
                                // Amt and To Amt.
                                sb.AppendLine($"\t{"FromAmount".Replace("Amount", " Amt").PadLeft(14)}\t{"ToAmount".Replace("Amount", " Amt").PadLeft(14)}\t  \t{thirdHeading.PadLeft(14)}");

                                foreach (var option in options)
                                {
                                    string whatIsUsed;
                                    // Each row shows either the target margin in percent format
                                    // with two decimals, so 0.25 shows as 25.00 with the culture's
                                    // percent sign, or the fixed price as currency.
                                    if (!option.UseFixedPrice)
                                    {
                                        whatIsUsed = option.TargetMargin.ToString("p2");
                                    }
                                    else
                                    {
                                        whatIsUsed = option.FixedPrice.ToString("C2");
                                    }
                                    sb.AppendLine($"\t{option.FromAmount.ToString("C2").PadLeft(14)}\t{option.ToAmount.ToString("C2").PadLeft(14)}\t=>\t{whatIsUsed.PadLeft(14)}");
                                }
                            }
                        }
                        else
                        {
                            sb.AppendLine($"  Cost Break Strategy '{costOrCostBreakName}' not found.");
                        }

                        return sb.ToString();
                    }
                    else if(strategyAction.Action == "REMOVECHANGE")
                    {
                        return "$0.00 (Remove Change)";
                    }
                    else
                    {
                        // Other Level actions go to StrategyStepSummaryText with the raw action,
                        // its display name, the primary vendor type and the levels flag from
                        // application settings, plus a mapper so that helper can show display
                        // names for any other fields it mentions.
                        var cleanName = this.fieldSettingsService.NameMapping(strategyAction.Action).DisplayText;
                        return StrategyStepSummaryText.LevelActionText(
                            strategyAction.Action,
                            cleanName,
                            this.applicationSettingsService.PrimaryVendorType,
                            this.applicationSettingsService.UsesObriToLevels(),
                            field => fieldSettingsService.NameMapping(field).DisplayText);
                    }
                }

                strategyAction = StrategyActions.Where(m => m.StrategyActionType == StrategyActionType.SetPrice).FirstOrDefault();
                if(strategyAction != null)
                {
                    // SetPrice shows its action text after a dollar sign, so 4.99 reads to $4.99.
                    return "to $" + strategyAction.Action;
                }
            }

            // Empty when there are no actions, or when neither a Level nor a SetPrice action
            // exists.
            return result;
        }

        /// <summary>
        /// This returns a one-letter code: M for margin or percent, C for cost break, D for other
        /// manual levels, S for rate, R for amount, U when nothing matches. Checks run in the order
        /// shown, so a Level action wins over the rest.
        /// </summary>
        private string ActionType()
        {
            if (StrategyActions != null)
            {
                StrategyAction strategyAction;

                strategyAction = StrategyActions.Where(x => x.StrategyActionType == StrategyActionType.Level).FirstOrDefault();
                if (strategyAction != null)
                {
                    // Same substring order as ActionLevelText, so the code letter and the display
                    // text agree for a Level action.
                    if (strategyAction.Action.Contains("MARGIN"))
                    {
                        return "M";
                    }
                    else if (strategyAction.Action.Contains("COSTBREAK"))
                    {
                        return "C";
                    }
                    else
                    {
                        return "D";
                    }
                }

                strategyAction = StrategyActions.Where(x => x.StrategyActionType == StrategyActionType.SetMargin).FirstOrDefault();
                if (strategyAction != null)
                {
                    return "M";
                }

                strategyAction = StrategyActions.Where(x => x.StrategyActionType == StrategyActionType.SetLevelRate).FirstOrDefault();
                if (strategyAction != null)
                {
                    return "S";
                }

                strategyAction = StrategyActions.Where(x => x.StrategyActionType == StrategyActionType.SetPrice).FirstOrDefault();
                if (strategyAction != null)
                {
                    return "R";
                }
            }

            return "U";
        }

        /// <summary>
        /// Forwards only the deleted detail; the sender is dropped.
        /// </summary>
        private void ConditionDeleted(object sender, ConditionDetail e)
        {
            this.OnConditionDeleted?.Invoke(e);
        }

        /// <summary>
        /// Maps a stored operator keyword to the phrase kept in ConditionEquals.
        /// StrategySelectionFormula maps these phrases back, so both tables must change together.
        /// Unknown keywords pass through unchanged.
        /// </summary>
        private string convertedConditionValue(string value)
        {
            var result = value switch
            {
                "EQUAL" => "is = to",
                "GREATER" => "is > than",
                "GREATEREQUAL" => "is >= to",
                "LESS" => "is < than",
                "LESSEQUAL" => "is <= to",
                "GREATERLESS" => "> and <",
                "GREATERLESSEQUAL" => ">= and <=",
                _ => value,
            };
            return result;
        }

        /// <summary>
        /// Counterpart of StrategyVendorSkuTypeString for the short codes; any value other than
        /// VEND or NON becomes ALL.
        /// </summary>
        private StrategyVendorSkuType GetStrategyVendorSkuType(string vendorAction)
        {
            StrategyVendorSkuType result;

            switch (vendorAction)
            {
                case "VEND":
                    result = StrategyVendorSkuType.VEND;
                    break;
                case "NON":
                    result = StrategyVendorSkuType.NON;
                    break;
                default:
                    result = StrategyVendorSkuType.ALL;
                    break;
            }

            return result;
        }

        /// <summary>
        /// True when any action's text is exactly CUSTOMGROUPS or SKULEVELEXCEPTIONS; the
        /// comparison is case-sensitive.
        /// </summary>
        private bool IsSpecial()
        {
            var results = StrategyActions.Where(x => x.Action == "CUSTOMGROUPS" || x.Action == "SKULEVELEXCEPTIONS");
            if (results.FirstOrDefault() != null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Each part is handled inside its own try. A part that throws, such as ACTIONADDSUBTRACT
        /// with no value field, is logged and skipped while later parts still load. Conditions that
        /// receive values are collected in handledConditions so their display collections are
        /// rebuilt once at the end, not after each value.
        /// </summary>
        private void LoadInstructions(List<string> instructionParts)
        {
            // Every part is wrapped up front so the generic action branch can count how many parts
            // share a key.
            var instructionParts2 = instructionParts.Select(x => new InstructionPart(x)).ToList();
            // First fields of generic actions already added during this load.
            var usedMinMaxForHighCostBypass = new List<string>(4);
            var handledConditions = new List<StrategyCondition>();

            foreach (var text in instructionParts)
            {
                
                try
                {


                    var actionParts = text.Split('~');

                    // The ACTION prefix test ignores case. ACTIVE does not start with ACTION, so
                    // it reaches its own branch below. The named ACTION… segments are checked
                    // before the generic branch, which would otherwise turn them into
                    // StrategyAction entries.
                    if (text.ToUpper(CultureInfo.InvariantCulture).StartsWith("ACTION", StringComparison.InvariantCulture))
                    {
                        if (text.ToUpper(CultureInfo.InvariantCulture).StartsWith("ACTIONROUNDING", StringComparison.InvariantCulture))
                        {
                            // ACTIONROUNDING with no value, or a blank one, turns rounding off.
                            RoundingName = actionParts.Length > 1 ? actionParts[1] : string.Empty;
                            UseRounding = !string.IsNullOrWhiteSpace(RoundingName);
                        }
                        else if (text.ToUpper(CultureInfo.InvariantCulture).StartsWith("ACTIONNODECREASES", StringComparison.InvariantCulture))
                        {
                            // Any value after the tilde is ignored; the writer emits
                            // ACTIONNODECREASES~NONE.
                            NoDecreases = true;   
                        }
                        else if (text.ToUpper(CultureInfo.InvariantCulture).StartsWith("ACTIONMINMAX", StringComparison.InvariantCulture))
                        {
                            // Without a name the segment is ignored and min-max settings stay as
                            // they were.
                            if(actionParts.Length > 1)
                            {
                                MinMaxEnabled = true;
                                MinMaxStrategyName = actionParts[1];
                                var val = this.minMaxService.GetMinMaxStrategyModel(actionParts[1]);
                                // A failed lookup keeps the raw name from the text, and a found
                                // model with a null Name keeps it too.
                                if (val.IsSuccess)
                                {
                                    MinMaxStrategyName = val.Value.Name ?? actionParts[1];
                                }
                            }

                        }
                        else if (text.ToUpper(CultureInfo.InvariantCulture).StartsWith("ACTIONADDSUBTRACT", StringComparison.InvariantCulture))
                        {
                            // Needs a value field; without one the index throws and the catch
                            // below skips the part.
                            PlusOrMinus = new StrategyPlusOrMinus(actionParts[1]);
                        }
                        else if (text.ToUpper(CultureInfo.InvariantCulture).StartsWith("ACTIONVENDORTYPE", StringComparison.InvariantCulture))
                        {
                            // Sets the type first, then moves the index to the matching slot.
                            // GetStrategyVendorSkuType returns only VEND, NON or ALL, so the index
                            // setter maps back to the same type.
                            StrategyVendorSkuType = GetStrategyVendorSkuType(actionParts[1]);
                            switch (StrategyVendorSkuType)
                            {
                                case StrategyVendorSkuType.VEND:
                                case StrategyVendorSkuType.Vendor:
                                    ApplyToSkusSelectedIndex = 0;
                                    break;
                                case StrategyVendorSkuType.NON:
                                case StrategyVendorSkuType.NonVendor:
                                    ApplyToSkusSelectedIndex = 1;
                                    break;
                                case StrategyVendorSkuType.ALL:
                                case StrategyVendorSkuType.All:
                                    ApplyToSkusSelectedIndex = 2;
                                    break;
                            }
                        }
                        else
                        {
                            // Counts parts whose InstructionPart key matches this part's first
                            // field, ignoring case. At 50 or fewer matches, only the first action
                            // for each first field (exact case) is added. Above 50, every such
                            // part is added.
                            var count = instructionParts2.Where(x => x.Key.Equals(actionParts[0], StringComparison.OrdinalIgnoreCase)).Count();
                            if (count <= 50)
                            {
                                if (!usedMinMaxForHighCostBypass.Contains(actionParts[0]))
                                {
                                    usedMinMaxForHighCostBypass.Add(actionParts[0]);
                                    var action1 = new StrategyAction(actionParts);
                                    StrategyActions.Add(action1);
                                }
                            }
                            else
                            {
                                var action2 = new StrategyAction(actionParts);
                                StrategyActions.Add(action2);
                            }
                        }
                    }
                    else if (text.StartsWith("ACTIVE", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // An unparseable value sets false; with no value field the index throws
                        // first, and IsActive keeps its prior value.
                        IsActive = bool.TryParse(actionParts[1], out var isActive) && isActive;
                    }
                    else if (text.StartsWith("ERROR", StringComparison.CurrentCultureIgnoreCase))
                    {
                        // Keeps only the text between the first and second tilde; any later fields
                        // are dropped.
                        ErrorMessage = actionParts[1];
                    }
                    else if (actionParts.Length > 1)
                    {
                        // name~value is one value of a list condition. A leading '-' marks an
                        // exclusion and is removed from the name.
                        if (actionParts.Length == 2)
                        {
                            var condition = DI.Get<StrategyCondition>();

                            if (text.StartsWith('-'))
                            {
                                condition.Initialize(actionParts[0].Substring(1), IncludeExclude.Exclude);
                            }
                            else
                            {
                                condition.Initialize(actionParts[0], IncludeExclude.Include);
                            }
                            condition.OnConditionDeleted += ConditionDeleted;

                            // Conditions are matched by name only, so StoreNumber~1|StoreNumber~2
                            // becomes one condition holding both values, and a later part with the
                            // same name keeps the include or exclude setting of the first.
                            var existingStrategyCondition = StrategyConditions.Where(x => x.ConditionName == condition.ConditionName).FirstOrDefault();

                            if (existingStrategyCondition == null)
                            {
                                // ALL shows a fixed All Selections label instead of its value.
                                if (condition.ConditionName == "ALL")
                                {
                                    condition.AddCondition("All Selections");
                                }
                                else
                                {
                                    // Boolean-like fields have their value normalized by
                                    // TypeConverterHelper; other values are stored as written.
                                    condition.AddCondition(NormalizeBooleanConditionValue(condition.ConditionName, actionParts[1]));
                                }

                                // The first condition loaded stays unjoined and each later one
                                // becomes an AND condition.
                                if (this.StrategyConditions.Count > 0)
                                {
                                    condition.IsAndCondition = true;
                                }

                                handledConditions.Add(condition);
                                this.StrategyConditions.Add(condition);
                               
                            }
                            else
                            {
                                existingStrategyCondition.AddCondition(NormalizeBooleanConditionValue(existingStrategyCondition.ConditionName, actionParts[1]));
                                if (handledConditions.Where(x => x.ConditionName == existingStrategyCondition.ConditionName).FirstOrDefault() == null)
                                {
                                    handledConditions.Add(existingStrategyCondition);
                                }
                            }

                        }
                        else if (actionParts.Length == 3)
                        {
                            // name~OPERATOR~value is a single comparison. Currency and percent
                            // signs are removed and the rest is parsed as a decimal, which is 0
                            // when parsing fails.
                            var condition = DI.Get<StrategyCondition>();
                            condition.Initialize(actionParts[0], IncludeExclude.Include);

                            var val = actionParts[2].Replace("$", string.Empty).Replace("%", string.Empty);
                            decimal.TryParse(val, out decimal value);

                            // The field name picks the display form, checked in this order: dates,
                            // percentages, currency, plain numbers, raw text. For example
                            // Margin~GREATER~25 stores 25.00% with the phrase is > than.
                            if (actionParts[0].Contains("LastPriceChange"))
                            {
                                // An unparseable date becomes DateTime.MinValue and is shown as
                                // that date.
                                DateTime.TryParse(actionParts[2], out var dtResult);
                                condition.AddCondition(dtResult.ToShortDateString());
                                condition.ConditionEquals = convertedConditionValue(actionParts[1]);
                            }
                            else if (actionParts[0].Contains("Margin") || actionParts[0].EndsWith("Var"))
                            {
                                condition.AddCondition($"{value:N2}%");
                                condition.ConditionEquals = convertedConditionValue(actionParts[1]);
                            }
                            else if (actionParts[0].Contains("Level") || actionParts[0].Contains("Zone") || actionParts[0].Contains("Retail") || actionParts[0].Contains("Cost")
                                || actionParts[0].Contains("Price") || (actionParts[0].Contains("Comp") && !actionParts[0].Equals("CompA")))
                            {
                                // CompA is left out of this currency group and falls to the later
                                // checks. Digits alone become currency, so Cost~LESS~$5 stores
                                // $5.00 in the current culture; any other text, including one with
                                // a decimal point, is stored as stripped.
                                if (val.All(char.IsNumber))
                                {
                                    condition.AddCondition(value.ToString("C2"));
                                }
                                else
                                {
                                    condition.AddCondition(val);
                                }
                                condition.ConditionEquals = convertedConditionValue(actionParts[1]);
                            }
                            else if (actionParts[0].Equals("Impact") || actionParts[0].Equals("Last12") || actionParts[0].Equals("OnHand")
                                || actionParts[0].Equals("PLV") || actionParts[0].Contains("TaxRate") || actionParts[0].Contains("History"))
                            {
                                condition.AddCondition($"{value:N2}");
                                condition.ConditionEquals = convertedConditionValue(actionParts[1]);
                            }
                            else
                            {
                                condition.AddCondition(val ?? "");
                                condition.ConditionEquals = convertedConditionValue(actionParts[1]);
                            }

                            if (this.StrategyConditions.Count > 0)
                            {
                                condition.IsAndCondition = true;
                            }
                            // Comparison conditions get CanDelete(false) here; list conditions
                            // from name~value parts do not.
                            condition.CanDelete(false);
                            if (handledConditions.Where(x => x.ConditionName == condition.ConditionName).FirstOrDefault() == null)
                            {
                                handledConditions.Add(condition);
                            }
                            // Unlike list conditions, comparison conditions are never merged by
                            // name; each part adds its own entry.
                            this.StrategyConditions.Add(condition);
                        }
                        else if (actionParts.Length == 4)
                        {
                            // name~OPERATOR~low~high is a range. Each bound is parsed on its own,
                            // the condition is marked dual so both values stay together, and
                            // formats follow the same field-name order as the single case.
                            var condition = DI.Get<StrategyCondition>();
                            condition.Initialize(actionParts[0], IncludeExclude.Include);

                            string val = actionParts[2];
                            var isDecimal = false;

                            if (decimal.TryParse(val, out var value))
                            {
                                isDecimal = true;
                            }

                            string val2 = actionParts[3];
                            var isDecimal2 = false;

                            if (decimal.TryParse(val2, out var value2))
                            {
                                isDecimal2 = true;
                            }

                            if (actionParts[0].Contains("LastPriceChange"))
                            {
                                DateTime.TryParse(actionParts[2], out var dtResult);
                                DateTime.TryParse(actionParts[3], out var dtResult2);
                                condition.AddCondition(dtResult.ToShortDateString());
                                condition.AddCondition(dtResult2.ToShortDateString());
                                condition.IsDualCondition = true;
                                condition.ConditionEquals = convertedConditionValue(actionParts[1]);
                            }
                            else if (actionParts[0].Contains("Margin") || actionParts[0].EndsWith("Var"))
                            {
                                condition.AddCondition($"{value:N2}%");
                                condition.AddCondition($"{value2:N2}%");
                                condition.IsDualCondition = true;
                                condition.ConditionEquals = convertedConditionValue(actionParts[1]);
                            }
                            else if (actionParts[0].Contains("Level") || actionParts[0].Contains("Zone") || actionParts[0].Contains("Retail") || actionParts[0].Contains("Cost")
                                || actionParts[0].Contains("Price") || (actionParts[0].Contains("Comp") && !actionParts[0].Equals("CompA")))
                            {
                                // A bound that parses as a decimal is shown as currency; otherwise
                                // its text is kept as written.
                                if (isDecimal)
                                {
                                    condition.AddCondition(value.ToString("C2"));
                                }
                                else
                                {
                                    condition.AddCondition(val);
                                }

                                if (isDecimal2)
                                {
                                    condition.AddCondition(value2.ToString("C2"));
                                }
                                else
                                {
                                    condition.AddCondition(val2);
                                }
                                condition.IsDualCondition = true;
                                condition.ConditionEquals = convertedConditionValue(actionParts[1]);
                            }
                            else if (actionParts[0].Equals("Impact") || actionParts[0].Equals("Last12") || actionParts[0].Equals("OnHand")
                                || actionParts[0].Equals("PLV") || actionParts[0].Contains("TaxRate") || actionParts[0].Contains("History"))
                            {
                                condition.AddCondition($"{value:N2}");
                                condition.AddCondition($"{value2:N2}");
                                condition.IsDualCondition = true;
                                condition.ConditionEquals = convertedConditionValue(actionParts[1]);
                            }
                            else
                            {
                                condition.AddCondition(val ?? "");
                                condition.AddCondition(val2 ?? "");
                                condition.IsDualCondition = true;
                                condition.ConditionEquals = convertedConditionValue(actionParts[1]);
                            }

                            if (this.StrategyConditions.Count > 0)
                            {
                                condition.IsAndCondition = true;
                            }
                            condition.CanDelete(false);

                            if (handledConditions.Where(x => x.ConditionName == condition.ConditionName).FirstOrDefault() == null)
                            {
                                handledConditions.Add(condition);
                            }

                            this.StrategyConditions.Add(condition);
                        }
                        else
                        {
                            // Five or more fields cannot be shown, so the whole part is kept as
                            // text after Unable to Display.
                            var condition = DI.Get<StrategyCondition>();
                            condition.Initialize(actionParts[0], IncludeExclude.Include);
                            condition.AddCondition("Unable to Display: " + text);
                            if (this.StrategyConditions.Count > 0)
                            {
                                condition.IsAndCondition = true;
                            }
                            condition.CanDelete(false);
                            if (handledConditions.Where(x => x.ConditionName == condition.ConditionName).FirstOrDefault() == null)
                            {
                                handledConditions.Add(condition);
                            }
                            this.StrategyConditions.Add(condition);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The part is dropped and loading continues with the next one.
                    Console.WriteLine(MethodHelper.FullMethodName(MethodBase.GetCurrentMethod()), ex.Message);
                }

            }

            // Rebuilt once per touched condition, after all its values are in, so the display
            // reflects every merged value.
            if (handledConditions != null)
            {
                foreach (var condition in handledConditions)
                {
                    condition.RebuildConditionCollectionDisplay();
                }
            }
        }

        /// <summary>
        /// Writes ACTION plus the upper-case type name, then a tilde and the action text. A type
        /// whose name is Active is written without the prefix. Example: a Level action MARGIN30
        /// becomes ACTIONLEVEL~MARGIN30.
        /// </summary>
        private string StrategyActionFormula(StrategyAction strategyAction)
        {
            if (strategyAction != null)
            {
                var parts = new List<string>
                {
                    strategyAction.StrategyActionType.ToString().ToUpper(CultureInfo.InvariantCulture).Trim() == "ACTIVE"
                        ? strategyAction.StrategyActionType.ToString().ToUpper(CultureInfo.InvariantCulture).Trim()
                        : "ACTION" + strategyAction.StrategyActionType.ToString().ToUpper(CultureInfo.InvariantCulture).Trim(),
                    strategyAction.Action
                };
                return string.Join("~", parts);
            }

            return string.Empty;
        }

        /// <summary>
        /// Writes field~COMPARISON, then the first value if set, and the second value only when the
        /// first is also set, so a missing first value drops both.
        /// </summary>
        private string StrategyComparisonSelectionFormula(StrategyComparisonSelection strategyComparisonSelection)
        {
            if (strategyComparisonSelection != null)
            {
                var parts = new List<string>
                {
                    strategyComparisonSelection.FieldName,
                    strategyComparisonSelection.ComparisonType.ToString().ToUpper(CultureInfo.InvariantCulture)
                };

                if (!string.IsNullOrEmpty(strategyComparisonSelection.Compare1))
                {
                    parts.Add(strategyComparisonSelection.Compare1);

                    if (!string.IsNullOrEmpty(strategyComparisonSelection.Compare2))
                    {
                        parts.Add(strategyComparisonSelection.Compare2);
                    }
                }

                return string.Join("~", parts);
            }

            return string.Empty;
        }

        /// <summary>
        /// The output form depends on the size of ConditionCollectionDisplay: two entries write one
        /// comparison and more than two write a range. Any other size, or an operator phrase that
        /// matches nothing, falls through to one segment per value.
        /// </summary>
        private string StrategySelectionFormula(StrategyCondition strategyCondition)
        {
            var result = new StringBuilder();



            if (strategyCondition != null)
            {
                if (strategyCondition.ConditionCollectionDisplay.Count == 2)
                {
                    // this is a single condition

                    var firstPart = strategyCondition.ConditionCollection.First().Text.Replace("$", string.Empty).Replace("%", string.Empty);
                    // The operator phrase is read from the last value's text, with signs removed
                    // and lower-cased before matching.
                    var operand = strategyCondition.ConditionCollection.Last().Text.Replace("$", string.Empty).Replace("%", string.Empty).ToLower(CultureInfo.InvariantCulture);

                    switch (operand)
                    {
                        case "is = to":
                            return strategyCondition.ConditionName + "~EQUAL~" + firstPart;
                        case "is > than":
                            return strategyCondition.ConditionName + "~GREATER~" + firstPart;
                        case "is >= to":
                            return strategyCondition.ConditionName + "~GREATEREQUAL~" + firstPart;
                        case "is < than":
                            return strategyCondition.ConditionName + "~LESS~" + firstPart;
                        case "is <= to":
                            return strategyCondition.ConditionName + "~LESSEQUAL~" + firstPart;
                        case "> and <":
                            // A range phrase in this two-entry form has only one value, so a
                            // literal ERROR field is written in place of the second bound.
                            return strategyCondition.ConditionName + "~GREATERLESS~" + firstPart + "~ERROR";
                        case ">= and <=":
                            return strategyCondition.ConditionName + "~GREATERLESSEQUAL~" + firstPart + "~ERROR";
                    }
                }
                else if (strategyCondition.ConditionCollectionDisplay.Count > 2)
                {
                    var condition1 = strategyCondition.ConditionCollection.First().Text.Replace("$", string.Empty).Replace("%", string.Empty);
                    var condition2 = strategyCondition.ConditionCollection.Last().Text.Replace("$", string.Empty).Replace("%", string.Empty);

                    // In the range form the operator is the second display entry, while the bounds
                    // are the first and last values.
                    var operand = strategyCondition.ConditionCollectionDisplay.Skip(1).First().Text.ToLower(CultureInfo.InvariantCulture);

                    switch (operand)
                    {
                        case "is = to":
                            return $"{strategyCondition.ConditionName}~EQUAL~{condition1}~{condition2}";
                        case "is > than":
                            return $"{strategyCondition.ConditionName}~GREATER~{condition1}~{condition2}";
                        case "is >= to":
                            return $"{strategyCondition.ConditionName}~GREATEREQUAL~{condition1}~{condition2}";
                        case "is < than":
                            return $"{strategyCondition.ConditionName}~LESS~{condition1}~{condition2}";
                        case "is <= to":
                            return $"{strategyCondition.ConditionName}~LESSEQUAL~{condition1}~{condition2}";
                        case "> and <":
                            return $"{strategyCondition.ConditionName}~GREATERLESS~{condition1}~{condition2}";
                        case ">= and <=":
                            return $"{strategyCondition.ConditionName}~GREATERLESSEQUAL~{condition1}~{condition2}";
                    }
                }


                // Fallback: one segment per value, joined by '|', each with a '-' prefix for
                // exclusions and the operator keyword when ConditionEquals holds a known phrase.
                // Example: an excluded StoreNumber with values 1 and 2 gives
                // -StoreNumber~1|-StoreNumber~2, which LoadInstructions merges back into one
                // condition.
                foreach (var strategy in strategyCondition.ConditionCollection)
                {
                    if (result.Length > 0)
                    {
                        AddTrailingChar(result);
                    }

                    if (strategyCondition.IncludeExclude == IncludeExclude.Exclude)
                    {
                        result.Append('-');
                    }
                    string term = string.Empty;
                    // Reverse of convertedConditionValue; an empty or unknown phrase leaves term
                    // empty, and the segment is written as name~value.
                    switch (strategyCondition.ConditionEquals)
                    {
                        case "is = to":
                            term = "EQUAL";
                            break;
                        case "is > than":
                            term = "GREATER";
                            break;
                        case "is >= to":
                            term = "GREATEREQUAL";
                            break;
                        case "is < than":
                            term = "LESS";
                            break;
                        case "is <= to":
                            term = "LESSEQUAL";
                            break;
                        case "> and <":
                            term = "GREATERLESS";
                            break;
                        case ">= and <=":
                            term = "GREATERLESSEQUAL";
                            break;
                    }


                    if (string.IsNullOrEmpty(term))
                    {
                        result.Append($"{strategyCondition.ConditionName}~{strategy.Text.Replace("$", string.Empty).Replace("%", string.Empty)}");
                    }
                    else
                    {
                        result.Append($"{strategyCondition.ConditionName}~{term}~{strategy.Text.Replace("$", string.Empty).Replace("%", string.Empty)}");
                    }
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Only fields that TypeConverterHelper reports as boolean-like have their value
        /// normalized; all others pass through unchanged.
        /// </summary>
        private static string NormalizeBooleanConditionValue(string conditionName, string value)
        {
            if (!TypeConverterHelper.IsBooleanLikeField(conditionName))
                return value;

            return TypeConverterHelper.NormalizeBooleanValue(value);
        }

        /// <summary>
        /// The short and long enum names map to the same code, and anything else is written as ALL,
        /// which GetStrategyVendorSkuType also reads as ALL.
        /// </summary>
        private string StrategyVendorSkuTypeString(StrategyVendorSkuType strategyVendorSkuType)
        {
            string result;

            switch (strategyVendorSkuType)
            {
                case StrategyVendorSkuType.VEND:
                case StrategyVendorSkuType.Vendor:
                    result = "VEND";
                    break;
                case StrategyVendorSkuType.NON:
                case StrategyVendorSkuType.NonVendor:
                    result = "NON";
                    break;
                default:
                    result = "ALL";
                    break;
            }

            return result;
        }

        #endregion Private Methods
    }
}
