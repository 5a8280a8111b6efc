using System.Collections.Generic;

namespace AlveTro.Common.Models
{
    /// <summary>
    /// Represents a single condition line (e.g., "Department IN 3330,15" or "ItemAuthCode NOT X AND IN A,B")
    /// </summary>
    public class StrategyStepConditionModel
    {
        /// <summary>
        /// Field name: ItemAuthCode, Department, Class, Brand, Supplier, MasterCategory, VCS_Department, VCS_Class, Sku
        /// </summary>
        public string ConditionName { get; set; }

        // If not set, DisplayName defaults to ConditionName.
        private string displayName;
        /// <summary>
        /// A display name that is empty or whitespace counts as unset.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(displayName))
                    return displayName;
                return ConditionName;
            }
            set
            {
                displayName = value;
            }
        }

        /// <summary>
        /// Keyword: "IN" or "NOT" — describes the predicate, not full equality
        /// </summary>
        public string ConditionEquals { get; set; }

        /// <summary>
        /// Values list; 1..n entries separated by "or"
        /// </summary>
        public List<string> Values { get; set; } = new List<string>();

        /// <summary>
        /// ["A","B"] gives "A or B"; an empty list gives an empty string.
        /// </summary>
        public string ValuesDisplay => string.Join(" or ", Values);

        /// <summary>
        /// AND condition chained with previous clause
        /// </summary>
        public bool IsAndCondition { get; set; }

        /// <summary>
        /// Deep copy.
        /// </summary>
        public StrategyStepConditionModel Clone()
        {
            // Copies the backing field, not DisplayName, so a clone without its own display name
            // keeps following its ConditionName.
            return new StrategyStepConditionModel
            {
                ConditionName = this.ConditionName,
                DisplayName = this.displayName,
                ConditionEquals = this.ConditionEquals,
                Values = new List<string>(this.Values),
                IsAndCondition = this.IsAndCondition
            };
        }
    }
}
