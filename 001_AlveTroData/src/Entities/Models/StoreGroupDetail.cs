/*
 * One store inside a store group, linked by StoreGroupsId, with three required store number
 * strings.
 */
namespace AlveTro.Data.Entities.Models;

public class StoreGroupDetail
{
    public int Id { get; set; }
    public int StoreGroupsId { get; set; }
    public string StoreNumber { get; set; } = null!;
    public string PosstoreNumber { get; set; } = null!;
    public DateTime? LastUpdate { get; set; }
    public string EpicorStoreNumber { get; set; } = null!;
}
