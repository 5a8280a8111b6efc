/*
 * A backed-up custom group with its strategy, store, rule text and step number; its CustomGroupSku
 * list has no initializer and is null until assigned.
 */
using AlveTro.Common.Models.DapperModels;
using System.Collections.Generic;

namespace AlveTro.Common.Models
{
    public class BackupCustomGroupModel
    {
        public int GroupID { get; set; }
        public string? StrategyName { get; set; }
        public string? GroupName { get; set; }

        public string? StoreNumber { get; set; }

        public bool Active { get; set; }
        public string? Description { get; set; }
        public string? RuleText { get; set; }
        public int StepNumber { get; set; }

        public List<CustomGroupSku> BackupCustomGroupSkus { get; set; }
    }
}
