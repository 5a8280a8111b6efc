/*
 * Attaches a user id to one type id and status id pair, as wf_TypeLinkRole does for roles.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class wf_TypeLinkUser
    {
        public int TypeId { get; set; }
        public int StatusId { get; set; }
        public string LinkUserId { get; set; }
    }
}
