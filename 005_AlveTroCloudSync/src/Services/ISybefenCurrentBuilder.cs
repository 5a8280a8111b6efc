namespace AlveTro.CloudSync.Services;

/// <summary>
/// Interface for building SYBEFEN current tables from catalog and zone data.
/// </summary>
public interface ISybefenCurrentBuilder
{
    /// <summary>
    /// Builds SybefenCatalogRecordsCurrent by combining SybefenCatalogRecords with SybefenZoneRecords.
    /// </summary>
    /// <param name="localConnectionString">SQL Server connection string for local database.</param>
    /// <param name="onStateChanged">Optional callback for state updates.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Number of records built.</returns>
    Task<int> BuildSybefenCurrentFromCatalogAndZoneAsync(
        string localConnectionString,
        Action<string>? onStateChanged = null,
        CancellationToken cancellationToken = default);
}
