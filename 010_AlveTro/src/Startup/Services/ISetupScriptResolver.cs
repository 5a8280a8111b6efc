using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlveTro.Startup.Services;

/// <summary>
/// Resolves the one setup script a wizard step runs. Business logic 1.3.19.6 Section
/// B.2 keeps exactly one active copy of a script per machine: the local folder wins, and
/// the blob library is consulted only when the active copy is missing. Nothing here ever
/// writes to either location - 1.3.19.6 Section B.3 obtains updates explicitly.
/// </summary>
public interface ISetupScriptResolver
{
    /// <summary>
    /// Returns the path of the scriptName to run, or null when no locally accessible copy
    /// exists in either place. oldversion/ copies are never returned - Section B.1.
    /// </summary>
    /// <param name="requiredParameters">
    /// Param(...) names every caller passes. A copy whose own Param block lacks one is
    /// treated as unusable, so a value like -LatestVersion is never silently ignored.
    /// </param>
    Task<string?> ResolveAsync(
        string scriptName,
        string resourceSubPath,
        string blobPath,
        IReadOnlyList<string>? requiredParameters = null);
}
