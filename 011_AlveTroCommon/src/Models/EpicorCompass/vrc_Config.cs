/*
 * Describes a configuration with a name, a description, a required ItemSet, five numbered
 * DetailedOutput flags, and store open, store close and as-of dates.
 */
namespace AlveTro.Common.Models.EpicorCompass;

public partial class vrc_Config
{
    public int ID { get; set; }

    public string? Name { get; set; }

    public string? Description { get; set; }

    public string ItemSet { get; set; } = null!;

    /// <summary>
    /// The five flags are separate bool? properties rather than a collection, so adding a sixth
    /// means adding a property.
    /// </summary>
    public bool? DetailedOutput1 { get; set; }

    public bool? DetailedOutput2 { get; set; }

    public bool? DetailedOutput3 { get; set; }

    public bool? DetailedOutput4 { get; set; }

    public bool? DetailedOutput5 { get; set; }

    public AlveTro.Models.EpicorCompass.NullableDateTime StoreOpenDate { get; set; }

    public AlveTro.Models.EpicorCompass.NullableDateTime StoreCloseDate { get; set; }

    public AlveTro.Models.EpicorCompass.NullableDateTime AsOfDate { get; set; }
}
