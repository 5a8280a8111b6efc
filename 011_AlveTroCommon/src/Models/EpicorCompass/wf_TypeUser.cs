/*
 * Pairs a string user id with an int type id.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class wf_TypeUser
    {
        public string UserId { get; set; }
        public int TypeId { get; set; }
    }
}
