/*
 * Holds one status with an id, a name, a description, a special-meaning number and two bool? flags
 * whose null state counts as neither true nor false.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class crm_OpportunityStatus
    {
        public int OpportunityStatusId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int? SpecialMeaning { get; set; }
        public bool? IsPurgable { get; set; }
        public bool? IsActivantSupplied { get; set; }
    }
}
