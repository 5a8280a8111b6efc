using System.Text.RegularExpressions;
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Startup.Services;

/// <summary>
/// Reads the Get-RemoteAccess.ps1 transcript back into structured diagnostic steps. The transcript
/// is the configurator's own audit trail - headers, every GATHER / CONNECT / RESULT / CHECK /
/// COMPLETE marker, and each child command's output - and its <c>[PASS]/[FIXED]/[FAIL]/[SKIP]</c>
/// check lines are exactly the steps the Epicor Compass screen renders. Live login attempts
/// (<c>[MM-RESULT] ConnectResult ...</c>) are deliberately not check lines at all: a
/// connectivity-only re-check must not create a login step.
/// </summary>
public static partial class RemoteAccessCheckParser
{
    /// <summary>
    /// Connect-to-SQL login checks of the shared diagnostic flow. They are skipped when parsing a
    /// transcript and are never retained as separate steps.
    /// </summary>
    public static readonly IReadOnlySet<string> SharedLoginCheckNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Login name",
        "Login exists",
        "SQL auth login test",
    };

    // The configurator's acceptance lines: [PASS]/[FIXED]/[FAIL]/[SKIP], then the check name.
    // The detail is separated by a run of two or more spaces and may be absent (trailing filler is
    // common).
    [GeneratedRegex(@"^\s*\[(?<status>PASS|FIXED|FAIL|SKIP)\]\s+(?<name>\S(?:.*?\S)?)(?:\s{2,}(?<detail>\S.*?))?\s*$")]
    private static partial Regex CheckLine();

    /// <summary>
    /// Returns the configurator's ordered acceptance checks as diagnostic steps. A duplicate check
    /// name updates the step it belongs to rather than adding a second row - the configurator
    /// accepts each step once per run. The shared login checks are skipped; a FIXED marker counts
    /// as passed and its detail is prefixed with "Fixed".
    /// </summary>
    public static List<ConnectionDiagnosticStep> Parse(string transcript)
    {
        var steps = new List<ConnectionDiagnosticStep>();
        // An empty or null transcript yields an empty list, not null.
        if (string.IsNullOrEmpty(transcript))
        {
            return steps;
        }

        var byName = new Dictionary<string, ConnectionDiagnosticStep>(StringComparer.OrdinalIgnoreCase);
        // Splitting on '\n' and trimming '\r' handles both LF and CRLF transcripts.
        foreach (var rawLine in transcript.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r');
            var match = CheckLine().Match(line);
            if (!match.Success)
            {
                continue;
            }

            var configuratorName = match.Groups["name"].Value;
            // The lookup ignores case, so "login EXISTS" is skipped too.
            if (SharedLoginCheckNames.Contains(configuratorName))
            {
                continue;
            }

            var marker = match.Groups["status"].Value;
            var configuratorDetail = match.Groups["detail"].Success ? match.Groups["detail"].Value : string.Empty;
            var status = marker switch
            {
                "PASS" or "FIXED" => DiagnosticStatus.Passed,
                "FAIL" => DiagnosticStatus.Failed,
                _ => DiagnosticStatus.Skipped,
            };
            if (marker == "FIXED")
            {
                configuratorDetail = string.IsNullOrEmpty(configuratorDetail) ? "Fixed." : "Fixed: " + configuratorDetail;
            }

            // The latest line for a name wins, status and detail both, but the step keeps the list
            // position of its first appearance. Names match without regard to case, and the first
            // spelling is kept.
            if (byName.TryGetValue(configuratorName, out var existing))
            {
                existing.Status = status;
                existing.Detail = configuratorDetail;
            }
            else
            {
                var step = new ConnectionDiagnosticStep(configuratorName, status, configuratorDetail);
                byName[configuratorName] = step;
                steps.Add(step);
            }
        }

        return steps;
    }
}
