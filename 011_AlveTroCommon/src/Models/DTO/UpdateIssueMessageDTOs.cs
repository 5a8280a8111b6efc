/*
 * Request bodies for moving an issue through its resolution steps. A developer resolves it with
 * pull request and change details, and a user confirms or rejects a fix with an optional comment.
 * A user can also resolve it or set its status, optionally with system information.
 */
using System.Collections.Generic;

namespace AlveTro.Common.Models.DTO
{
    public class IssueResolveFromDevRequest
    {
        public string PullRequestUrl { get; set; }
        public string CodeChangesSummary { get; set; }
        public string ResolutionDescription { get; set; }
        public string? CommitLog { get; set; }
        public List<string>? ChangedFiles { get; set; }
        public string? ResolutionSummary { get; set; }
        public string? ResolutionType { get; set; } // "Code", "ConfigFix", "Installer"
    }

    public class IssueConfirmFixRequest
    {
        public string? Comment { get; set; }
    }

    public class IssueRejectFixRequest
    {
        public string? Comment { get; set; }
    }

    public class IssueUserResolveRequest
    {
        public string? Comment { get; set; }
        public SystemInfoDto? SystemInfo { get; set; }
    }

    /// <summary>
    /// Status starts as an empty string rather than null until a caller assigns one.
    /// </summary>
    public class IssueUserStatusRequest
    {
        /// <summary>
        /// "Work", "Review", or "Answered by Phone"
        /// </summary>
        public string Status { get; set; } = "";
        public string? Comment { get; set; }
        public SystemInfoDto? SystemInfo { get; set; }
    }
}
