using System.Threading;
using System.Threading.Tasks;
using System;
using AlveTro.Common.Models;
using AlveTro.Services.SqlServerServices.Models;

namespace AlveTro.Services.SqlServerServices;

/// <summary>
/// Business logic 1.4.05 Section D - Auto Update SQL Server: detects the installed SQL
/// Server instance (any edition, including Express), builds a migration plan to
/// SQL Server LocalDB, and executes every step - back up, download, install, restore,
/// upgrade settings, verify, and only then remove the old instance.
/// </summary>
public interface ISqlExpressMigrationService
{
    /// <summary>
    /// Detects the locally installed SQL Server instance and the recommended migration action.
    /// Remote instances are visible for inspection but are never migrated (LocalDB is local-only).
    /// </summary>
    Task<Result<SqlServerAssessment>> AssessCurrentInstallationAsync(CancellationToken cancellationToken = default);

    /// <summary>Builds the step list for the recommended migration.</summary>
    Task<Result<MigrationPlan>> BuildMigrationPlanAsync(
        SqlServerAssessment assessment,
        SqlExpressInstallOptions options,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Performs every step of the plan in order. Reports progress after each step.
    /// Aborts without removing the old instance if any pre-removal step fails.
    /// </summary>
    Task<Result<MigrationResult>> ExecuteMigrationAsync(
        MigrationPlan plan,
        SqlExpressInstallOptions options,
        IProgress<MigrationProgress> progress,
        CancellationToken cancellationToken = default);
}
