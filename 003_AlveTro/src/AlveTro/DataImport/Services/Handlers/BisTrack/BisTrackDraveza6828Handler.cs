/*
 * Recognises a BisTrack DRAVEZA6828 CSV when any header name in its first file passes the
 * service's DRAVEZA6828 header test, then runs the service's DRAVEZA6828 preload and post-preload
 * build. Progress is bridged as in the DRAVEZA1040 handler: the service's splash, status, progress
 * and time events are forwarded to the caller's progress object only for the duration of each
 * phase. ImportedStores and BuiltMainTables come from the service's state at the time they are
 * read.
 */
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.DataImport.Abstractions;
using Microsoft.Extensions.Logging;
using nietras.SeparatedValues;

namespace AlveTro.DataImport.Services.Handlers.BisTrack;

/// <summary>
/// Handler for BisTrack DRAVEZA6828 files, recognised by their DRAVEZA6828 header columns.
/// </summary>
public class BisTrackDraveza6828Handler : AlveTro.DataImport.Abstractions.IPosImportHandler
{
    private readonly ILogger<BisTrackDraveza6828Handler> logger;
    private readonly IRSImportFileHelperService      rsService;

    public BisTrackDraveza6828Handler(
        ILogger<BisTrackDraveza6828Handler> logger,
        IRSImportFileHelperService      rsService)
    {
        this.logger    = logger;
        this.rsService = rsService;
    }

    public string                             HandlerName => "BisTrack DRAVEZA6828";
    public AlveTro.Common.Enums.PointOfSaleSystemTypeEnum PosType => AlveTro.Common.Enums.PointOfSaleSystemTypeEnum.BisTrack;

    public IReadOnlyList<string> ImportedStores => rsService.ImportedStoreNumbers;
    public bool                  BuiltMainTables => rsService.BuiltMainTablesDuringIngest;

    /// <summary>
    /// A single matching DRAVEZA6828 header column is enough to accept the file. Only the header of the
    /// first file is checked.
    /// </summary>
    public Task<bool> CanHandleAsync(IReadOnlyList<string> filePaths)
    {
        if (filePaths.Count == 0) return Task.FromResult(false);
        try
        {
            using var reader = Sep.New(',').Reader().FromFile(filePaths[0]);
            // Any stops at the first header name for which the test returns true; a file whose
            // header names all fail the test is declined.
            bool hasDraveza6828 = reader.Header.ColNames.Any(RSImportFileHelperService.IsBisTrackDraveza6828Header);
            logger.LogDebug(
                "BisTrackDraveza6828Handler.CanHandleAsync: hasDraveza6828Headers={Result} for {File}", hasDraveza6828, filePaths[0]);
            return Task.FromResult(hasDraveza6828);
        }
        catch (Exception ex)
        {
            // Read errors are logged and turned into a decline, so resolution continues without an
            // exception.
            logger.LogWarning(ex, "BisTrackDraveza6828Handler.CanHandleAsync: error reading {File}", filePaths[0]);
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// All selected paths are handed to the service as a new list.
    /// </summary>
    public async Task<bool> PreloadAsync(
        IReadOnlyList<string>                        filePaths,
        AlveTro.DataImport.Abstractions.IPosImportProgress progress,
        CancellationToken                            ct = default)
    {
        // Uses the DRAVEZA6828 preload and build methods of the same service the DRAVEZA1040 handler uses.
        return await WithEventsAsync(progress, () =>
            rsService.PreloadBisTrackDraveza6828BcpAsync(filePaths.ToList()));
    }

    public async Task<bool> BuildAllStoresAsync(
        AlveTro.DataImport.Abstractions.IPosImportProgress progress,
        CancellationToken                            ct = default)
    {
        // The method group is passed directly as the action, so the build runs with the same event
        // forwarding as the preload.
        return await WithEventsAsync(progress, rsService.PostPreloadBuildAllStoresFromDraveza6828Async);
    }

    private async Task<T> WithEventsAsync<T>(
        AlveTro.DataImport.Abstractions.IPosImportProgress progress,
        Func<Task<T>>                            action)
    {
        // Locals keep the exact delegate instances, so the later -= calls remove what was added.
        EventHandler<bool>?                             onShow  = (_, v) => progress.ShowSplash(v);
        EventHandler<string>?                           onState = (_, s) => progress.SetStatus(s);
        EventHandler<SetSplashScreenProgressEventArgs>? onProg  = (_, e) => progress.SetProgress(e.Progress, e.MaxProgress);
        EventHandler<string>?                           onTime  = (_, s) => progress.SetTimeMessage(s);

        rsService.OnShowSplashScreen        += onShow;
        rsService.OnSetSplashScreenState    += onState;
        rsService.OnSetSplashScreenProgress += onProg;
        rsService.OnSetTimeMessage          += onTime;

        // Unsubscribing in finally holds even if the service throws, so no forwarder outlives the
        // phase and a repeat run does not report twice.
        try   { return await action(); }
        finally
        {
            rsService.OnShowSplashScreen        -= onShow;
            rsService.OnSetSplashScreenState    -= onState;
            rsService.OnSetSplashScreenProgress -= onProg;
            rsService.OnSetTimeMessage          -= onTime;
        }
    }
}
