/*
 * Declares storage for a single pending pipeline work item, since GetAsync takes no key. Its
 * operations are save, read, defer until a UTC time, accept with a selection rule and optional
 * strategy name, mark applied, and clear.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace AlveTro.Common.Services.Background;

public interface IPendingPipelineWorkService
{
    Task SaveAsync(PendingPipelineWork work, CancellationToken ct = default);
    Task<PendingPipelineWork?> GetAsync(CancellationToken ct = default);
    Task DeferAsync(DateTime untilUtc, CancellationToken ct = default);
    Task AcceptAsync(string selectionRuleText, string? activeStrategyName, CancellationToken ct = default);
    Task MarkAppliedAsync(CancellationToken ct = default);
    Task ClearAsync(CancellationToken ct = default);
}
