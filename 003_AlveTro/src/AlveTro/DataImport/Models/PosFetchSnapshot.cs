/*
 * Immutable summary of a POS fetch run. It records whether the connection opened, which stores
 * were found, the per-store results and any fatal reason. The two factories tell an unreachable
 * source apart from a local preparation failure, and both leave the store lists empty.
 */
using System.Collections.Generic;
using System.Linq;

namespace AlveTro.DataImport.Models;

public sealed record PosFetchSnapshot
{
    public bool ConnectionOpened { get; init; }

    public bool ConnectivityFailure { get; init; }

    public IReadOnlyList<string> StoresDiscovered { get; init; } = System.Array.Empty<string>();

    public IReadOnlyList<PosStoreFetch> StoreResults { get; init; } = System.Array.Empty<PosStoreFetch>();

    public string FatalReason { get; init; }

    /// <summary>True when the failure happened locally, before the fetch ran.</summary>
    public bool LocalPreparationFailed { get; init; }

    /// <summary>
    /// Sums RowsFetched over every store result, failed ones included, and gives zero for an empty
    /// list.
    /// </summary>
    public int TotalRowsFetched => StoreResults.Sum(r => r.RowsFetched);

    public static PosFetchSnapshot NotReachable(string reason) => new()
    {
        ConnectionOpened = false,
        ConnectivityFailure = true,
        FatalReason = reason
    };

    public static PosFetchSnapshot LocalFailure(string reason) => new()
    {
        ConnectionOpened = false,
        ConnectivityFailure = false,
        LocalPreparationFailed = true,
        FatalReason = reason
    };
}
