/*
 * Pairs a role name string with an int activity id.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class wf_ActivityRole
    {
        public string Role { get; set; }
        public int ActivityId { get; set; }
    }
}
