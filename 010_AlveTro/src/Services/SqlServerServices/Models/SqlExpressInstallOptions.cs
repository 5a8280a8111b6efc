/*
 * Options for installing SQL Server Express. The defaults are instance SQLEXPRESS, Windows
 * authentication, TCP and named pipes on, a preference for 2025, and fixed local installer-cache
 * and backup folders.
 */
namespace AlveTro.Services.SqlServerServices.Models;

public class SqlExpressInstallOptions
{
    public string InstanceName { get; set; } = "SQLEXPRESS";
    public bool UseWindowsAuth { get; set; } = true;
    public bool EnableTcp { get; set; } = true;
    public bool EnableNamedPipes { get; set; } = true;
    public bool PreferSqlExpress2025 { get; set; } = true;
    public string InstallerCachePath { get; set; } = @"C:\AlveTro\SqlInstaller";
    public string BackupPath { get; set; } = @"C:\AlveTro\Backups\Migration";
}
