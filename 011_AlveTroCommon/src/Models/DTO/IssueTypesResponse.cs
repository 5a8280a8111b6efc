/*
 * Lists the issue types and priorities a client can choose from, each as an integer value with a
 * name; both lists start empty rather than null.
 */
using System.Collections.Generic;

namespace AlveTro.Common.Models.DTO
{
    public class IssueTypesResponse
    {
        public List<IssueTypeOption> IssueTypes { get; set; } = new List<IssueTypeOption>();
        public List<IssuePriorityOption> Priorities { get; set; } = new List<IssuePriorityOption>();
    }

    public class IssueTypeOption
    {
        public int Value { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Only issue types carry an optional description; priorities have just a value and a name.
        /// </summary>
        public string? Description { get; set; }
    }

    public class IssuePriorityOption
    {
        public int Value { get; set; }
        public string Name { get; set; }
    }
}
