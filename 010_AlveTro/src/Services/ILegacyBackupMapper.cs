using AlveTro.Common.Models;

namespace AlveTro.Services;

/// <summary>
/// Lifts a <see cref="BackupDataModel"/> V1 snapshot to a <see cref="BackupDataModelV2"/> renderer-
/// only frozen model. V2 has no Pricing &amp; Margin Strategy Engine state by design.
/// </summary>
public interface ILegacyBackupMapper
{
    /// <summary>
    /// A one-way conversion from V1 to V2. Any strategy-engine data in the V1 model is not carried
    /// into V2.
    /// </summary>
    BackupDataModelV2 MapToV2(BackupDataModel v1Model);
}
