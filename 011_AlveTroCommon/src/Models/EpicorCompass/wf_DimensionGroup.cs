/*
 * Holds one dimension group: an id, a name, a nullable supplied flag and a nullable sort order.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class wf_DimensionGroup
    {
        public int DimensionGroupId { get; set; }
        public string DimensionGroupName { get; set; }
        public bool? isDimensionGroupActivantSupplied { get; set; }
        public int? SortOrder { get; set; }
    }
}
