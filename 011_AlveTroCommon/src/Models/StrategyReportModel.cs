/*
 * A flat report row for one strategy step. The FuturePriceAction setter strips every line feed and
 * carriage return so the text stays on one line.
 */
using AlveTro.Common.Enums;
using System;

namespace AlveTro.Common.Models
{
    public class StrategyReportModel
    {
        #region Properties
        private string futurePriceAction;
        public int Sequence { get; set; } = 0;
        public string Name { get; set; }
        public bool Active { get; set; } = false;
        public string Instructions { get; set; }
        public int SkuCount { get; set; } = 0;
        public string? StoreOrGroupHeaderText { get; set; }
        public string? RoundingText { get; set; }
        public StrategyStepType StepType { get; set; }
        public bool UseStoreGroups { get; set; }

        public string FuturePriceAction
        {
            get { return futurePriceAction; }
            // E.g. "Keep\r\nCurrent" is stored as "KeepCurrent". Assigning null throws, because
            // Replace is called on the value.
            set { futurePriceAction = value.Replace("\n", "").Replace("\r", ""); }
        }

        // New property for custom group application
        public string? ApplyToSkusLabel { get; set; }
        #endregion
    }
}
