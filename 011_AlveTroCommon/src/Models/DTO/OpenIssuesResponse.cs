/*
 * Wraps the list of open issues, which starts empty rather than null.
 */
using System.Collections.Generic;

namespace AlveTro.Common.Models.DTO
{
    public class OpenIssuesResponse
    {
        /// <summary>
        /// Open issues.
        /// </summary>
        public List<OpenIssueOption> Issues { get; set; } = new List<OpenIssueOption>();
    }
}
