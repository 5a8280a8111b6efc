/*
 * Same shape as wf_ActivityQueueHidden: a string user id paired with an int activity id.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class wf_ActivityQueueRead
    {
        public string UserId { get; set; }
        public int ActivityId { get; set; }
    }
}
