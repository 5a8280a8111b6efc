using AlveTro.Common.Models;
using AlveTro.Common.Services.ObriTo;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AlveTro.Services.ObriTo;

/// <summary>
/// Business logic §01 §10: the cost & price assessment engine.
/// Reads sales, costs, and current prices for one import file's stores and
/// suggests one margin rate per product, with the cause and confidence behind it.
/// </summary>
public interface IObriToAssessmentService
{
    /// <summary>
    /// Runs gathering and analysis for every store in the current import file,
    /// per business logic §01 §10.25. A failing store is still returned, as an
    /// incomplete result, never silently dropped.
    /// </summary>
    Task<Result<CyrevoSession>> RunAsync(CyrevoOptions options, CancellationToken cancellationToken = default);

    /// <summary>
    /// Re-runs the analysis over already-gathered data, so control state changes
    /// (drift decisions, strong-class results) apply without querying MasterData again.
    /// Also restores the gathered-store snapshot to the session.
    /// </summary>
    Task<CyrevoSession> ReanalyseAsync(CyrevoSession session, CyrevoOptions options);

    /// <summary>
    /// Creates a new strategy from the customer's committed rates, per business
    /// logic §01 §10.15. Never touches the current strategy, never runs an import.
    /// </summary>
    Task<Result<string>> CreateStrategyAsync(CyrevoSession session, CyrevoPlan plan, bool baseOnly);

    /// <summary>Label/export levels absent from the plan, per business logic §01 §10.18.2.</summary>
    IReadOnlyList<string> MissingSelectionFields(CyrevoPlan plan);

    /// <summary>
    /// The assessment taxonomy HIERARCHY members absent from the plan and worth
    /// adding, per business logic §01 §10.18.3, least specific first.
    /// Sameness-family members and Description are never offered.
    /// </summary>
    IReadOnlyList<AssessmentTaxonomyLevel> SelectionFieldsToAdd(CyrevoSession session, CyrevoPlan plan);
}
