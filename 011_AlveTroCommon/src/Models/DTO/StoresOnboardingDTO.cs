namespace AlveTro.Common.Models.DTO
{
    /// <summary>
    /// Lean response for the MM Stores Onboarding page. Carries only what
    /// the page needs to render/sort/filter/join client-side — full
    /// <see cref="StoreIssueListResponse"/> shape (which includes AffectedDocuments +
    /// JsonFilesOutputPaths) is too heavy for hydrating thousands of rows
    /// and is fetched separately when the user expands a row.
    /// </summary>
    public class StoresWithIssuesResponse
    {
        /// <summary>
        /// Each item carries only a count. Issue detail is fetched through StoreIssueListResponse
        /// for the row being expanded.
        /// </summary>
        public List<StoreWithIssuesItem> Stores { get; set; } = new();
        /// <summary>
        /// The total may exceed Stores.Count when the list is a page.
        /// </summary>
        public int TotalCount { get; set; }
    }

    /// <summary>
    /// Minimal slice of <see cref="StoreIssueItem"/>.
    /// </summary>
    public class StoreWithIssuesItem
    {
        /// <summary>
        /// Defaults to empty strings so client-side sorting and filtering never meet null.
        /// </summary>
        public string StoreNumber { get; set; } = "";
        public int VendorId { get; set; }
        public string VendorName { get; set; } = "";
        public int IssueCount { get; set; }
    }

    /// <summary>
    /// Response shape for MM Stores Issues listing endpoints.
    /// Mirrors <see cref="StoreErrorListResponse"/> for now — Onboarding has one
    /// "stores with issues" list, not three tabbed lists like the POSIntegration
    /// Store Errors page.
    /// </summary>
    public class StoreIssueListResponse
    {
        /// <summary>
        /// TotalCount may differ from Issues.Count when results are paged.
        /// </summary>
        public List<StoreIssueItem> Issues { get; set; } = new();
        public int TotalCount { get; set; }
    }
}
