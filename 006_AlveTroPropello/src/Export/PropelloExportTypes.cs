/*
 * Immutable records that carry a user identity with its token, a ready report's download URL and
 * alert id, and an export's final state.
 */
namespace AlveTro.Propello.Export;

internal sealed record PropelloIdentity(
    string Token,
    string Tenant,
    string Username,
    int BranchId,
    int UserId);

internal sealed record ReadyReport(
    string DownloadUrl,
    long AlertId);

internal sealed record ExportOutcome(
    ExportState State,
    string? AttachmentUrl,
    string? Message);
