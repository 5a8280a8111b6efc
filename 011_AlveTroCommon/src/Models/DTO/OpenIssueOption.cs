using System;

namespace AlveTro.Common.Models.DTO
{
    /// <summary>
    /// One issue of a store as the issue list returns it. Status is the server's text, such as
    /// "New", "InProgress", "ReadyForTesting", "Resolved" or "Closed".
    /// </summary>
    public class OpenIssueOption
    {
        public int IssueId { get; set; }
        public string? PublicId { get; set; }
        public string Title { get; set; } = string.Empty;
        public string? Description { get; set; }
        public string? Status { get; set; }
        public string? IssueType { get; set; }
        public string? Priority { get; set; }
        public int? ContactId { get; set; }
        public DateTime? UpdateDate { get; set; }
    }
}
