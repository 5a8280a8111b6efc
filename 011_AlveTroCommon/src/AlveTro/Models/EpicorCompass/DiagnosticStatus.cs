namespace AlveTro.Models.EpicorCompass;

/// <summary>
/// Status of a single diagnostic check against an Epicor Compass environment.
/// Pass/Fail are explicit signals the check completed; Warn is a non-fatal
/// concern the operator should review. Skipped means the check did not run.
/// </summary>
public enum DiagnosticStatus
{
    /// <summary>
    /// Skipped is the default, so a status that was never assigned reads as not run rather than
    /// passed.
    /// </summary>
    Skipped,
    Pass,
    Warn,
    Fail,
    // Other spellings callers use for the same three outcomes.
    Failed = Fail,
    Failure = Fail,
    Passed = Pass,
    Warning = Warn,
}
