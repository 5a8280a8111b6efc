using System.Threading.Tasks;
using AlveTro.Common.Models.DTO;

namespace AlveTro.Services;

/// <summary>
/// Picks the right PosCredentialStore/API endpoint for the given POS family and pulls the
/// saved connection secret, so the startup connection orchestrator doesn't duplicate that
/// switch.
/// </summary>
public interface IPosConnectionRestoreCoordinator
{
    /// <summary>
    /// Returns the saved connection for this POS family + auth mode, or null when none
    /// exists / GetSecret fails. Caller still walks its own fallback chain on null.
    /// </summary>
    Task<PosCredentialSecretDto?> PickAndFetchAsync(string posSystemType, string? authMode = null);
}
