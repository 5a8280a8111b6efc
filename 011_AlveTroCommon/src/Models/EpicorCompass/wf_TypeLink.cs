/*
 * Links a type and status to a link type code, with an optional days offset, time of day and a
 * flag for using the parent activity's owner.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class wf_TypeLink
    {
        public int TypeId { get; set; }
        public int StatusId { get; set; }
        public int LinkType { get; set; }
        public int? LinkDaysOffset { get; set; }
        public NullableDateTime LinkTimeOfDay { get; set; }
        public bool? UseOwnerOfParentActivity { get; set; }
    }
}
