/*
 * Describes a plan with a date range, per-dimension settings held as strings, and bool flags such
 * as Booked, PlanAcrossStores and LastYearLoaded.
 */
namespace AlveTro.Common.Models.EpicorCompass;

public partial class mp_Plan
{
    public int PlanId { get; set; }

    public string PlanName { get; set; } = null!;

    public string PlanDescription { get; set; } = null!;

    public AlveTro.Models.EpicorCompass.NullableDateTime PlanStartDate { get; set; }

    public AlveTro.Models.EpicorCompass.NullableDateTime PlanEndDate { get; set; }

    public bool Booked { get; set; }

    public int PlanTo { get; set; }

    /// <summary>
    /// This is int?, so a plan can have no parent, and the class holds only the id, not a parent
    /// object.
    /// </summary>
    public int? ParentPlanId { get; set; }

    public string? StoreGroupDimensionSettings { get; set; }

    public string? DepartmentDimensionSettings { get; set; }

    public string? ClassDimensionSettings { get; set; }

    public string? FinelineDimensionSettings { get; set; }

    public string? VendorDimensionSettings { get; set; }

    public string? ManufacturerDimensionSettings { get; set; }

    public bool PlanAcrossStores { get; set; }

    public int? PlanPeriod { get; set; }

    public AlveTro.Models.EpicorCompass.NullableDateTime ActualsLastCalculated { get; set; }

    public bool LastYearLoaded { get; set; }
}
