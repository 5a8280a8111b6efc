/*
 * Ten named triggers for license activation, valued 0 to 9 in declaration order.
 */
namespace AlveTro.Common.Models.Licensing;

public enum LicenseActivationTrigger
{
    HelpMenu,
    PriceExport,
    MailboxFinalize,
    ActivateLicenseButtonClicked,
    Activation,
    BeforePrice,
    DRAVEZASubmission,
    ExportCsv,
    RecordsActionPerformed,
    SyrelinExport,
}
