/*
 * Holds one priority: an id, a name, a description, a nullable sort order and a nullable supplied
 * flag.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class wf_Priority
    {
        public int PriorityId { get; set; }
        public string PriorityName { get; set; }
        public string PriorityDescription { get; set; }
        public int? PrioritySortOrder { get; set; }
        public bool? isPriorityActivantSupplied { get; set; }
    }
}
