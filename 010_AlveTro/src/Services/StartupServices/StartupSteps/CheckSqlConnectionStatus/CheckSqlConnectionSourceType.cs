/*
 * Two-value enum naming the source a SQL connection check uses.
 */
namespace AlveTro.Services.StartupServices.StartupSteps.CheckSqlConnectionStatus
{
    public enum CheckSqlConnectionSourceType
    {
        ApplicationSettings,
        SingleServerSingleDatabase
    }
}
