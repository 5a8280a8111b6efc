namespace AlveTro.DiagnosticTool.Modules.Core;

/// <summary>
/// Severity level for diagnostic issues.
/// </summary>
public enum IssueSeverity
{
    /// <summary>
    /// Info is the zero value, so default(IssueSeverity) and any unset severity field read as Info.
    /// </summary>
    Info,
    /// <summary>
    /// Members are declared from least to most severe. Their underlying integers therefore rise
    /// with severity, so comparisons like "&gt;= Warning" rank them correctly. Inserting a member
    /// in the middle shifts every later value.
    /// </summary>
    Warning,
    Error,
    Critical
}

/// <summary>
/// Interface for diagnostic modules that check different aspects of the system.
/// </summary>
public partial interface IDiagnosticModule
{
    /// <summary>
    /// Display title for the module in the UI.
    /// </summary>
    string Title { get; }

    /// <summary>
    /// Brief description of what this module checks.
    /// </summary>
    string Description { get; }

    /// <summary>
    /// Category for grouping diagnostics (e.g., "Network", "Services", "Database").
    /// </summary>
    string Category { get; }

    /// <summary>
    /// Run the diagnostic check.
    /// </summary>
    /// <param name="context">Diagnostic context with machine and store information.</param>
    /// <param name="progress">Progress reporter for UI updates.</param>
    /// <param name="ct">Cancellation token for timeout/cancel support.</param>
    /// <returns>Diagnostic result with findings and suggestions.</returns>
    Task<DiagnosticResult> RunAsync(DiagnosticContext context, IProgress<string> progress, CancellationToken ct = default);
}
