using AlveTro.Common.Models;

namespace AlveTro.Services;

/// <summary>
/// The outcome of a single-store LorraBex lookup: the store found, if any, and the
/// <see cref="Outcome"/> of the lookup.
/// </summary>
/// <param name="Store">The store this result is about; <c>null</c> when there is none.</param>
public sealed record StoreLookupResult(RSStore? Store, StoreLookupOutcome Outcome);
