/*
 * Describes the current store, database and application for a backup, and packs a .bak file into a
 * zip that carries that description. CreateMetadata reads settings and connection details.
 * CompressBackupWithMetadataAsync adds the file size and compressed flag, builds the archive, then
 * deletes the source file. Failures are logged and reported as an empty string rather than thrown.
 */
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using Microsoft.Extensions.Logging;
using System.IO.Compression;
using System.Reflection;

namespace AlveTro.Services;

public class BackupMetadataProvider : IBackupMetadataProvider
{
    private readonly IApplicationSettingsService _applicationSettingsService;
    private readonly IConnectionStringProvider _connectionStringProvider;
    private readonly ILogger<BackupMetadataProvider> _logger;

    public BackupMetadataProvider(
        IApplicationSettingsService applicationSettingsService,
        IConnectionStringProvider connectionStringProvider,
        ILogger<BackupMetadataProvider> logger)
    {
        _applicationSettingsService = applicationSettingsService;
        _connectionStringProvider = connectionStringProvider;
        _logger = logger;
    }

    public BackupMetadata CreateMetadata()
    {
        // A missing setting becomes an empty string, and an assembly with no version gives
        // "Unknown", so none of the text fields set here is null.
        return new BackupMetadata
        {
            Vendor = _applicationSettingsService.PrimaryVendorNameShort ?? string.Empty,
            StoreNumber = _applicationSettingsService.StoreNumber ?? string.Empty,
            StoreName = _applicationSettingsService.StoreName ?? string.Empty,
            PointOfSale = _applicationSettingsService.PointOfSaleSystem?.PointOfSaleSystemTypeName ?? string.Empty,
            BackupDate = DateTime.Now,
            DatabaseName = _connectionStringProvider.ActiveDatabaseName ?? string.Empty,
            ServerName = _connectionStringProvider.ActiveServerName ?? string.Empty,
            ApplicationVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "Unknown"
        };
    }

    public async Task<string> CompressBackupWithMetadataAsync(
        string bakFilePath,
        BackupMetadata metadata,
        IProgress<double>? progress = null)
    {
        try
        {
            if (!File.Exists(bakFilePath))
            {
                _logger.LogError("Backup file not found for compression: {FileName}", bakFilePath);
                return string.Empty;
            }

            // The zip goes beside the backup with the same base name, so store.bak becomes
            // store.zip in the same folder.
            string zipFilePath = Path.Combine(Path.GetDirectoryName(bakFilePath)!, 
                Path.GetFileNameWithoutExtension(bakFilePath) + ".zip");

            var fileInfo = new FileInfo(bakFilePath);
            // The length is read before compression, so it records the uncompressed .bak size.
            metadata.FileSize = fileInfo.Length;
            metadata.Compressed = true;

            await ZipFileHelper.CreateArchiveAsync(
                zipFilePath,
                [bakFilePath],
                metadata.ToCompactString(),
                CompressionLevel.Optimal,
                progress);

            // Only reached if the archive call did not throw; on failure the .bak is kept and the
            // caller gets an empty string.
            File.Delete(bakFilePath);

            _logger.LogInformation("Backup compressed with metadata: {ZipFile}", zipFilePath);
            return zipFilePath;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error compressing backup with metadata: {FileName}", bakFilePath);
            return string.Empty;
        }
    }
}
