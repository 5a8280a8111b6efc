/*
 * Holds one activity type with its default priority, status, category, instructions and points, a
 * dimension group id, and an optional days offset and time of day. The default ids are required
 * ints, so an unset one reads as 0.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class wf_Type
    {
        public int TypeId { get; set; }
        public string TypeName { get; set; }
        public string TypeDescription { get; set; }
        public int DefaultPriority { get; set; }
        public int DefaultStatus { get; set; }
        public int DefaultCategory { get; set; }
        public int DimensionGroupId { get; set; }
        public string DefaultInstructions { get; set; }
        public int? DefaultPoints { get; set; }
        public bool? isTypeActivantSupplied { get; set; }
        public int? TypeDefaultDaysOffset { get; set; }
        public NullableDateTime TypeDefaultTimeOfDay { get; set; }
    }
}
