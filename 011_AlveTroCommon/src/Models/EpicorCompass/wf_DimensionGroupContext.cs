/*
 * Places a DDId in a dimension group, with an optional sort position and an optional required
 * flag.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class wf_DimensionGroupContext
    {
        public int DimensionGroupId { get; set; }
        public int? DimensionGroupContextSortOrder { get; set; }
        public int DDId { get; set; }
        public bool? isRequired { get; set; }
    }
}
