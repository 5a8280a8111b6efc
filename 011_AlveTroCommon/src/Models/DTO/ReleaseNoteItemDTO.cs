namespace AlveTro.Common.Models.DTO
{
    /// <summary>
    /// One changelog entry of a release note, as CreateReleaseNoteItemRequest created it.
    /// </summary>
    public class ReleaseNoteItemDTO
    {
        /// <summary>
        /// Category of the change (Added, Fixed, Changed, Deprecated, Removed, Security)
        /// </summary>
        public string Category { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string? Description { get; set; }
        public string? CommitHash { get; set; }
        public int SortOrder { get; set; }
        public string? UserSummary { get; set; }
        public string? TechnicalSummary { get; set; }
        public bool IsInternalOnly { get; set; }
        public string? DocumentationUrl { get; set; }
    }
}
