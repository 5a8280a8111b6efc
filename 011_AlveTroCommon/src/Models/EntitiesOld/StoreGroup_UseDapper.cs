/*
 * Names one store group, with an integer id and a creation time.
 */
namespace AlveTro.Common.Models.EntitiesOld;

public class StoreGroup_UseDapper
{
    public int Id { get; set; }
    public string GroupName { get; set; }
    public DateTime CreateDate { get; set; }
}
