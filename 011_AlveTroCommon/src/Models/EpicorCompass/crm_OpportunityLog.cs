/*
 * Holds one change entry: its own id, an OpportunityId with the same name and type as in
 * crm_Opportunity, a date and a time, a change type number, old and new values as strings, and the
 * source user, terminal and store.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class crm_OpportunityLog
    {
        public int OpportunityLogId { get; set; }
        public int OpportunityId { get; set; }
        public NullableDateTime OpportunityDate { get; set; }
        public NullableDateTime OpportunityTime { get; set; }
        public int? ChangeType { get; set; }
        public string OldValue { get; set; }
        public string NewValue { get; set; }
        public string SourceUser { get; set; }
        public string SourceTerminal { get; set; }
        public string SourceStore { get; set; }
    }
}
