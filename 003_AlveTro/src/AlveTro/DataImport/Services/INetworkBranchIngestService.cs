/*
 * Ingests BisTrack branches, with an optional status callback and cancellation, and returns a
 * NetworkIngestResult.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace AlveTro.DataImport.Services;

public interface INetworkBranchIngestService
{
    Task<NetworkIngestResult> IngestBisTrackBranchesAsync(
        Action<string>? status = null, CancellationToken ct = default);
}
