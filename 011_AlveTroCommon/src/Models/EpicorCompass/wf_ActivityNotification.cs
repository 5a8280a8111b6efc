/*
 * Pairs a string user id with an int activity id.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class wf_ActivityNotification
    {
        public string UserId { get; set; }
        public int ActivityId { get; set; }
    }
}
