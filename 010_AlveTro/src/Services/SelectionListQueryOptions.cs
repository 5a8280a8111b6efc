namespace AlveTro.Services
{
    /// <summary>
    /// What <see cref="ISelectionListQueryBuilder.BuildUnionQuery"/> needs besides the tables and the
    /// field: the selection list's name, the vendor table its vendor items come from, and whether the
    /// field is a Sybefen planogram code whose description table can be joined.
    /// </summary>
    public class SelectionListQueryOptions
    {
        public string SelectionListName { get; set; } = string.Empty;

        public string VendorTable { get; set; } = string.Empty;

        public bool IsSybefenPlanogramField { get; set; }

        /// <summary>The planogram description table exists, so the description join can be used.</summary>
        public bool SybefenPlanogramTableExists { get; set; }
    }
}
