using System.Collections.Generic;

namespace AlveTro.Common.Models.DTO
{
    /// <summary>
    /// One onboarding issue of a store, with the documents it affects; StoreWithIssuesItem is the
    /// slim slice of it.
    /// </summary>
    public class StoreIssueItem
    {
        public string StoreNumber { get; set; } = "";
        public int VendorId { get; set; }
        public string VendorName { get; set; } = "";
        public string? Issue { get; set; }
        public List<string> AffectedDocuments { get; set; } = new();
        public List<string> JsonFilesOutputPaths { get; set; } = new();
    }
}
