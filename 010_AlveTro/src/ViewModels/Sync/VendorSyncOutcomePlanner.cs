namespace AlveTro.ViewModels.Sync
{
    /// <summary>
    /// Decides whether the sync loop should record a successful vendor sync.
    /// </summary>
    public static class VendorSyncOutcomePlanner
    {
        /// <summary>
        /// Returns true when the sync loop should record a Success result at the end of the run.
        /// Three conditions, all must hold:
        ///   - totalTables > 0 (defensive against an empty subscription list)
        ///   - successfulTables > 0 (defensive: 0/0 shouldn't masquerade as success)
        ///   - EITHER totalTables == successfulTables (every table applied cleanly) OR
        ///     hasCloudChanges is true (the run successfully wrote at least one row/file,
        ///     so even a partial run represents meaningful progress).
        /// </summary>
        public static bool ShouldRecordSyncSucceeded(int totalTables, int successfulTables, bool hasCloudChanges)
        {
            // Examples: (0,0,true) is false; (5,0,true) is false; (5,3,true) is true; (5,3,false)
            // is false; (5,5,false) is true.
            if (totalTables <= 0) return false;
            if (successfulTables <= 0) return false;
            // Cloud changes turn a partial run into success, but only after the two checks above
            // pass.
            if (hasCloudChanges) return true;
            return successfulTables == totalTables;
        }
    }
}
