/*
 * Adapts a live BisTrack SQL source to the import-handler contract, so it is picked only when no
 * files are given and the SQL service reports Success. PreloadAsync reads from the server and then
 * bulk-uploads in two steps, reporting 0, 50 and 100 percent. BuildAllStoresAsync then loads the
 * store tables. The splash screen spans both calls, so callers run PreloadAsync and, only after it
 * returns true, BuildAllStoresAsync.
 */
using AlveTro.Common.Enums;
using AlveTro.DataImport.Abstractions;
using Microsoft.Extensions.Logging;

namespace AlveTro.DataImport.Services.Handlers.BisTrack;

/// <summary>
/// Handler for BisTrack direct SQL connection (no import file; data is read from a live BisTrack SQL server).
/// </summary>
public class BisTrackDirectConnectHandler : AlveTro.DataImport.Abstractions.IPosImportHandler
{
    private readonly ILogger<BisTrackDirectConnectHandler> logger;
    private readonly IBisTrackSQLService                   bisTrackSQLService;

    public BisTrackDirectConnectHandler(
        ILogger<BisTrackDirectConnectHandler> logger,
        IBisTrackSQLService                   bisTrackSQLService)
    {
        this.logger            = logger;
        this.bisTrackSQLService = bisTrackSQLService;
    }

    public string                      HandlerName => "BisTrack DirectConnect";
    public PointOfSaleSystemTypeEnum   PosType     => PointOfSaleSystemTypeEnum.BisTrack;

    /// <summary>
    /// No store list or main-table flag is tracked for this source: ImportedStores is always empty
    /// and BuiltMainTables is always false.
    /// </summary>
    public IReadOnlyList<string>       ImportedStores  => [];
    public bool                        BuiltMainTables => false;

    public Task<bool> CanHandleAsync(IReadOnlyList<string> filePaths)
    {
        // Only valid when no import files were supplied.
        if (filePaths.Count > 0) return Task.FromResult(false);
        // With no files, acceptance rests on the SQL service's Success flag alone; nothing is read
        // from the server here.
        return Task.FromResult(bisTrackSQLService.Success);
    }

    public async Task<bool> PreloadAsync(
        IReadOnlyList<string>                  filePaths,
        AlveTro.DataImport.Abstractions.IPosImportProgress progress,
        CancellationToken                      ct = default)
    {
        // The splash screen opened here is closed in BuildAllStoresAsync, or here on an early
        // false return.
        progress.ShowSplash(true);
        progress.SetStatus("Reading data from BisTrack server...");
        progress.SetProgress(0, 100);

        // Read and upload run one after the other, and a false from either step ends the preload,
        // so nothing is uploaded when the read fails.
        if (!await bisTrackSQLService.ReadMMDataFromServer())
        {
            logger.LogWarning("BisTrackDirectConnectHandler: ReadMMDataFromServer returned false");
            progress.ShowSplash(false);
            return false;
        }

        progress.SetStatus("Uploading BisTrack data to AlveTro...");
        progress.SetProgress(50, 100);

        if (!await bisTrackSQLService.BulkUploadDataToMMDB())
        {
            logger.LogWarning("BisTrackDirectConnectHandler: BulkUploadDataToMMDB returned false");
            progress.ShowSplash(false);
            return false;
        }

        progress.SetProgress(100, 100);
        return true;
    }

    public async Task<bool> BuildAllStoresAsync(
        AlveTro.DataImport.Abstractions.IPosImportProgress progress,
        CancellationToken                      ct = default)
    {
        progress.SetStatus("Building AlveTro tables from BisTrack data...");
        progress.SetProgress(0, 100);

        bool ok = await bisTrackSQLService.LoadStoreTablesAsync();

        progress.SetProgress(100, 100);
        // The splash is hidden whether LoadStoreTablesAsync returned true or false, and its result
        // is passed through unchanged.
        progress.ShowSplash(false);
        return ok;
    }
}
