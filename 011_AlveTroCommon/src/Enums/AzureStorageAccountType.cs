/*
 * Names Azure storage accounts; the member spellings mix lower-case, camel-case and upper-case
 * names.
 */
namespace AlveTro.Common.Enums
{
    public enum AzureStorageAccountType
    {
       alvetro,
       lorrabex,
       AlveTroPublic,
       DatabaseBackups,
       Default,
       DemoDownloadDevelopment,
       Development,
       Documents,
       MM,
       PridaVex,
       Primary,
       RDLDATA,
       Release,
       StrategyEventDiscountBackup,
    }
}
