/*
 * Holds one condition as three plain strings: Condition, ConditionText and Value.
 */
namespace AlveTro.Common.Models
{
    public class StrategyStepDetailConditionModel
    {
        #region Properties
        public string Condition { get; set; }
        public string ConditionText { get; set; }
        public string Value { get; set; }
        #endregion
    }
}
