/*
 * Holds one activity status: an id, a name and a description, plus nullable purge, quick-status
 * and supplied flags, a nullable sort order and a nullable SpecialMeaning code.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class wf_Status
    {
        public int StatusId { get; set; }
        public string StatusName { get; set; }
        public string StatusDescription { get; set; }
        public bool? isPurgable { get; set; }
        public int? StatusSortOrder { get; set; }
        public bool? isStatusActivantSupplied { get; set; }
        public bool? isQuickStatus { get; set; }
        public int? SpecialMeaning { get; set; }
    }
}
