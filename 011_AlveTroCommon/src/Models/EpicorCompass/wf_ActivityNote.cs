/*
 * Holds one text note on an activity, with its date and time in separate NullableDateTime fields.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class wf_ActivityNote
    {
        public int ActivityNoteId { get; set; }
        public int ActivityId { get; set; }
        public NullableDateTime ActivityDate { get; set; }
        public NullableDateTime ActivityTime { get; set; }
        public string Note { get; set; }
    }
}
