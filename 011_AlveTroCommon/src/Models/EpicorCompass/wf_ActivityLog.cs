/*
 * Records one history entry for an activity: when it happened, as a split date and time, an
 * optional change type, a comment, the old and new values as text, and the user, terminal and
 * store it came from.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class wf_ActivityLog
    {
        public int ActivityLogId { get; set; }
        public int ActivityId { get; set; }
        public NullableDateTime ActivityDate { get; set; }
        public NullableDateTime ActivityTime { get; set; }
        public int? ChangeType { get; set; }
        public string Comment { get; set; }
        public int? SourceType { get; set; }
        public string HistorySource { get; set; }
        public string OldValue { get; set; }
        public string NewValue { get; set; }
        public string HistorySourceUser { get; set; }
        public string HistorySourceTerminal { get; set; }
        public string HistorySourceStore { get; set; }
    }
}
