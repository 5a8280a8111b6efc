namespace AlveTro.Common.Models.Licensing;

/// <summary>
/// When a demo license must be activated (and billed) before an action may go on. A demo license
/// can send up to <see cref="DemoRecordLimit"/> records per export; anything more, or an action
/// with no record count, needs activation. Demo mode (the sample database, whose license is made
/// up for the session) never activates.
/// </summary>
public static class LicenseActivationPolicy
{
    public const int DemoRecordLimit = 3;

    public static bool RequiresActivation(ApplicationLicenseSettings? license, bool isDemoMode, int? recordCount = null)
    {
        if (isDemoMode || license is not { IsDemoStatus: true })
            return false;

        return recordCount is not int count || count > DemoRecordLimit;
    }

    /// <summary>
    /// The action's name as it reads in the activation dialog and its failure message.
    /// </summary>
    public static string ActionName(LicenseActivationTrigger trigger) => trigger switch
    {
        LicenseActivationTrigger.PriceExport => "Price export",
        LicenseActivationTrigger.ExportCsv => "CSV export",
        LicenseActivationTrigger.SyrelinExport => "Syrelin export",
        LicenseActivationTrigger.DRAVEZASubmission => "DRAVEZA submission",
        LicenseActivationTrigger.MailboxFinalize => "Mailbox batch finalize",
        LicenseActivationTrigger.BeforePrice => "Pricing",
        LicenseActivationTrigger.RecordsActionPerformed => "This action",
        _ => "License activation",
    };
}
