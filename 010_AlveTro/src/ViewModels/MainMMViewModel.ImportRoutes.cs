using System.Windows.Input;
using AlveTro.Common.Enums;
using AlveTro.DataImport.Abstractions;
using DevExpress.Mvvm;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels;

/// <summary>How the Epicor import reaches its data: the IN file over FTP, or Compass over MySQL.</summary>
public enum EpicorTransportKind
{
    Ftp,
    MySql
}

/// <summary>
/// The import routes of the POS import path table (ResolveActiveImportProfileAsync): each runs the
/// import this view model already has for that point of sale and reports whether data was imported.
/// The imports drive the splash screen themselves, so the progress sink is not used further.
/// </summary>
public partial class MainMMViewModel
{
    /// <summary>
    /// Builds a path table entry: the labels name the route in the log, RunAsync runs it.
    /// PostProcessing None means no shared post-processing runs after it; trackedDataFlag marks a
    /// route whose feed carries tracked data (purchase orders), which queues the tag rebuild.
    /// </summary>
    private static PosImportPath CreateImportPath(
        PointOfSaleSystemTypeEnum posType,
        string SourceLabel,
        string Qualifier,
        string Label,
        Func<IPosImportProgress, Task<bool>> RunAsync,
        PostProcessingProfile PostProcessing = PostProcessingProfile.SharedOnly,
        bool trackedDataFlag = false)
        => new PosImportPath(
            posType,
            SourceLabel,
            Qualifier,
            Label,
            RunAsync,
            PostProcessing,
            AddRebuildSelectionLists: trackedDataFlag,
            RunSharedAfterSuccess: PostProcessing != PostProcessingProfile.None);

    /// <summary>
    /// The Epicor import over the chosen transport. A failure is reported the way the POS file
    /// import reports it: the recorded failure, else the recorded reason, else "No Data Imported".
    /// </summary>
    private async Task<bool> RunCompassImportViaServiceAsync(IPosImportProgress progress, ModifierKeys? modifierKeys, EpicorTransportKind transport)
    {
        epicorInfileFailureReason = null;
        epicorInfileFailure = null;
        bool imported = transport == EpicorTransportKind.MySql
            ? await ImportEpicorDataMySqlCompassAsync(modifierKeys)
            : await ImportEpicorDataINFILEAsync();

        if (imported)
        {
            // Processing is recorded only for the IN file; Compass records its own.
            if (transport == EpicorTransportKind.Ftp)
            {
                await RecordEpicorImportProcessingAsync();
            }
        }
        else if (epicorInfileFailure is not null)
        {
            await NotifyImportFailureAsync(epicorInfileFailure, "Import POS Data");
        }
        else if (epicorInfileFailureReason is not null)
        {
            NotifyImportError(epicorInfileFailureReason, "Import POS Data");
        }
        else
        {
            HideSplashScreen();
            MessageBoxService.ShowMessage("No Data Imported", "Import POS Data");
            BringWindowToFront();
        }
        return imported;
    }

    private Task<bool> RunMi9ImportViaServiceAsync(IPosImportProgress progress, ModifierKeys? modifierKeys) => RunMi9ImportAsync();

    private Task<bool> RunFalconImportViaServiceAsync(IPosImportProgress progress, ModifierKeys? modifierKeys) => RunFalconImportAsync();

    private Task<bool> RunAccessImportViaServiceAsync(IPosImportProgress progress, ModifierKeys? modifierKeys) => RunIxvaTecImportAsync();

    private Task<bool> RunIxvaTecMaxViaServiceAsync(IPosImportProgress progress, ModifierKeys? modifierKeys) => RunSpruceIxvaTecMaxImportAsync();

    private Task<bool> RunBisTrackDc7ImportViaServiceAsync(IPosImportProgress progress, ModifierKeys? modifierKeys) => ImportBisTrackSQL();

    private Task<bool> RunNcrCounterpointImportViaServiceAsync(IPosImportProgress progress, ModifierKeys? modifierKeys) => ImportNCRCounterpointAsync();

    private Task<bool> RunPropelloImportAsync(IPosImportProgress progress, ModifierKeys? modifierKeys) => ImportPropelloAsync();

    private Task<bool> RunMemberRetailImportViaServiceAsync(IPosImportProgress progress) => ImportDRAVEZAMemberRetailCSVFileAsync();

    /// <summary>
    /// The file import of every other point of sale: the Import Files flow, which reports whether
    /// the imported files call for a main table rebuild.
    /// </summary>
    private async Task<bool> RunLegacyFileImportPipelineAsync(IPosImportProgress progress, ModifierKeys? modifierKeys, string sourceName)
    {
        logger.LogInformation("POS import: {Source} files through the Import Files pipeline", sourceName);
        this.modifierKeys = modifierKeys;
        return await ShowImportFiles();
    }

    /// <summary>A point of sale whose import is not enabled: tells the user and imports nothing.</summary>
    private Task<bool> FailNoRouteImportResult(PointOfSaleSystemTypeEnum posType)
    {
        logger.LogWarning("POS import: no import route is enabled for {PosType}", posType);
        HideSplashScreen();
        MessageBoxService.ShowMessage($"{posType} Data Import Not Enabled", "Import POS Data");
        return Task.FromResult(false);
    }
}
