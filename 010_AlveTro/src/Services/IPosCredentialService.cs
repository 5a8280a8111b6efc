using System.Collections.Generic;
using System.Threading.Tasks;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DTO;

namespace AlveTro.Services;

/// <summary>
/// Client-side wrapper around the credential store / API. Routes to the right backend
/// (/api/ace/credentials/* for ACE, /api/credentials/* for everything else) and builds
/// descriptors for connection-success reporting.
/// </summary>
public interface IPosCredentialService
{
    /// <summary>
    /// Records a connection's parameters and (optionally) its secret in the AlveTroCredentials DB.
    /// Best-effort — swallows failures. No-op when nothing was saved this attempt.
    /// </summary>
    Task ReportConnectionAsync(PosCredentialDescriptor descriptor);

    /// <summary>
    /// Looks up the active POS from GlobalModel + BaseFuncHelper state and reports it. Caller
    /// just needs to flip UseSQLServerInstead + LicensingHelper.POSSystemIsSQLServer beforehand.
    /// </summary>
    Task ReportActivePosConnectionAsync();

    /// <summary>
    /// Reports the AlveTro database connection via POST /api/credentials/save.
    /// No-op if no AlveTro connection data is available.
    /// </summary>
    Task ReportAlveTroDatabaseConnectionAsync();

    /// <summary>
    /// A params filter, so calling it with no arguments passes an empty filter array.
    /// </summary>
    Task<List<PosCredentialSummaryDto>> ListAsync(params string[] posSystemTypeFilter);
    /// <summary>
    /// Returns null when no secret can be produced for the ID.
    /// </summary>
    Task<PosCredentialSecretDto?> GetSecretAsync(int id);
}
