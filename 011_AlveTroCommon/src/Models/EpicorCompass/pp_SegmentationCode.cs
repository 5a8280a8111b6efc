/*
 * Keys a segmentation row by a string Code, with an optional description and a decimal
 * PriceSensitivity.
 */
namespace AlveTro.Common.Models.EpicorCompass;

public partial class pp_SegmentationCode
{
    public string Code { get; set; } = null!;

    public string? Description { get; set; }

    public decimal? PriceSensitivity { get; set; }
}
