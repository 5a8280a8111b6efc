using System;

namespace AlveTro.ViewModels
{
    /// <summary>
    /// One row in the "strategy selection" grid.
    /// Surfaces the most recent run's <see cref="SnapshotId"/> + execution
    /// stamp alongside the staleness verdict.
    /// </summary>
    public class StrategyPickerRow : DevExpress.Mvvm.BindableBase
    {
        /// <summary>Name of the strategy.</summary>
        public string StrategyName { get; set; } = string.Empty;

        /// <summary>
        /// Snapshot for the latest execution. <c>null</c> when this strategy
        /// has never been run.
        /// </summary>
        public int? SnapshotId { get; set; }

        /// <summary>
        /// Latest run's completion time in the user's local time zone.
        /// <c>null</c> when there is no prior run.
        /// </summary>
        public DateTime? LastExecutedLocal { get; set; }

        /// <summary>
        /// Display-ready version of <see cref="LastExecutedLocal"/>. Returns
        /// the formatted local timestamp when a run exists, or the literal
        /// "Never run" otherwise.
        /// </summary>
        public string LastExecutedDisplay =>
            LastExecutedLocal?.ToString("g") ?? "Never run";

        /// <summary>
        /// Staleness verdict for the row.
        /// </summary>
        public bool IsCurrent { get; set; }

        /// <summary>
        /// User-facing version of <see cref="IsCurrent"/>:
        /// <c>"Current"</c> or <c>"Not Current"</c>.
        /// </summary>
        public string StatusDisplay => IsCurrent ? "Current" : "Not Current";

        /// <summary>
        /// Short one-line reason attached to <see cref="IsCurrent"/>.
        /// </summary>
        public string StatusReason { get; set; } = string.Empty;

        /// <summary>
        /// The row's checkbox state. Backed by
        /// <see cref="DevExpress.Mvvm.BindableBase.SetValue{T}"/> so
        /// PropertyChanged fires automatically and
        /// <see cref="SelectionChanged"/> is invoked on every toggle.
        /// </summary>
        public bool IsSelected
        {
            // Both checkbox properties use BindableBase's property store, so they raise
            // PropertyChanged without backing fields and default to false.
            get => GetValue<bool>();
            // The callback runs only when the value really changes, because SetValue skips equal
            // values; setting the same state twice does not fire SelectionChanged.
            set => SetValue(value, () => SelectionChanged?.Invoke());
        }

        /// <summary>
        /// True when the user is free to toggle this row.
        /// </summary>
        public bool IsEnabled
        {
            get => GetValue<bool>();
            set => SetValue(value);
        }

        /// <summary>
        /// Optional delegate fired after <see cref="IsSelected"/> flips.
        /// </summary>
        public Action? SelectionChanged { get; set; }
    }
}
