/*
 * Attaches a role name to one type id and status id pair.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class wf_TypeLinkRole
    {
        public int TypeId { get; set; }
        public int StatusId { get; set; }
        public string LinkRole { get; set; }
    }
}
