/*
 * Names an optional strategy and an optional saved selection for a margin snapshot request.
 */
namespace AlveTro.Common.Models
{
    public class MarginSnapshotRequest
    {
        public string? StrategyName { get; set; }
        public string? SavedSelectionName { get; set; }
    }
}
