namespace AlveTro.Common.Services.Background
{
    /// <summary>
    /// Singleton row (Id = 1, always at most one) tracking a Data Update run's pricing step while it is
    /// waiting for consent, deferred, accepted or applied. An absent row means no pipeline work is
    /// pending. Being a durable row, it survives an app restart.
    /// </summary>
    public sealed class PendingPipelineWork
    {
        public string Token { get; set; } = string.Empty;
        public string StepNames { get; set; } = string.Empty;
        public bool ExecuteStrategy { get; set; }
        /// <summary>
        /// The service also writes "Deferred", "Accepted" and "Applied" into this field.
        /// </summary>
        public string State { get; set; } = "PendingConsent";
        public DateTime CreatedUtc { get; set; }
        public DateTime? DeferUntilUtc { get; set; }
        public int DeferCount { get; set; }
        public string? SelectionRuleText { get; set; }
        public string? ActiveStrategyName { get; set; }

        /// <summary>Parses <see cref="StepNames"/> (comma-separated) into a list. Empty string in →
        /// empty list out.</summary>
        public IReadOnlyList<string> StepList()
        {
            if (string.IsNullOrWhiteSpace(StepNames)) return Array.Empty<string>();
            // Entries are trimmed and empty ones dropped: " ImportPos, ,Rebuild" gives ImportPos
            // and Rebuild. A row marked applied has StepNames '' and so yields an empty list.
            return StepNames.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
