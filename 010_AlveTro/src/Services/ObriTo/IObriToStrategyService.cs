using AlveTro.Common.Models;
using AlveTro.Common.Services.ObriTo;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlveTro.Services.ObriTo;

/// <summary>
/// Business logic §01 §09: generates the ObriTo Program strategy templates.
/// Only ever creates a new, uniquely named strategy; never renames, edits, or
/// deletes an existing one, and never runs an import.
/// </summary>
public interface IObriToStrategyService
{
    /// <summary>
    /// Creates the Level 1, 1.5, or 2 strategy per business logic §01 §09.6.5–§09.6.7
    /// from the carried margin matrix and the Costcode selection, with every other
    /// program setting at its §01 §01 default.
    /// </summary>
    Task<Result<string>> CreateAsync(ObriToProgramLevel level);

    /// <summary>
    /// Creates the level strategy from an assessment, per business logic §01 §10.15 —
    /// §09.6.5/6/7 with the committed margin rates instead of the carried matrix, and
    /// pack-size levels added when they resolve a flagged pack-size problem.
    /// </summary>
    Task<Result<string>> CreateAssessmentStrategyAsync(
        CyrevoPlan plan,
        IReadOnlyList<CyrevoPackSizeSuspect> packSizeSuspects,
        string assessmentJson,
        bool baseOnly,
        StoreAssessmentProfile profile = null);

    /// <summary>Label/export levels absent from the plan, per business logic §01 §10.18.2.</summary>
    IReadOnlyList<string> MissingSelectionFields(CyrevoPlan plan);

    /// <summary>
    /// The assessment taxonomy HIERARCHY members absent from the plan and worth
    /// adding, per business logic §01 §10.18.3, least specific first.
    /// </summary>
    IReadOnlyList<AssessmentTaxonomyLevel> SelectionFieldsToAdd(CyrevoPlan plan, StoreAssessmentProfile profile);
}
