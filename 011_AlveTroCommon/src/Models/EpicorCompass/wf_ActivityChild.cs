/*
 * Links a parent activity to a child activity by their int ids.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class wf_ActivityChild
    {
        public int ParentId { get; set; }
        public int ChildId { get; set; }
    }
}
