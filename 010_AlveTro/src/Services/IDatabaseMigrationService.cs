/*
 * Declares migration calls: a check against a semantic-version program string, a schema update
 * that returns a Result, and a setter that records that version.
 */
using AlveTro.Common.Models;
using System.Threading.Tasks;

namespace AlveTro.Services
{
    public interface IDatabaseMigrationService
    {
        Task<bool> DatabaseNeedsMigrationCheckAsync(string currentProgramVersionSemVer);
        Task<Result<UpdateSchemaResult>> UpdateDatabaseSchemaAsync(bool applyBreakingChangesNow, System.Action<string>? setSplashScreenState = null, System.Action<double, double>? setSplashScreenProgress = null, bool isStartupStep = false);
        Task<bool> SetMigrationVersionAsync(string programVersionSemVer);
    }
}
