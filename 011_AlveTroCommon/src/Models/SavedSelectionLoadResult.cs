using System;
using System.Collections.Generic;

namespace AlveTro.Common.Models;

/// <summary>
/// Outcome of loading or running one saved selection, optionally as a strategy step.
/// </summary>
public class SavedSelectionLoadResult
{
    public SavedSelectionLoadResult(string name, bool refresh)
    {
        Name = name;
        Refresh = refresh;
    }

    public SavedSelectionLoadResult(string name, bool refresh, bool executingStrategy) : this(name, refresh)
    {
        ExecutingStrategy = executingStrategy;
    }
    public bool Success { get; set; }
    public string RuleText { get; set; } = "";
    /// <summary>
    /// ContinueProcessingStrategy - determines weather a step should cause the processing of the current strategy to stop or continue. 
    /// </summary>
    public bool ContinueProcessingStrategy { get; set; } = true;
    /// <summary>
    /// Name of the Saved Selection
    /// </summary>
    public string Name { get; }
    /// <summary>
    /// Determines weather the Saved Selection Results should be returned and dislayed
    /// </summary>
    public bool Refresh { get; }
    /// <summary>
    /// Determines Saved Selection Set is being executed as part of a strategy
    /// </summary>
    public bool ExecutingStrategy { get; }

    /// <summary>
    /// Left null on success; SetFailure replaces it, including with null when no exception is
    /// passed.
    /// </summary>
    public Exception? Exception { get; set; } = null;

    /// <summary>
    /// Stays null until the first error is added, so readers must handle null as well as an empty
    /// list.
    /// </summary>
    public List<SavedSelectionLoadError>? LoadErrors { get; private set; } = null;

    // ── Execution metadata ──────────────
    /// <summary>True when the step was skipped because selection returned zero rows.</summary>
    public bool SkippedNoMatchingData { get; set; }
    /// <summary>True when continuation was resolved automatically.</summary>
    public bool AutoContinued { get; set; }
    /// <summary>Human-readable reason when Success = false.</summary>
    public string? FailureReason { get; set; }
    /// <summary>Timestamp of the last recorded failure or user choice.</summary>
    public DateTime? UserChoiceTimestamp { get; set; }

    # region Methods
    /// <summary>
    /// Marks the step as a failure with a reason. ContinueProcessingStrategy is NOT changed.
    /// </summary>
    public void SetFailure(string reason, Exception? exception = null)
    {
        // Only success, the reason, the exception and the timestamp change; a step can fail and
        // still let the strategy continue.
        Success = false;
        FailureReason = reason;
        Exception = exception;
        // Stored as UTC, so convert before showing it as local time.
        UserChoiceTimestamp = DateTime.UtcNow;
    }

    /// <summary>
    /// Records an explicit user choice for whether to continue processing strategy.
    /// </summary>
    public void SetUserChoice(bool continueProcessing)
    {
        // Overwrites the continuation flag whether or not the step failed.
        ContinueProcessingStrategy = continueProcessing;
        UserChoiceTimestamp = DateTime.UtcNow;
    }

    /// <summary>
    /// Creates the list on first use and keeps duplicates in the order they were added.
    /// </summary>
    public void AddLoadError(SavedSelectionLoadError savedSelectionLoadError)
    {
        if (LoadErrors == null)
        {
            LoadErrors = new List<SavedSelectionLoadError>();
        }
        LoadErrors.Add(savedSelectionLoadError);

    }



    #endregion
}
