namespace AlveTro.Services.SqlServerServices.Models;

/// <summary>
/// One step of the SQL Server migration flow, rendered as a checklist row.
/// A disabled step stays in the plan but is skipped when the plan is executed.
/// </summary>
public enum MigrationStep
{
    /// <summary>BACKUP DATABASE on the source instance.</summary>
    BackupDatabases,
    /// <summary>Download the SQL Server LocalDB bootstrapper.</summary>
    DownloadInstaller,
    /// <summary>Install SQL Server LocalDB.</summary>
    InstallNewInstance,
    /// <summary>RESTORE DATABASE onto LocalDB, then verify the restoring login works.</summary>
    RestoreDatabases,
    /// <summary>Rewrite Sql-login-Express.json to point at LocalDB and bump its version.</summary>
    UpgradeSettings,
    /// <summary>Connect to LocalDB and check the restored databases.</summary>
    VerifyNewInstance,
    /// <summary>DROP DATABASE and uninstall the old instance - only after verification.</summary>
    UninstallOldInstance
}
