/*
 * Records one shopped competitor item: up to three images with matching thumbnails, a price, stock
 * and sale flags, and the linked item number, store and user.
 */
namespace AlveTro.Common.Models.EpicorCompass;

public partial class pp_CompetitorItem
{
    public int Id { get; set; }

    public string? Image1 { get; set; }

    public string? Image2 { get; set; }

    public string? Image3 { get; set; }

    public string? Manufacturer { get; set; }

    public string? Note { get; set; }

    public bool? OnSale { get; set; }

    public decimal? ShoppedPrice { get; set; }

    public string? Source { get; set; }

    public bool? Stocked { get; set; }

    public string? Upc { get; set; }

    /// <summary>
    /// This is int?, so an item may have no competitor, and the class holds only the id, not a
    /// competitor object.
    /// </summary>
    public int? CompetitorId { get; set; }

    public AlveTro.Models.EpicorCompass.NullableDateTime DateShopped { get; set; }

    public string? Description { get; set; }

    public string EagleItemNumber { get; set; } = null!;

    public string? EagleStore { get; set; }

    public string EagleUser { get; set; } = null!;

    public string? EagleUserStore { get; set; }

    public string? ImageThumbnail1 { get; set; }

    public string? ImageThumbnail2 { get; set; }

    public string? ImageThumbnail3 { get; set; }
}
