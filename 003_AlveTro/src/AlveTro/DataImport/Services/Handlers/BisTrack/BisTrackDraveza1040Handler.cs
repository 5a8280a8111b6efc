/*
 * Recognises a BisTrack CSV by how many of its header names map to known SQL columns, then hands
 * the two import phases to the RS import file service. PreloadAsync passes every selected path to
 * the service's BisTrack bulk preload, and BuildAllStoresAsync runs the service's post-preload
 * build. WithEventsAsync forwards the service's splash, status, progress and time events to the
 * caller's progress object only while a phase runs. ImportedStores and BuiltMainTables are read
 * from the service each time they are accessed, so they reflect what the service last recorded.
 */
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.DataImport.Abstractions;
using Microsoft.Extensions.Logging;
using nietras.SeparatedValues;

namespace AlveTro.DataImport.Services.Handlers.BisTrack;

/// <summary>
/// Handler for BisTrack DRAVEZA files: DRAVEZA1040{store} (item master), MAP1{store} (store settings),
/// MAP2{store} (book/vendor settings).
/// </summary>
public class BisTrackDraveza1040Handler : AlveTro.DataImport.Abstractions.IPosImportHandler
{
    private readonly ILogger<BisTrackDraveza1040Handler> logger;
    private readonly IRSImportFileHelperService      rsService;

    public BisTrackDraveza1040Handler(
        ILogger<BisTrackDraveza1040Handler>  logger,
        IRSImportFileHelperService       rsService)
    {
        this.logger    = logger;
        this.rsService = rsService;
    }

    public string                            HandlerName => "BisTrack DRAVEZA1040/MAP1/MAP2";
    public AlveTro.Common.Enums.PointOfSaleSystemTypeEnum PosType => AlveTro.Common.Enums.PointOfSaleSystemTypeEnum.BisTrack;

    public IReadOnlyList<string> ImportedStores => rsService.ImportedStoreNumbers;
    public bool                  BuiltMainTables => rsService.BuiltMainTablesDuringIngest;

    public Task<bool> CanHandleAsync(IReadOnlyList<string> filePaths)
    {
        if (filePaths.Count == 0) return Task.FromResult(false);
        try
        {
            // Only the first file's header row is inspected, and the reader is disposed on leaving
            // the try block, so the file is not held open afterwards.
            using var reader = Sep.New(',').Reader().FromFile(filePaths[0]);
            // Each header name is normalized before the dictionary lookup. For example, a header
            // with 12 names that map gives matched = 12 and the file is accepted, while 9 is
            // rejected.
            int matched = reader.Header.ColNames.Count(h =>
                RSImportFileHelperService.BisTrackCsvHeaderToSqlColumn
                    .ContainsKey(RSImportFileHelperService.NormalizeBisTrackHeader(h)));

            logger.LogDebug(
                "BisTrackDraveza1040Handler.CanHandleAsync: {Matched} header matches in {File}", matched, filePaths[0]);

            // At least 10 header names must map to known SQL columns before the file is accepted.
            // This means a few shared names in some other CSV will not be taken as a DRAVEZA1040 file.
            return Task.FromResult(matched >= 10);
        }
        catch (Exception ex)
        {
            // A missing, locked or unreadable file makes the handler decline instead of breaking
            // handler resolution.
            logger.LogWarning(ex, "BisTrackDraveza1040Handler.CanHandleAsync: error reading {File}", filePaths[0]);
            return Task.FromResult(false);
        }
    }

    public async Task<bool> PreloadAsync(
        IReadOnlyList<string>                  filePaths,
        AlveTro.DataImport.Abstractions.IPosImportProgress progress,
        CancellationToken                      ct = default)
    {
        return await WithEventsAsync(progress, () =>
            rsService.PreloadBisTrackBcpAsync(filePaths.ToList()));
    }

    public async Task<bool> BuildAllStoresAsync(
        AlveTro.DataImport.Abstractions.IPosImportProgress progress,
        CancellationToken                      ct = default)
    {
        return await WithEventsAsync(progress, rsService.PostPreloadBuildAllStoresAsync);
    }

    private async Task<T> WithEventsAsync<T>(
        AlveTro.DataImport.Abstractions.IPosImportProgress progress,
        Func<Task<T>>                         action)
    {
        // The forwarders are kept in locals so the same delegate instances can be removed in the
        // finally block; a fresh lambda there would not unsubscribe anything.
        EventHandler<bool>?                    onShow = (_, v) => progress.ShowSplash(v);
        EventHandler<string>?                  onState = (_, s) => progress.SetStatus(s);
        EventHandler<SetSplashScreenProgressEventArgs>? onProg  = (_, e) => progress.SetProgress(e.Progress, e.MaxProgress);
        EventHandler<string>?                  onTime  = (_, s) => progress.SetTimeMessage(s);

        rsService.OnShowSplashScreen       += onShow;
        rsService.OnSetSplashScreenState   += onState;
        rsService.OnSetSplashScreenProgress += onProg;
        rsService.OnSetTimeMessage         += onTime;

        // The finally block detaches the forwarders even when the action throws, so later runs on
        // the service neither report to this progress object nor stack duplicate subscriptions.
        try   { return await action(); }
        finally
        {
            rsService.OnShowSplashScreen       -= onShow;
            rsService.OnSetSplashScreenState   -= onState;
            rsService.OnSetSplashScreenProgress -= onProg;
            rsService.OnSetTimeMessage         -= onTime;
        }
    }
}
