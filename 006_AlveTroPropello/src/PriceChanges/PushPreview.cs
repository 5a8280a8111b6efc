namespace AlveTro.Propello.PriceChanges;

/// <summary>The outcome of <see cref="PropelloPriceChangeSource.PreviewPushAsync"/> for one store.</summary>
/// <remarks>
/// This is the whole point of previewing instead of pushing: <see cref="AlreadyImported"/> and
/// <see cref="PendingWithDifferentValue"/> are the edits that would otherwise be applied twice.
/// </remarks>
/// <param name="OtherPending">
/// Changes already pending on some other store — Propello prices per store, so this is unrelated to
/// <see cref="StoreNumber"/> and has nothing in the resolved payload to compare against.
/// </param>
public sealed record PushPreview(
	string StoreNumber,
	IReadOnlyList<PriceChangeRequest> AlreadyImported,
	IReadOnlyList<PendingDifference> PendingWithDifferentValue,
	IReadOnlyList<PriceChangeRequest> New,
	IReadOnlyList<PriceChangeFailure> NotResolvable,
	int OtherPending,
	int OtherPendingWithRetailChange)
{
	/// <summary>The number of requested rows, however they split.</summary>
	public int Requested => AlreadyImported.Count + PendingWithDifferentValue.Count + New.Count
		+ NotResolvable.Count;
}

/// <summary>A requested change whose item and price type are already pending with a different value.</summary>
public sealed record PendingDifference(
	PriceChangeRequest Requested,
	decimal? PendingNewRetail,
	string? PendingEffectiveDate,
	string? PendingSource);
