/*
 * Pairs a dimension group id with a SubGroup int; both are required ints.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class wf_DimensionGroupAssociations
    {
        public int DimensionGroupId { get; set; }
        public int SubGroup { get; set; }
    }
}
