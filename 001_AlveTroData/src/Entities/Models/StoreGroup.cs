/*
 * Entity for a named store group, with a required CreateDate, an optional LastUpdate and an
 * optional ZoneNumber.
 */
namespace AlveTro.Data.Entities.Models;

public class StoreGroup
{
    public int Id { get; set; }
    public string GroupName { get; set; } = null!;
    public DateTime CreateDate { get; set; }
    public DateTime? LastUpdate { get; set; }
    public bool FromMmdataExtractorService { get; set; }

    /// <summary>
    /// Not used.
    /// </summary>
    public bool Active { get; set; }
    public int? ZoneNumber { get; set; }
}
