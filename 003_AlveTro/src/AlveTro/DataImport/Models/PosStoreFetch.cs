namespace AlveTro.DataImport.Models;

/// <summary>
/// Per-store outcome of a POS data fetch.
/// </summary>
public sealed record PosStoreFetch(
    string Store,
    int RowsFetched,
    bool Succeeded,
    bool BulkUploadSucceeded,
    string? FailureReason = null);
