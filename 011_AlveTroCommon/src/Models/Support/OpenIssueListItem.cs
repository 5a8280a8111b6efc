/*
 * One row of an open-issue list: ids, title, status, priority, type, assignee and creation time,
 * all as plain settable data.
 */
namespace AlveTro.Common.Models.Support
{
    public class OpenIssueListItem
    {
        public int IssueId { get; set; }
        public string PublicId { get; set; }
        public string Title { get; set; }
        public string Status { get; set; }
        public string Priority { get; set; }
        public string IssueType { get; set; }
        public string AssignedTo { get; set; }
        public DateTime CreateDate { get; set; }
    }
}
