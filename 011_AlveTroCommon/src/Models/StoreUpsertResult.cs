namespace AlveTro.Common.Models
{
  /// <summary>
  /// Result of a store upsert operation
  /// </summary>
  public class StoreUpsertResult
  {
    /// <summary>
    /// StoreID of the created/updated record
    /// </summary>
    public int StoreId { get; set; }

    /// <summary>
    /// True if this was a new store creation (INSERT)
    /// </summary>
    public bool Created { get; set; }

    /// <summary>
    /// True if an existing unclaimed store was claimed (UPDATE)
    /// </summary>
    public bool Claimed { get; set; }

    /// <summary>
    /// Error message if operation failed
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Full store object with updated data
    /// </summary>
    public RSStore? Store { get; set; }
  }
}
