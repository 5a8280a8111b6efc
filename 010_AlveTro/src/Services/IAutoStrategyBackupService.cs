namespace AlveTro.Services;

/// <summary>
/// Backs up the launching store's pricing strategy to the cloud.
/// </summary>
public interface IAutoStrategyBackupService
{
    /// <summary>
    /// Triggers a strategy backup for the given trigger source.
    /// </summary>
    void TriggerBackup(string triggerSource);
}
