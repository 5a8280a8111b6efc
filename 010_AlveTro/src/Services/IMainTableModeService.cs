using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlveTro.Services;

/// <summary>
/// Coordinates the two Main Table mode switches (90-day YYYYMMDD vs single rolling Table):
/// the real-switch path (menu toggle), the ensure-present path (retarget-before-action),
/// the danger warning list, the third-POS ACE guardrail, and post-switch state maintenance
/// (cached main-table schema, background-data-load marker for the Gold ACE rebuild).
/// </summary>
public interface IMainTableModeService
{
    /// <summary>
    /// Call this before SwitchModeAsync, so the user can be warned about the tables the switch
    /// would drop.
    /// </summary>
    Task<List<string>> GetTablesThatWouldBeDroppedAsync(bool targetSingleTable);
    /// <summary>
    /// Progress is reported as two ints, read as current and total. Both callbacks are optional.
    /// </summary>
    Task<MainTableModeSwitchResult> SwitchModeAsync(bool targetSingleTable, System.Action<string>? onStatus = null, System.Action<int, int>? onProgress = null);
    /// <summary>
    /// Adds tables only for the current mode and does not toggle the mode.
    /// </summary>
    Task<MainTableModeSwitchResult> EnsureActiveGrainPresentAsync(System.Action<string>? onStatus = null, System.Action<int, int>? onProgress = null);
    /// <summary>
    /// False for POS systems where switching modes is not offered.
    /// </summary>
    bool IsAvailableForCurrentPos { get; }
    /// <summary>
    /// Progress source name used by header/background update toasts — the real POS name for
    /// vendor builds instead of the generic "POS".
    /// </summary>
    string ProgressSourceName { get; }
}
