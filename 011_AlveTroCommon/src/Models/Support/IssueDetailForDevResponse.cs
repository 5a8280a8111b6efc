/*
 * Issue detail for a developer: id and description, with lists of comments and attachment info.
 * StagedAttachment adds a file path, and both attachment types format their size the same way.
 */
namespace AlveTro.Common.Models.Support
{
    public class IssueDetailForDevResponse
    {
        public int IssueId { get; set; }
        public string Description { get; set; }
        public List<IssueCommentForDev> Comments { get; set; } = [];
        public List<IssueAttachmentInfo> Attachments { get; set; } = [];
    }

    public class IssueCommentForDev
    {
        public string Comment { get; set; }
        public string CreatedByUserName { get; set; }
        public DateTime CreateDate { get; set; }
        public bool IsFromSupport { get; set; }
        public string CommentType { get; set; } = "";
    }

    public class IssueAttachmentInfo
    {
        public string FileName { get; set; } = "";
        public long FileSizeBytes { get; set; }
        public DateTime CreateDate { get; set; }
        /// <summary>
        /// Bytes under 1024 print as is, under 1048576 (1024 × 1024) as KB with one decimal, and
        /// the rest as MB with no GB tier. So 1536 gives "1.5 KB" and 5 GiB gives "5120.0 MB", with
        /// the number format following the current culture.
        /// </summary>
        public string FileSizeDisplay => FileSizeBytes switch
        {
            < 1024 => $"{FileSizeBytes} B",
            < 1048576 => $"{FileSizeBytes / 1024.0:F1} KB",
            _ => $"{FileSizeBytes / 1048576.0:F1} MB"
        };
    }

    public class StagedAttachment
    {
        public string FileName { get; set; } = "";
        public string FilePath { get; set; } = "";
        public long FileSizeBytes { get; set; }
        public string FileSizeDisplay => FileSizeBytes switch
        {
            < 1024 => $"{FileSizeBytes} B",
            < 1048576 => $"{FileSizeBytes / 1024.0:F1} KB",
            _ => $"{FileSizeBytes / 1048576.0:F1} MB"
        };
    }
}
