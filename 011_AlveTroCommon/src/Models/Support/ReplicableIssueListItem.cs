/*
 * One row of a list of replicable issues, with store and vendor names, an attachment count and the
 * flags HasDatabase, HasScreenshots and HasLogFiles.
 */
namespace AlveTro.Common.Models.Support
{
    public class ReplicableIssueListItem
    {
        public int IssueId { get; set; }
        public string PublicId { get; set; }
        public string Title { get; set; }
        public string Status { get; set; }
        public string Priority { get; set; }
        public string IssueType { get; set; }
        public string StoreNumber { get; set; }
        public string VendorName { get; set; }
        public DateTime CreateDate { get; set; }
        public int AttachmentCount { get; set; }
        public bool HasDatabase { get; set; }
        public bool HasScreenshots { get; set; }
        public bool HasLogFiles { get; set; }
    }
}
