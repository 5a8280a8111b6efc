using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AlveTro.Common.Models;

namespace AlveTro.Startup.Services;

/// <summary>
/// Business logic 1.3.20.3.2: obtains the store number, vendor ID, and RSC code of a
/// AlveTro database on a given server, without the caller needing to know which
/// family (UserProfile_v2 vs DataBaseProfile_v2) that database's columns belong to.
/// </summary>
public interface IInstanceMigrationService
{
    /// <summary>
    /// Names of the AlveTro databases on <paramref name="serverName"/>, sorted.
    /// Section B.3's balloon tip links each name to GetStoreIdentityAsync's outcome.
    /// </summary>
    Task<List<string>> GetAlveTroDatabasesAsync(string serverName);

    /// <summary>
    /// Reads the store number, vendor ID, and RSC code from the named database, using the
    /// family-appropriate tables. Section B.3's "missing from one table but present in
    /// the other" case isn't special-cased - the missing component simply comes back unpopulated.
    /// </summary>
    Task<StoreDatabaseIdentity> GetStoreIdentityAsync(string serverName, string databaseName);

    /// <summary>Whether a database with this exact name exists on the server.</summary>
    Task<bool> DatabaseExistsAsync(string serverName, string databaseName);

    /// <summary>
    /// Business logic 1.3.20.3.2 Section G - the supported "which path to seed a new
    /// instance with" surface.
    /// Detaches (NOT shrink+BACKUP+RESTORE) <paramref name="databaseName"/> from
    /// <paramref name="sourceServer"/>, copies the files to the destination instance's
    /// MSSQL\DATA folder - Section G.2 copies the one the SOURCE is actually using via
    /// <c>SERVERPROPERTY('InstanceDefaultDataPath')</c>, never <c>@@SERVERNAME</c> or the
    /// <c>ProgramData</c> sentinel, so the destination's existing files are never clobbered -
    /// and attaches it there; optionally DROPs the source database afterward.
    /// </summary>
    Task<InstanceMigrationResult> MigrateAsync(
        string sourceServer,
        string databaseName,
        string destinationServer,
        bool dropSourceAfterSuccess,
        IProgress<string>? status = null,
        IProgress<double>? percent = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Business logic 1.3.20.3.2 Section H.4's explicit "Copy Database..." option: the
    /// same detached-files mechanism as <see cref="MigrateAsync"/>, but the destination
    /// database may carry a different name than the source (or anything already present
    /// there) and the source database always survives.
    /// </summary>
    Task<InstanceMigrationResult> CopyDatabaseAsync(
        string sourceServer,
        string databaseName,
        string destinationServer,
        string destinationDatabaseName,
        bool dropSourceAfterSuccess,
        IProgress<string>? status = null,
        IProgress<double>? percent = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Business logic 1.3.20.3.2 Section H.3's "Delete Database..." - removes
    /// <paramref name="databaseName"/> from <paramref name="serverName"/>, optionally after
    /// BACKUP DATABASE to the server's default backup folder, and runs on a background
    /// task, not the caller's thread, processing already-issued/still-queued DROP-family
    /// statements in <c>VW_SPID_Target</c> before and after the backup.
    /// </summary>
    Task<InstanceMigrationResult> DeleteDatabaseAsync(
        string serverName,
        string databaseName,
        bool backupFirst,
        IProgress<string>? status = null,
        IProgress<double>? percent = null,
        CancellationToken cancellationToken = default);
}
