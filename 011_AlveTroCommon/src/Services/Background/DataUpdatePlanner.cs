namespace AlveTro.Common.Services.Background
{
    /// <summary>
    /// Decides what a Data Update run actually does, from its options: include-POS and include-vendor
    /// switches, plus the optional strategy pass. Each switch alone gives that side only (selective
    /// refresh); both give the full run.
    ///
    /// The shared rebuild and the strategy pass run only when at least one side was requested — a
    /// refresh with neither side has nothing to rebuild.
    /// </summary>
    public static class DataUpdatePlanner
    {
        /// <summary>The ordered steps this run executes: POS import → vendor sync → rebuild → execute
        /// pricing strategy. The order is fixed, not user-choosable.</summary>
        public static IReadOnlyList<DataUpdateStep> Plan(DataUpdateOptions options)
        {
            var steps = new List<DataUpdateStep>();
            if (options.IncludePos) steps.Add(DataUpdateStep.ImportPos);
            if (options.IncludeVendor) steps.Add(DataUpdateStep.SyncVendor);
            // Returning before Rebuild means ExecuteStrategy on its own plans nothing. IsNoOp
            // depends on this empty result.
            if (steps.Count == 0) return steps;           // nothing requested — a no-op
            // Rebuild is added after whichever imports were planned, so a single rebuild covers
            // one side or both.
            steps.Add(DataUpdateStep.Rebuild);
            if (options.ExecuteStrategy) steps.Add(DataUpdateStep.ExecuteStrategy);
            return steps;
        }

        /// <summary>True when the options describe a pointless refresh (neither side on) — the UI should
        /// refuse to start such a run, not run an empty one.</summary>
        public static bool IsNoOp(DataUpdateOptions options) => Plan(options).Count == 0;
    }
}
