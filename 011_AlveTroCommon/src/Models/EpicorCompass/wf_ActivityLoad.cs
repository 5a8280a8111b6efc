/*
 * Holds an activity load row: type and status ids, instructions, optional category and priority,
 * and a user id. Its due is an int DueDay plus a DueTime rather than a calendar date.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class wf_ActivityLoad
    {
        public int ActivityLoadId { get; set; }
        public int TypeId { get; set; }
        public int StatusId { get; set; }
        public string Instructions { get; set; }
        public int? CategoryId { get; set; }
        public int? DueDay { get; set; }
        public NullableDateTime DueTime { get; set; }
        public int? PriorityId { get; set; }
        public string UserId { get; set; }
    }
}
