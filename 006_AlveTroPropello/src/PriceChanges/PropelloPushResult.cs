namespace AlveTro.Propello.PriceChanges;

/// <summary>The outcome of pushing a store's price changes to Propello.</summary>
/// <param name="Requested">The number of changes the store owes, after the local allow-list.</param>
/// <param name="Added">Changes newly created in Propello.</param>
/// <param name="Updated">Changes that already existed in Propello and were updated in place.</param>
/// <param name="NotUploaded"><c>NotValid</c> failures, already resolved back to the feed's <c>correlationId</c>s.</param>
/// <param name="Chunks">Per-chunk timings, for watching for the 60-second gateway edge on large runs.</param>
public sealed record PropelloPushResult(
	int Requested,
	int Added,
	int Updated,
	IReadOnlyList<PriceChangeFailure> NotUploaded,
	IReadOnlyList<ChunkTiming> Chunks)
{
	/// <summary>How many of the store's changes now exist in Propello.</summary>
	public int Uploaded => Added + Updated;

	/// <summary>Whether every requested change made it across.</summary>
	public bool AllUploaded => NotUploaded.Count == 0;
}
