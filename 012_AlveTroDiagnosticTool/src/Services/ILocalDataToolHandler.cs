namespace AlveTro.DiagnosticTool.Services;

/// <summary>
/// Defines the contract for executing AI-requested local data tools.
/// </summary>
public interface ILocalDataToolHandler
{
    /// <summary>
    /// Execute a tool by name with the given input and return the result.
    /// </summary>
    Task<string> ExecuteToolAsync(string toolName, object toolInput, CancellationToken ct = default);
}
