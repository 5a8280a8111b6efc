/*
 * Pairs a string role id with an int type id.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class wf_TypeRole
    {
        public string RoleId { get; set; }
        public int TypeId { get; set; }
    }
}
