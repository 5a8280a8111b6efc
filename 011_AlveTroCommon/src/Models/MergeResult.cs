/*
 * Reports a merge action's label and how many records it affected.
 */
namespace AlveTro.Common.Models
{
    public class MergeResult
    {
        public string Action { get; set; }
        public int RecordsAffected { get; set; }
    }
}
