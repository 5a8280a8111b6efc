
namespace AlveTro.Services.Propello;

/// <summary>Result of a Propello product download.</summary>
public sealed record PropelloDownloadResult(
    string FilePath,
    long Bytes,
    bool ColumnsChanged,
    IReadOnlyList<string> ColumnsAdded,
    IReadOnlyList<string> ColumnsRemoved);

/// <summary>Pending-recommendation counts for a Propello store.</summary>
public sealed record PropelloReviewStatus(
    string StoreNumber,
    string StoreName,
    int Pending,
    int WithRetailChange);

/// <summary>
/// One pending repricing bound for Propello: a single SKU with its new retail
/// and optional effective date.
/// </summary>
public sealed record PropelloPriceChange(
    string Sku,
    string StoreNumber,
    decimal NewRetail,
    DateOnly? EffectiveDate);

/// <summary>
/// One proposed row that did not reach the store, with the reason.
/// </summary>
public sealed record PropelloPushFailure(string Sku, string StoreNumber, string Reason);

/// <summary>
/// What came of a proposed push to Propello.
/// </summary>
public sealed record PropelloPushOutcome(
    int Requested,
    int Added,
    int Updated,
    IReadOnlyList<PropelloPushFailure> NotUploaded) {
    /// <summary>
    /// Counts only the rows the service added or updated. Nothing here checks that Uploaded plus
    /// NotUploaded.Count equals Requested, so callers should not assume it. For example, 10
    /// requested, 6 added and 3 updated gives 9 uploaded.
    /// </summary>
    public int Uploaded => Added + Updated;
    /// <summary>
    /// True when no row failed, even if Uploaded is below Requested. An empty request with zero
    /// rows also counts as all uploaded.
    /// </summary>
    public bool AllUploaded => NotUploaded.Count == 0;
}

/// <summary>
/// The operator-facing verdict for a failed Propello operation.
/// </summary>
public sealed record PropelloUserError(PropelloFailureKind Kind, string Title, string Message);
