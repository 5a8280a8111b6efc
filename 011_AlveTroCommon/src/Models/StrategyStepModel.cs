/*
 * Editable model of one strategy step: its conditions, rounding, future price and MinMax settings,
 * plus an OnDirty event for listeners. No property setter raises the event, so callers must call
 * RaiseDirty after changing state. Clone builds a copy whose condition list and condition objects
 * are new, while GlobalFileConfig is shared with the source.
 */
using AlveTro.Common.Enums;
using AlveTro.Common.Models.DapperModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlveTro.Common.Models
{
    public class StrategyStepModel
    {
        public int Id { get; set; } = 0;

        public int Sequence { get; set; } = 0;

        public string Name { get; set; }

        public string Instructions { get; set; }

        public int SkuCount { get; set; } = 0;

        /// <summary>
        /// Nullable, so an unset value stays distinct from zero; Clone carries a null over as is.
        /// </summary>
        public int? Increases { get; set; } = null;
        public int? Decreases { get; set; } = null;
        public StrategyStepType StepType { get; set; }

        public List<StrategyStepConditionModel> Conditions { get; set; } = new List<StrategyStepConditionModel>();

        public GlobalFileConfig? GlobalFileConfig { get; set; }

        public bool Active { get; set; }

        public bool UseRounding { get; set; } = false;
        public string RoundingSchemeName { get; set; }
        public bool NoDecreases { get; set; } = false;
        public int ApplyToSkusSelectedIndex { get; set; } = 0;
        public string FuturePriceAction { get; set; }
        /// <summary>
        /// Clone copies the original name, sequence and rule text, so a clone keeps the same
        /// originals as its source.
        /// </summary>
        public string? OriginalName { get; set; }
        public int OriginalSequence { get; set; }

        #region MinMax
        public bool MinMaxEnabled { get; set; }
        public string MinMaxStrategyName { get; set; } = string.Empty;
        public string? OriginalRuleText { get; set; }
        #endregion MinMax

        /// <summary>
        /// Clone does not copy this list, so a clone starts with an empty StrategyActions list.
        /// </summary>
        public List<StrategyAction> StrategyActions { get; set; } = new List<StrategyAction>();
        /// <summary>
        /// Handlers are not carried over by Clone, so listeners must subscribe to a clone
        /// separately.
        /// </summary>
        public event EventHandler? OnDirty;

        /// <summary>
        /// Raise this event whenever your step has changed state so ViewModels
        /// can refresh UI and SqlPreview forcibly recalculates.
        /// </summary>
        public void RaiseDirty() => OnDirty?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Each condition is cloned, so editing a clone's conditions leaves the source's conditions
        /// intact. GlobalFileConfig is the same object in both.
        /// </summary>
        public StrategyStepModel Clone()
        {
            return new StrategyStepModel
            {
                Id = this.Id,
                Sequence = this.Sequence,
                Name = this.Name,
                Instructions = this.Instructions,
                SkuCount = this.SkuCount,
                Increases = this.Increases,
                Decreases = this.Decreases,
                StepType = this.StepType,
                GlobalFileConfig = this.GlobalFileConfig,
                Active = this.Active,
                UseRounding = this.UseRounding,
                RoundingSchemeName = this.RoundingSchemeName,
                NoDecreases = this.NoDecreases,
                ApplyToSkusSelectedIndex = this.ApplyToSkusSelectedIndex,
                FuturePriceAction = this.FuturePriceAction,
                Conditions = Conditions
                                .Select(c => c.Clone())
                                .ToList(),
                OriginalName = this.OriginalName,
                OriginalSequence = this.OriginalSequence,
                OriginalRuleText = this.OriginalRuleText,
                MinMaxEnabled = this.MinMaxEnabled,
                MinMaxStrategyName = this.MinMaxStrategyName
            };
        }
    }
}
