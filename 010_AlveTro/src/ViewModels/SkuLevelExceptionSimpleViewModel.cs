/*
 * Holds one SKU-level exception rule for a DevExpress MVVM view. The constructor stores the row
 * values and builds an IInstructionSet from the rule text through the injected factory delegate.
 * Before that, rules that start with "ALL|" are expanded with one store or group term per list
 * entry. Read-only properties such as Active, FuturePriceAction and UseRounding take their values
 * from that instruction set.
 */
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Helper;
using AlveTro.Helper.StrategySelections;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace AlveTro.ViewModels
{
    [POCOViewModel]
    public class SkuLevelExceptionSimpleViewModel : DevExpress.Mvvm.ViewModelBase
    {
        private readonly bool UseStoreGrouping;
        /// <summary>
        /// Turns the final rule string into an instruction set; GetInstructionSet calls it once,
        /// during construction.
        /// </summary>
        private readonly InstructionSetFactoryDelegate instructionSetFactory;
        public virtual ObservableCollection<string> GroupList { get; set; } = new ObservableCollection<string>();
        public virtual List<object> SelectedStores { get; set; } = new List<object>();
        public virtual string Stores { get; set; } = string.Empty;
        public SkuLevelExceptionSimpleViewModel(int id, string sku, string description, string ruleText, bool useStoreGrouping, List<string> storeList, InstructionSetFactoryDelegate instructionSetFactory)
        {
            this.instructionSetFactory = instructionSetFactory;
            ID = id;
            Sku = sku;
            Description = description;
            RuleText = ruleText;
            UseStoreGrouping = useStoreGrouping;
            // RuleText must already be assigned here, because GetInstructionSet tests the RuleText
            // property rather than its ruleText parameter.
            InstructionSet = GetInstructionSet(ruleText, useStoreGrouping, storeList);
        }

        private IInstructionSet GetInstructionSet(string ruleText, bool useStoreGrouping, List<string> storeList)
        {
            string parsedRuleText = ruleText;
            string storeOrGroup = useStoreGrouping ? "StoreGroup" : "StoreNumber";
            // Only "ALL|" rules are expanded; any other text reaches the factory unchanged. For
            // example, with grouping off and stores 1 and 2, "ALL|X" becomes "X", then
            // "X|StoreNumber~1|StoreNumber~2".
            if (RuleText.StartsWith("ALL|"))
            {
                parsedRuleText = parsedRuleText.Substring(4);
                if (useStoreGrouping)
                {
                    // With grouping on, storeList holds the groups; GroupList is still empty
                    // while the constructor runs.
                    foreach (var group in storeList)
                    {
                        // Adds a separator before each term unless the text already ends with one;
                        // an empty remainder, as from "ALL|" alone, gets a leading "|".
                        if (!parsedRuleText.EndsWith("|"))
                        {
                            parsedRuleText += "|";
                        }
                        parsedRuleText += $"{storeOrGroup}~{group}";
                    }
                }
                else
                {
                    foreach (var store in storeList)
                    {
                        if (!parsedRuleText.EndsWith("|"))
                        {
                            parsedRuleText += "|";
                        }
                        parsedRuleText += $"{storeOrGroup}~{store}";
                    }
                }
            }


            return instructionSetFactory(parsedRuleText);
        }

        public virtual bool Active => InstructionSet.IsActive;

        public virtual string Description { get; set; }

        public virtual string ErrorMessage
        {
            get
            {
                // The null check lets this and HasError return empty or false when there is no
                // instruction set; Active, ExceptionType, FuturePriceAction and UseRounding read
                // it directly.
                if (InstructionSet != null && InstructionSet.HasError)
                {
                    return InstructionSet.ErrorMessage;
                }
                return string.Empty;
            }
        }

        public string ExceptionType => InstructionSet.ExceptionType;

        public virtual string FuturePriceAction
        {
            get
            {
                var action = InstructionSet.Action;
                if (InstructionSet.UseRounding)
                {
                    // Marks rounding by appending a suffix, so an action "A" shows as "A+R".
                    action += $"+R";
                }
                return action;
            }
        }

        public virtual bool HasError => InstructionSet != null && InstructionSet.HasError;

        public virtual int ID { get; set; }

        public virtual IInstructionSet InstructionSet { get; set; }

        public virtual bool IsDirty { get; set; }

        public virtual string RuleText { get; set; }

        public virtual string Sku { get; set; }

        /// <summary>
        /// Follows the same flag that chose StoreGroup or StoreNumber terms in the parsed rule.
        /// </summary>
        public virtual string StoreOrGroupHeaderText => UseStoreGrouping ? "Groups" : "Stores";
        
        public virtual bool UseRounding => InstructionSet.UseRounding;
    }
}
