namespace AlveTro.Common.Services.Background
{
    /// <summary>
    /// Per-run options for a Data Update (see <see cref="DataUpdatePlanner.Plan"/>): which sides to
    /// refresh and whether to run the pricing strategy afterwards.
    /// </summary>
    public sealed class DataUpdateOptions
    {
        /// <summary>Include the POS import side. At least one of <c>IncludePos</c> and
        /// <c>IncludeVendor</c> must be set for the planner to return any steps; both false =
        /// <c>Plan(...)</c> returns an empty (not throwing) result.</summary>
        public bool IncludePos { get; set; }

        /// <summary>Include the vendor sync side. See <c>IncludePos</c>.</summary>
        public bool IncludeVendor { get; set; }

        /// <summary>After the rebuild, execute the pricing strategy; when clear the strategy step is not
        /// planned at all.</summary>
        public bool ExecuteStrategy { get; set; }
    }
}
