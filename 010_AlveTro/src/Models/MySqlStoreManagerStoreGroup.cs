/*
 * Internal row for a store group: its id, a one-character store number, a vendor store number and
 * a group name.
 */
namespace AlveTro.Models;

internal class MySqlStoreManagerStoreGroup
{
    public int StoreGroupId { get; set; }
    public char EpicorStoreNumber { get; set; }
    public string VendorStoreNumber { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
}
