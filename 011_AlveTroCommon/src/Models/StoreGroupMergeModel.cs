/*
 * Groups stores for a merge, with each store entry carrying its own processing flag and error
 * text.
 */
using System.Collections.Generic;

namespace AlveTro.Common.Models
{
  public class StoreGroupMergeModel
  {

    public int StoreGroupId { get; set; }

    public string? GroupName { get; set; }

    public string? GroupTableName { get; set; }

    /// <summary>
    /// Computed from the list on every read, so it follows additions, and it throws if the list is
    /// set to null.
    /// </summary>
    public int StoreCount => StoreGroupMergeModels.Count;

    public List<StoreGroupStoreMergeModel> StoreGroupMergeModels { get; set; } = new List<StoreGroupStoreMergeModel>();
  }

  public class StoreGroupStoreMergeModel
  {
    /// <summary>
    /// A single character, not a string.
    /// </summary>
    public char POSStoreNumber { get; set; }

    public string? VendorStoreNumber { get; set; }

    public string? StoreTableName { get; set; }

    public bool Process { get; set; }

    public string? Error { get; set; }
  }
}
