namespace AlveTro.Startup.Services;

/// <summary>
/// Who a SQL Server instance appears to belong to.
/// </summary>
public enum InstanceOwnership
{
    /// <summary>Ownership could not be determined.</summary>
    Unknown,
    /// <summary>The instance hosts AlveTro databases.</summary>
    AlveTro,
    /// <summary>The instance belongs to other software.</summary>
    Foreign,
    /// <summary>The instance has no user databases.</summary>
    Empty
}
