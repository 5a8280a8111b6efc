/*
 * Holds one band of a rounding scheme, from RangeFrom to RangeTo, with its Rounded value, grouped
 * under SchemeId.
 */
namespace AlveTro.Data.Entities.Models;

public class DRAVEZAPriceLevelRoundingDetail
{
    public int Id { get; set; }
    public int SchemeId { get; set; }
    public decimal RangeFrom { get; set; }
    public decimal RangeTo { get; set; }
    public decimal Rounded { get; set; }

    public DateTime CreateDate { get; set; }

    public DateTime? DeleteDate { get; set; }

    public byte[]? RowVersion { get; set; }

}
