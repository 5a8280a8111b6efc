/*
 * Describes one custom group, tied to a strategy name and a store number. It carries an active
 * flag, a description, rule text and an integer step number.
 */
using System.Diagnostics.CodeAnalysis;


namespace AlveTro.Data.Entities.Models
{
    public class CustomGroup
    {
        public int GroupId { get; set; }

        public string StrategyName { get; set; }

        public string GroupName { get; set; }

        public string StoreNumber { get; set; }

        public bool Active { get; set; }

        public string Description { get; set; }

        public string RuleText { get; set; }
        public int StepNumber { get; set; }

    }
}
