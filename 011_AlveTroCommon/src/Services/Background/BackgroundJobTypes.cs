namespace AlveTro.Common.Services.Background;

/// <summary>
/// Names of the per-sub-job status rows. Used by status, progress and run history.
/// </summary>
public enum BackgroundJobType
{
    Vendor,
    Pos,
    Updates,
    DataUpdate,
    AppUpdate,
    AutoPriceChange,
    CombinedUpdate,
    Data,
    ImportPosData,
    InstallUpdates,
    Manual,
    Nightly,
    PosImport,
    Update,
    UpdateCheck,
    VendorSync,
    WeeklyBackup,
}

public static class BackgroundJobTypeExtensions
{
    /// <summary>
    /// The status row and run history name a job by its first name: the app's and the headless
    /// runs' vendor sync, POS import, data update and update install are the Vendor, Pos,
    /// DataUpdate and Updates jobs the readers look for.
    /// </summary>
    public static BackgroundJobType FirstName(this BackgroundJobType jobType) => jobType switch
    {
        BackgroundJobType.VendorSync => BackgroundJobType.Vendor,
        BackgroundJobType.ImportPosData => BackgroundJobType.Pos,
        BackgroundJobType.Data or BackgroundJobType.CombinedUpdate => BackgroundJobType.DataUpdate,
        BackgroundJobType.Update or BackgroundJobType.AppUpdate => BackgroundJobType.Updates,
        _ => jobType,
    };
}

public enum BackgroundJobState
{
    Idle,
    Running,
    Succeeded,
    Failed,
    Skipped,
    Cancelled,
    Completed,
}

/// <summary>
/// State values for pending work, held as string constants.
/// </summary>
public static class PendingWorkState
{
    public const string PendingConsent = "PendingConsent";
    public const string Deferred = "Deferred";
    public const string Accepted = "Accepted";
    public const string Applied = "Applied";
}

/// <summary>
/// Vendor-refresh step kinds.
/// </summary>
public enum DataUpdateStep
{
    ImportPos,
    SyncVendor,
    Rebuild,
    ExecuteStrategy,
    // The names the data-update runner reads for the vendor sync and rebuild steps.
    ImportVendor = SyncVendor,
    RecalculateStores = Rebuild,
}
