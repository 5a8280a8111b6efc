/*
 * Wraps the MarginSnapshotRequest given at construction and exposes its strategy and
 * saved-selection names read-only, next to a settable SKU count.
 */
namespace AlveTro.Common.Models
{
    public class ApplyFuturePriceSetToMarginSnapshotResult
    {
        private readonly MarginSnapshotRequest marginSnapshotRequest;

        public ApplyFuturePriceSetToMarginSnapshotResult(MarginSnapshotRequest marginSnapshotRequest)

        {
            // The names are read from this stored request on every access, not copied at
            // construction.
            this.marginSnapshotRequest = marginSnapshotRequest;
        }

        public string StrategyName
        {
            get { return marginSnapshotRequest.StrategyName; }
        }

        public string SavedSelectionName
        { 
            get { return marginSnapshotRequest.SavedSelectionName; }
        }

        public int SkuCount { get; set; }
    }
}
