using AlveTro.Common.Models;

namespace AlveTro.Common.Services.Import;

/// <summary>
/// Outcome of the RSC check for one store. CanBuild false means the store's main table must not
/// be built; Issue is the short reason and Detail the full sentence for the log and the issue list.
/// FilterRsc is the RSC the store's vendor rows are limited to, or null when no filter applies.
/// </summary>
public sealed record RscGateResult(bool CanBuild, string? FilterRsc, string? Issue, string? Detail);

/// <summary>
/// Decides from a <see cref="GetSpecificRSCResponse"/> whether a store's main table may be built
/// and which RSC its catalog rows come from.
/// </summary>
public static class RscGate
{
    /// <summary>
    /// With a single RSC the store builds with no filter. With several RSCs the store builds only
    /// when an RSC was resolved for it, filtered to that RSC; otherwise it is refused, naming the
    /// mapped RSC when one was set but has no synced vendor rows.
    /// </summary>
    public static RscGateResult Evaluate(GetSpecificRSCResponse response)
    {
        if (!response.RequiresRsc)
        {
            return new RscGateResult(true, null, null, null);
        }

        if (response.IsResolved)
        {
            return new RscGateResult(true, response.RSC.Trim(), null, null);
        }

        var issue = string.IsNullOrWhiteSpace(response.MappedRsc)
            ? "No RSC set in Store Manager"
            : $"RSC '{response.MappedRsc}' has no synced vendor data";
        var detail = string.IsNullOrWhiteSpace(response.Message)
            ? $"Store {response.StoreNumber}: {issue}."
            : response.Message;
        return new RscGateResult(false, null, issue, detail);
    }
}
