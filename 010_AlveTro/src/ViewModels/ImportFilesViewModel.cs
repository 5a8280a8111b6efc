using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using DevExpress.Data.Filtering;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.Native;
using DevExpress.Mvvm.POCO;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.DataImport.Abstractions;
using AlveTro.DataImport.Enums;
using AlveTro.DataImport.Services;
using AlveTro.Extensions;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels;

[POCOViewModel]
public partial class ImportFilesViewModel : ViewModelBase, IDocumentContent
{
    /// <summary>
    /// Fetched from the view's service container on every access rather than cached.
    /// </summary>
    public IMessageBoxService MessageBoxService => GetService<IMessageBoxService>();
    /// <summary>
    /// Every use below checks this for null and then sets values directly, which lets the headless
    /// and browse paths run without the window's dispatcher.
    /// </summary>
    protected IDispatcherService DispatcherService => GetService<IDispatcherService>();
    /// <summary>
    /// Closing always goes through this owner, so it must be set before any close or auto-continue
    /// path runs.
    /// </summary>
    public IDocumentOwner DocumentOwner { get; set; }
    public virtual string POSName { get; set; }
    public virtual bool Cancelled { get; set; }
    /// <summary>
    /// When true, ProcessImportFiles closes the window after a successful run. RecoverFilesClicked
    /// turns it off so recovery keeps the window open.
    /// </summary>
    public virtual bool AutoContinue { get; set; }
    /// <summary>
    /// Per-file result: ImportFileHelperFileAsync clears it before each file. ProcessImportFiles
    /// sets it true at the end only when every selected file succeeded, and RunHeadlessImportAsync
    /// returns it.
    /// </summary>
    public virtual bool ImportedFile { get; set; }
    /// <summary>True if a BisTrack bulk ingest already built the main tables (MM-1500).</summary>
    public bool BuiltMainTablesDuringIngest { get; private set; }
    public virtual bool CustomImportBtnVisible { get; set; }
    public virtual bool DoneBtnVisible { get; set; }
    public virtual string DirPath { get; set; }
    /// <summary>
    /// Set by a failed per-file import or a failed headless run. A non-null value makes
    /// ProcessImportFiles close the window at its end.
    /// </summary>
    public virtual Exception Exception { get; set; }
    public virtual System.Data.DataTable GcKeeper { get; set; }
    public object Title { get; set; }
    public virtual string ImportFilePath { get; set; }
    public virtual bool ShowProgress { get; set; }
    public virtual string ProgressMessage { get; set; }
    public virtual double ProgressValue { get; set; }
    public virtual bool CancelBtnVisible { get; set; }
    public virtual SqlException SqlException { get; set; }
    /// <summary>
    /// Output for the caller: set true after any file is imported, telling it to rebuild its main
    /// tables.
    /// </summary>
    public virtual bool RebuildMainTable { get; set; }
    public virtual bool RebuildTopSection { get; set; }
    /// <summary>
    /// Replaced with a fresh instance from DI at the start of each ProcessImportFiles run, so
    /// results never span two runs.
    /// </summary>
    public virtual ImportProcessingResultService ImportProcessingResults { get; set; }
    /// <summary>
    /// When exactly this many rows are checked and error-free after the window loads,
    /// CheckForAutoImportStart starts the import without a click.
    /// </summary>
    public virtual int ImportFilesRequired { get; set; }
    public virtual string TimeMessage { get; set; }
    /// <summary>
    /// Holds the detail of the most recent file passed to ImportFileHelperFileAsync.
    /// ProcessImportFiles reads only this one for its error box and store summary.
    /// </summary>
    public virtual ImportFileProcessingDetailService ImportFileProcessingDetail { get; set; }
    public virtual ImportFileViewModel GridCurrentItem { get; set; }
    /// <summary>
    /// Grid source; each scan replaces the whole collection rather than editing it in place.
    /// </summary>
    public virtual ObservableCollection<ImportFileViewModel> ImportFileViewModels { get; set; }

    // Helpers and Services
    private ILogger<ImportFilesViewModel> _logger;
    private IRSImportFileHelperService _rsImportFileHelperService;
    private IPosImportHandlerFactory _posImportFactory;
    private ApplicationSettingsService _applicationSettingsService;
    /// <summary>
    /// Used only to ask whether a branch's yard table exists when purchase-order readiness is
    /// reported.
    /// </summary>
    private IImportDatabaseService _db;   // MM-1340: existence probe for PO yard databases
    /// <summary>
    /// Row filter: 0 shows layout-matched or failed files, 1 shows backups or failed files, and any
    /// other value shows everything.
    /// </summary>
    private int _selectedFilesToShow = 0;

    /// <summary>
    /// One source per view model instance; EscKeyGesture and ProgressCancelClick cancel it.
    /// </summary>
    private readonly CancellationTokenSource CancellationTokenSource;

    /// <summary>
    /// Only stores dependencies; call Initialize before any scan or import.
    /// </summary>
    public ImportFilesViewModel(
        ILogger<ImportFilesViewModel> logger,
        IRSImportFileHelperService rsImportFileHelperService,
        IPosImportHandlerFactory posImportFactory,
        ApplicationSettingsService applicationSettingsService,
        IImportDatabaseService db)
    {
        _logger = logger;
        _rsImportFileHelperService = rsImportFileHelperService;
        _posImportFactory = posImportFactory;
        _applicationSettingsService = applicationSettingsService;
        _db = db;
        CancellationTokenSource = new CancellationTokenSource();
    }
    /// <summary>
    /// Entries are matched case-insensitively as substrings of the file name only, not the folder.
    /// The trailing space is part of the text, so a name must contain it to be skipped.
    /// </summary>
    private readonly List<string> IgnoreFiles = ["ZALVIMEX BisTrack "];
    /// <summary>
    /// These three flags are only ever set to true below, so once a run sets them they stay set for
    /// later runs on the same instance.
    /// </summary>
    private bool importedFiles = false;
    private readonly System.Data.DataTable importFilesDataTable = new();
    private bool rebuildMain = false;
    private bool rebuildTop = false;
    private List<ImportFileViewModel> selectedItems;

    /// <summary>
    /// Used by both the .txt preference check and the per-pattern listing, so an ignored file
    /// neither triggers the preference nor appears as a row.
    /// </summary>
    private bool IsIgnoredFile(string filePath)
    {
        return IgnoreFiles.Any(s => Path.GetFileName(filePath).Contains(s, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Adds two named columns to importFilesDataTable, so a second call on the same instance would
    /// throw DuplicateNameException. Call it once.
    /// </summary>
    public void Initialize(bool autoContinue)
    {
        AutoContinue = autoContinue;
        importFilesDataTable.Columns.Add(new System.Data.DataColumn("FileName"));
        importFilesDataTable.Columns.Add(new System.Data.DataColumn("FileStatus"));
        CancelBtnVisible = true;

        POSName = _applicationSettingsService.PointOfSaleSystemTypeName;
        ImportFilePath = _applicationSettingsService.GetDefaultImportPath();
        // The setting read here is named FIMLS_ImportFilepathManual and defaults to 1 when absent.
        ImportFilesRequired = _applicationSettingsService.GetValue<int>(ApplicationSettingKey.FIMLS_ImportFilepathManual, 1);
        Title = "Import " + _applicationSettingsService.PointOfSaleSystem.DisplayName + " Data";
    }

    /// <summary>
    /// Renames a file to an upper-case backup name that keeps its extension in brackets. For
    /// example, C:\Imp\sales.csv becomes C:\IMP\SALES[csv].BAK, and RestoreFileExtensionName
    /// reverses this. The out name is set before the move is tried. On failure it returns false and
    /// shows a message box unless ignoreErrors is true.
    /// </summary>
    private bool ChangeFilenameToBackup(string fileName, bool ignoreErrors, out string newFileName)
    {
        // The dot is trimmed; a file with no extension yields empty brackets, as in NAME[].BAK.
        string extension = Path.GetExtension(fileName).TrimStart('.');

        string currentFileName = Path.Combine(Path.GetDirectoryName(fileName.ToUpper(CultureInfo.InvariantCulture)) ?? string.Empty,
            Path.GetFileNameWithoutExtension(fileName).ToUpper(CultureInfo.InvariantCulture) + "[" + extension.ToLower(CultureInfo.InvariantCulture) + "].BAK");
        newFileName = currentFileName;

        // remove backup if exists
        currentFileName.TryDelete();

        // Any older backup with the same name was removed just above, so the move does not collide
        // with it.
        try
        {
            File.Move(fileName, currentFileName);
            return true;
        }
        catch (Exception ex)
        {
            // Callers inside import loops pass ignoreErrors true so a single rename failure cannot
            // block the loop with a dialog.
            if (!ignoreErrors)
            {
                MessageBox.Show(ex.Message, "Error Changing Filename", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        return false;
    }

    /// <summary>
    ///     MM-1419: import the configured import path without the Import Files window, so
    ///     Tools > Import File Update runs headless (nothing to click). Scans the path, marks
    ///     every matched file for import, and runs the normal import pipeline + file rename.
    ///     Returns true if any file was imported.
    /// </summary>
    public async Task<bool> RunHeadlessImportAsync()
    {
        // Errors from scanning or importing are logged, kept in Exception and reported as false
        // rather than thrown to the caller.
        try
        {
            // A missing folder ends the run before any scan, with no rows built.
            if (!Directory.Exists(ImportFilePath))
            {
                _logger.LogError("Headless import: the import path does not exist: {Path}", ImportFilePath);
                return false;
            }

            // The scan applies the current SelectedFilesToShow filter; at the default 0 only
            // matched or failed files come back.
            List<ImportFileViewModel> files = await GetImportFilesAsync();
            ImportFileViewModels = new ObservableCollection<ImportFileViewModel>(files);
            // Rows that failed to open during the scan carry an Exception and are left out, so a
            // locked file is never marked for import.
            List<ImportFileViewModel> matched = ImportFileViewModels.Where(x => x.Matched && x.Exception == null).ToList();
            if (matched.Count == 0)
            {
                _logger.LogWarning("Headless import: no matched files to import in {Path} ({Total} file(s) seen).", ImportFilePath, ImportFileViewModels.Count);
                return false;
            }

            foreach (ImportFileViewModel file in matched)
            {
                // ProcessImportFiles also requires Matched, which the filter above already
                // guarantees for these rows.
                file.Import = true;
            }

            _logger.LogInformation("Headless import: importing {Count} matched file(s) from {Path}.", matched.Count, ImportFilePath);
            // ProcessImportFiles may close the window through CloseNow; headless runs have no
            // dispatcher, so DocumentOwner is used directly there.
            await ProcessImportFiles();
            return ImportedFile;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Headless import failed while importing from {Path}", ImportFilePath);
            Exception = ex;
            return false;
        }
    }

    /// <summary>
    ///     Lets the user pick one import file and imports it at once, without the Import Files
    ///     window. Runs on the dispatcher thread, which keeps pumping until the import has ended.
    /// </summary>
    public void BrowseAndProcessImportFile()
    {
        // Opens in the configured import folder and allows one file only.
        var dialog = new Microsoft.Win32.OpenFileDialog { Title = "Select Import File", InitialDirectory = ImportFilePath, Multiselect = false };
        // ShowDialog returns a nullable bool; only an explicit true goes on, and a cancel or close
        // sets Cancelled.
        if (dialog.ShowDialog() != true)
        {
            Cancelled = true;
            return;
        }

        // A nested dispatcher frame makes this method block until the async import ends while the
        // UI thread keeps pumping messages, so progress updates still render.
        var frame = new System.Windows.Threading.DispatcherFrame();
        // The continuation runs on the current synchronization context and ends the frame whether
        // the task succeeded or faulted. TaskScheduler.FromCurrentSynchronizationContext throws
        // when there is none, so this must be called on the UI thread.
        ProcessPickedImportFileAsync(dialog.FileName).ContinueWith(_ => frame.Continue = false, TaskScheduler.FromCurrentSynchronizationContext());
        // Returns only after frame.Continue is set false by the continuation above.
        System.Windows.Threading.Dispatcher.PushFrame(frame);
    }

    /// <summary>
    /// ImportFilePath is changed to the picked file's folder and stays that way for later calls on
    /// this instance.
    /// </summary>
    private async Task ProcessPickedImportFileAsync(string fileName)
    {
        // The picked file's folder is scanned so the file is matched as in the window; only it is marked.
        ImportFilePath = Path.GetDirectoryName(fileName);
        // The scan's filter applies here too, so under filter 0 an unmatched picked file is not in
        // the list at all and nothing is imported.
        ImportFileViewModels = new ObservableCollection<ImportFileViewModel>(await GetImportFilesAsync());
        foreach (ImportFileViewModel file in ImportFileViewModels)
        {
            // Every other row is unchecked. The picked row is checked only when its full path
            // matches case-insensitively and it had no scan error.
            file.Import = file.FullName.Equals(fileName, StringComparison.OrdinalIgnoreCase) && file.Exception == null;
        }

        await ProcessImportFiles();
    }

    /// <summary>
    /// Starts the import without a click when either of two tests holds. Either the number of
    /// checked, error-free rows equals ImportFilesRequired (with the default 1, one such row is
    /// enough), or every listed row is a FileHelpers match for POSName.
    /// </summary>
    private async Task CheckForAutoImportStart()
    {
        int importFileCount = ImportFileViewModels.Where(x => x.Import && x.Exception == null).Count();
        int matchedFiles = ImportFileViewModels.Where(x => x.MatchType == ImportMatchTypeEnum.FileHelpers && x.MatchName == POSName).Count();

        // An empty list passes the second test (0 == 0), so ProcessImportFiles then runs over no
        // rows.
        if (importFileCount == ImportFilesRequired || matchedFiles == ImportFileViewModels.Count)
        {
            await ProcessImportFiles();
        }
    }

    /// <summary>
    /// The 200 ms sleep runs on the dispatcher before the close. Any failure while closing is
    /// swallowed, so this never throws.
    /// </summary>
    private void CloseNow()
    {
        try
        {
            if (DispatcherService == null)
            {
                DocumentOwner.Close(this, true);
                return;
            }
            DispatcherService.Invoke(() =>
            {
                Thread.Sleep(200);
                DocumentOwner.Close(this, true);
            });
        }
        catch (Exception)
        {
            // ignored
        }
    }

    /// <summary>
    /// Runs on a worker thread (see GetImportFilesAsync). For each layout it lists the folder by
    /// the helper's search patterns, pre-reads each non-Excel candidate, and asks the helper
    /// whether the file fits. A failure on one candidate adds at most one error row and moves on to
    /// the next file.
    /// </summary>
    private List<ImportFileViewModel> GetFileHelperImportFiles()
    {
        // Reads FileHelpers Files and returns a list of ImportFileViewModels
        List<ImportFileViewModel> importFilesList = [];
        ProgressMessage = "Reading FileHelper Files";
        try
        {
            // Layout lookup is by upper-cased POS name. A null POSName throws here, and the outer
            // catch then returns an empty list.
            List<string> mappingFileList = _rsImportFileHelperService.MappingFilesForPOS(POSName.ToUpper(CultureInfo.InvariantCulture));
            // True when no mapping files exist but the helper's compiled types are usable; the
            // loop below then runs once with a placeholder name.
            bool preCompiledTypeFallback = false;

            if (mappingFileList.Count == 0)
            {
                // Modern DLLs (e.g. AlveTro.PointOfSale.BisTrack) ship pre-compiled types with no .map file.
                // Fall through to one pass using a placeholder name so GetSearchPattern() is called.
                preCompiledTypeFallback = _rsImportFileHelperService.DLLisValid();
                // When neither mapping files nor compiled types are available, the list stays
                // empty and only the progress text explains why.
                if (preCompiledTypeFallback)
                {
                    _logger.LogInformation("No .map files found for {POS} — using pre-compiled type for file detection", POSName);
                    // The placeholder is never opened as a file; the MapFileDate step below is
                    // skipped for it.
                    mappingFileList = ["pre-compiled"];
                }
                else
                {
                    // MM-1357: a blank POS system yields POSName "" here. Say what actually failed
                    // instead of emitting the generated "Tabformat File format is not supported!" text.
                    _logger.LogWarning("No import layout for POS type {POS}; no import files can be matched.", POSName);
                    ProgressMessage = "AlveTro has no import layout for the POS system '" + POSName +
                                      "'. Check the POS system in Tools > Options > Store Information.";
                }
            }

            if (mappingFileList.Count > 0)
            {
                foreach (string mappingFile in mappingFileList)
                {
                    if (!preCompiledTypeFallback)
                    {
                        // IndexOf gives the first position of the name, so three layouts show
                        // "Reading Mapping File 2 of 3" for the second one.
                        SetSplashScreenState(this, $"Reading Mapping File {mappingFileList.IndexOf(mappingFile) + 1} of {mappingFileList.Count}");
                        SetSplashScreenProgress(this, new SetSplashScreenProgressEventArgs(mappingFileList.IndexOf(mappingFile) + 1, mappingFileList.Count));
                    }
                    else
                    {
                        SetSplashScreenState(this, "Scanning for import files...");
                    }
                    // The helper's events are subscribed per layout and removed in the finally
                    // block, so handlers never stack across iterations or later calls.
                    _rsImportFileHelperService.OnSetSplashScreenState += SetSplashScreenState;
                    _rsImportFileHelperService.OnSetSplashScreenProgress += SetSplashScreenProgress;
                    _rsImportFileHelperService.OnSetTimeMessage += SetTimeMessage;

                    try
                    {
                        // A helper exception left over from earlier stops matching for this
                        // layout; it is logged and the layout contributes no rows.
                        if (_rsImportFileHelperService.Exception is not null)
                        {
                            _logger.LogError(_rsImportFileHelperService.Exception, "Import file helper has a pre-existing exception — skipping file matching for {MappingFile}", mappingFile);
                        }

                        if (_rsImportFileHelperService.Exception is null && _rsImportFileHelperService.DLLisValid())
                        {
                            // The helper returns pipe-separated patterns, so a value such as
                            // "*.csv|*.txt" gives two separate directory listings.
                            List<string> searchPatternList = _rsImportFileHelperService.GetSearchPattern().Split('|').ToList();

                            // MM-1303: for the BisTrack/Sybefen store 1178, prefer the raw .txt export over the .csv
                            // whenever a .txt is present.
                            if (_applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.BisTrack
                                && _applicationSettingsService.PrimaryVendorType == VendorTypeEnum.Sybefen
                                && _applicationSettingsService.StoreNumber.Equals("1178")
                                && Directory.GetFiles(ImportFilePath, "*.txt").Any(x => !IsIgnoredFile(x)))
                            {
                                // Only patterns containing "txt" are kept. When no pattern
                                // mentions txt, the original list is used unchanged.
                                List<string> txtPatterns = searchPatternList.Where(p => p.Contains("txt", StringComparison.OrdinalIgnoreCase)).ToList();
                                if (txtPatterns.Count > 0)
                                {
                                    searchPatternList = txtPatterns;
                                    _logger.LogInformation("BisTrack/Sybefen/1178: raw .txt present — preferring .txt over .csv for import (MM-1303).");
                                }
                            }

                            foreach (string searchPattern in searchPatternList)
                            {
                                List<string> pointOfSaleFilesInDirectory = Directory.GetFiles(ImportFilePath, searchPattern).Where(x => !IsIgnoredFile(x)).ToList();
                                if (_applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.BisTrack)
                                {
                                    // Under PointOfSaleSystemTypeEnum.BisTrack, names starting
                                    // with "PO" are left out here;
                                    // BuildPurchaseOrderReadinessMessageAsync reads those files
                                    // separately.
                                    pointOfSaleFilesInDirectory = pointOfSaleFilesInDirectory.Where(x => !Path.GetFileName(x).StartsWith("PO", StringComparison.OrdinalIgnoreCase)).ToList();
                                }

                                foreach (string point in pointOfSaleFilesInDirectory)
                                {
                                    // Set only when an IOException shows the file cannot be
                                    // opened, which skips the validity check below for that file.
                                    bool isInvalid = false;
                                    try // MM-1298: an exception on one candidate file (e.g. a .txt sharing a BisTrack pattern) must not discard the whole scan
                                    {
                                        // Excel files skip the first-line read.
                                        // FileShare.ReadWrite lets the read succeed while another
                                        // process still has the file open for writing.
                                        if (!Path.GetExtension(point).Equals(".xlsx", StringComparison.OrdinalIgnoreCase)
                                         && !Path.GetExtension(point).Equals(".xls", StringComparison.OrdinalIgnoreCase))
                                        {
                                            bool backup = false;
                                            using (FileStream mapStream = new(point, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                            {
                                                using StreamReader mapReader = new(mapStream);
                                                string line = mapReader.ReadLine();

                                                // A Datavision first line that starts and ends with
                                                // a pipe marks a file that must be rewritten before
                                                // the helper can read it.
                                                if (_applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Datavision
                                                    && line != null
                                                    && line.StartsWith('|') && line.EndsWith('|'))
                                                {
                                                    backup = true;
                                                }

                                                _logger.LogInformation("Filehelpers Mapping for File: {File}", point);
                                                _logger.LogInformation("FirstLine: '{ReadingLine}'", line);
                                            }
                                            // UpdateFile runs only after the using block has
                                            // closed the stream, because it moves and rewrites
                                            // this same file.
                                            if (backup)
                                            {
                                                UpdateFile(point);
                                            }
                                        }
                                        else if (Path.GetExtension(point).Equals(".xls", StringComparison.OrdinalIgnoreCase)
                                            && _applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.FenleNix
                                            && _applicationSettingsService.StoreNumber.Equals("9128")
                                            && _applicationSettingsService.PrimaryVendorType == VendorTypeEnum.Sybefen)
                                        {
                                            // Only logs for this store and vendor combination; the
                                            // file still goes on to the validity check below.
                                            _logger.LogWarning("Filehelpers Mapping for File: " + point + "\nMidway Supply - Convert to Standard Falcon CSV");
                                        }
                                    }
                                    catch (IOException ioEx)
                                    {
                                        // in use by another process
                                        // Cannot continue working
                                        isInvalid = true;
                                        // The error row carries the exception. Filters 0 and 1
                                        // both keep rows with an exception, so the user sees the
                                        // locked file.
                                        ImportFileViewModel thisFile = DI.Get<ImportFileViewModel>();
                                        thisFile.Initialize(new FileInfo(point), ioEx);
                                        importFilesList.Add(thisFile);
                                        _logger.LogWarning(ioEx, "Filehelpers Mapping Exception(1) on File " + point);
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.LogWarning(ex, "Filehelpers Mapping Exception(2) on File " + point);
                                    }
                                    try
                                    {
                                        // A file becomes a matched FileHelpers row only if the
                                        // first stage raised no IOException and the helper accepts
                                        // it.
                                        if (!isInvalid && _rsImportFileHelperService.ImportFileIsValid(point))
                                        {
                                            ImportFileViewModel thisFile = DI.Get<ImportFileViewModel>();
                                            thisFile.Initialize(new FileInfo(point), POSName, ImportMatchTypeEnum.FileHelpers, true, true);
                                            if (!preCompiledTypeFallback)
                                            {
                                                // In mapping-file mode the row records the layout
                                                // file's last write time, not the data file's.
                                                FileInfo f = new(mappingFile);
                                                thisFile.MapFileDate = f.LastWriteTime;
                                            }
                                            importFilesList.Add(thisFile);
                                        }
                                        // A helper exception raised during validation is logged
                                        // per file, but a row already added stays in the list.
                                        if (_rsImportFileHelperService.Exception is not null)
                                        {
                                            _logger.LogWarning(_rsImportFileHelperService.Exception, "Filehelpers Mapping Exception(3) on File " + point);
                                        }
                                    }
                                    catch (IOException ioEx)
                                    {
                                        // in use by another process
                                        // Cannot continue working
                                        isInvalid = true;
                                        ImportFileViewModel thisFile = DI.Get<ImportFileViewModel>();
                                        thisFile.Initialize(new FileInfo(point), ioEx);
                                        importFilesList.Add(thisFile);
                                        _logger.LogWarning(ioEx, "Filehelpers Mapping Exception(4) on File " + point);
                                    }
                                    catch (Exception ex)
                                    {
                                        _logger.LogWarning(ex, "Filehelpers Mapping Exception(5) on File " + point);
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Unsubscribing here, even after an exception, keeps later helper calls
                        // from updating this view model through stale handlers.
                        _rsImportFileHelperService.OnSetSplashScreenState -= SetSplashScreenState;
                        _rsImportFileHelperService.OnSetSplashScreenProgress -= SetSplashScreenProgress;
                        _rsImportFileHelperService.OnSetTimeMessage -= SetTimeMessage;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Anything not caught per file ends the scan, and the rows collected so far are still
            // returned.
            _logger.LogWarning(ex, "Filehelpers Mapping Exception(6) on File");
        }
        return importFilesList;
    }

    /// <summary>
    /// Builds the full row list, then filters and sorts it by SelectedFilesToShow. The scan logs
    /// and swallows its errors, so callers always get a list, possibly empty.
    /// </summary>
    private async Task<List<ImportFileViewModel>> GetImportFilesAsync()
    {
        List<ImportFileViewModel> importFilesList = [];
        ShowProgress = true;
        ProgressMessage = "Reading Files";
        // Hands control back to the caller once so the progress state set above can render before
        // the scan begins.
        await Task.Yield();

        try
        {
            // The layout scan runs on the thread pool to keep the UI responsive; its progress
            // callbacks marshal back through the dispatcher.
            List<ImportFileViewModel> fileHelperFiles = await Task.Run(GetFileHelperImportFiles);
            importFilesList.AddRange(fileHelperFiles);

            // Backups are read on the calling thread and added only if no row with the same full
            // path, compared case-insensitively, is already present.
            foreach (ImportFileViewModel bakFile in GetOtherFiles())
            {
                if (!importFilesList.Where(x => x.FullName.Equals(bakFile.FullName, StringComparison.OrdinalIgnoreCase)).Any())
                {
                    importFilesList.Add(bakFile);
                }
            }
        }
        catch (Exception ex)
        {
            string methodName = MethodBase.GetCurrentMethod()?.Name ?? string.Empty;
            string mName = (MethodBase.GetCurrentMethod()?.ReflectedType?.Name ?? string.Empty) + "." + methodName;
            _logger.LogError(ex, mName);
        }
        finally
        {
            // Runs even if the scan threw, so the cancel button is hidden after every scan.
            CancelBtnVisible = false;
        }

        // Sorting done here rather than sql query becauses it's much easier to customize here - better done in lambda linq
        List<ImportFileViewModel> importFilesSortedList = SelectedFilesToShow switch
        {
            0 => [.. importFilesList.Where(x => x.Matched || x.Exception is not null)
                .OrderByDescending(x => x.Matched)
                .ThenBy(x => x.MatchName)
                .ThenBy(x => x.FileName)],
            1 => [.. importFilesList.Where(x => x.IsBackupFile || x.Exception is not null)
                .OrderByDescending(x => x.Matched)
                .ThenBy(x => x.MatchName)
                .ThenBy(x => x.FileName)],
            _ => [.. importFilesList
                .OrderByDescending(x => x.Matched || x.Exception is not null)
                .ThenBy(x => x.MatchName)
                .ThenBy(x => x.FileName)],
        };

        // MM-1294: log the scan result so the pipeline can be followed in _application.log
        _logger.LogInformation("Import file scan: {Scanned} scanned ({Matched} matched, {Backups} backups), {Shown} shown under filter {Filter} ({FilterName}) in {ImportFilePath}",
            importFilesList.Count, importFilesList.Count(x => x.Matched), importFilesList.Count(x => x.IsBackupFile),
            importFilesSortedList.Count, SelectedFilesToShow,
            SelectedFilesToShow switch { 0 => "POS Mapped Files", 1 => "Backup Files", _ => "All Files" },
            ImportFilePath);

        // Filter 0 keeps matched or failed rows, matched first. Filter 1 keeps backups or failed
        // rows. Any other value keeps all rows with matched or failed rows first, and each
        // ordering then sorts by MatchName and FileName.
        ProgressEnd();
        return importFilesSortedList;
    }

    /// <summary>
    /// Lists *.bak files in the top folder only; every one becomes an unmatched Backup row, dated
    /// by its own last write time.
    /// </summary>
    private List<ImportFileViewModel> GetOtherFiles()
    {
        // Get Other Files
        List<ImportFileViewModel> otherImportFilesList = [];
        ProgressMessage = "Reading Files";
        try
        {
            // Backup Files
            List<string> files = Directory.GetFiles(ImportFilePath, "*.bak", SearchOption.TopDirectoryOnly).ToList();
            foreach (string file in files)
            {
                // Show Progress Bar
                SetSplashScreenProgress(this, new SetSplashScreenProgressEventArgs(files.IndexOf(file) + 1, files.Count));
                _rsImportFileHelperService.OnSetSplashScreenState += SetSplashScreenState;
                _rsImportFileHelperService.OnSetSplashScreenProgress += SetSplashScreenProgress;
                try
                {
                    ImportFileViewModel importFile = DI.Get<ImportFileViewModel>();
                    // Backup rows come from the folder alone and are never checked against a
                    // layout.
                    importFile.Initialize(new FileInfo(file), POSName, ImportMatchTypeEnum.Backup, false, false);
                    FileInfo f = new(file);
                    importFile.MapFileDate = f.LastWriteTime;
                    otherImportFilesList.Add(importFile);
                }
                finally
                {
                    _rsImportFileHelperService.OnSetSplashScreenState -= SetSplashScreenState;
                    _rsImportFileHelperService.OnSetSplashScreenProgress -= SetSplashScreenProgress;
                }
            }
        }
        catch (Exception ex)
        {
            // Errors such as a missing folder are logged, and the rows gathered so far are
            // returned.
            _logger.LogError(ex, "GetOtherFiles Exception(99) on File");
        }
        return otherImportFilesList;
    }

    /// <summary>
    /// Shows the progress area whatever the flag says.
    /// </summary>
    private void ShowSplashScreen(object sender, bool e)
    {
        ShowProgress = true;
    }

    /// <summary>
    /// Helper events call this from the worker thread, so the message is set through the dispatcher
    /// when one exists. If that fails, it is set directly, and a second failure is swallowed.
    /// </summary>
    private void SetSplashScreenState(object sender, string e)
    {
        // Set on the calling thread, outside the dispatcher call below.
        ShowProgress = true;
        try
        {
            if (DispatcherService == null)
            {
                ProgressMessage = e;
                return;
            }
            DispatcherService.Invoke(() =>
            {
                ProgressMessage = e;
            });
        }
        catch (Exception)
        {
            try { ProgressMessage = e; } catch (Exception) { }
        }
    }

    /// <summary>
    /// Same pattern as SetSplashScreenState, using the percentage the event args provide.
    /// </summary>
    private void SetSplashScreenProgress(object sender, SetSplashScreenProgressEventArgs e)
    {
        ShowProgress = true;
        try
        {
            if (DispatcherService == null)
            {
                ProgressValue = e.ProgressPercentage;
                return;
            }
            DispatcherService.Invoke(() =>
            {
                ProgressValue = e.ProgressPercentage;
            });
        }
        catch (Exception)
        {
            try { ProgressValue = e.ProgressPercentage; } catch (Exception) { }
        }
    }

    /// <summary>
    /// Same pattern as SetSplashScreenState, for the elapsed-time text.
    /// </summary>
    private void SetTimeMessage(object sender, string e)
    {
        ShowProgress = true;
        try
        {
            if (DispatcherService == null)
            {
                TimeMessage = e;
                return;
            }
            DispatcherService.Invoke(() =>
            {
                TimeMessage = e;
            });
        }
        catch (Exception)
        {
            try { TimeMessage = e; } catch (Exception) { }
        }
    }

    /// <summary>
    /// Imports one matched file through the helper and records the outcome in
    /// ImportProcessingResults. On success it renames the file to a backup and sets the rebuild
    /// flags. SQL errors outside the inner import rethrow, and other errors set Cancelled and are
    /// swallowed.
    /// </summary>
    private async Task<ImportFileProcessingDetailService> ImportFileHelperFileAsync(ImportFileViewModel file, int importFileIndex, int importFileCount)
    {
        try
        {
            ProgressMessage = $"Importing {file.MatchName} File  [{importFileIndex} of {importFileCount}]";
            // Cleared first so ProcessImportFiles judges this file by its own result and not by
            // the previous file's.
            ImportedFile = false;

            // Setup Processing Tracking
            ImportFileProcessingDetail = ImportProcessingResults.ImportFileProcessingDetail(file.FullName);

            // Subscribed for this file only and removed in the finally block.
            _rsImportFileHelperService.OnShowSplashScreen += ShowSplashScreen;
            _rsImportFileHelperService.OnSetSplashScreenState += SetSplashScreenState;
            _rsImportFileHelperService.OnSetSplashScreenProgress += SetSplashScreenProgress;
            _rsImportFileHelperService.OnSetTimeMessage += SetTimeMessage;

            try
            {
                bool isExcel = Path.GetExtension(file.FullName).Equals(".xlsx", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(file.FullName).Equals(".xls", StringComparison.OrdinalIgnoreCase);
                // An Excel file clears any stored helper exception, so an earlier failure does not
                // block it.
                if (isExcel) _rsImportFileHelperService.Exception = null;
                if (_rsImportFileHelperService.Exception is null && _rsImportFileHelperService.DLLisValid())
                {
                    // A file is imported only if it is Excel or passes ImportFileIsValid.
                    // Otherwise nothing happens and ImportedFile stays false.
                    if (isExcel || (_rsImportFileHelperService.ImportFileIsValid(file.FullName)))
                    {
                        try
                        {
                            // Run The Import Process
                            ShowProgress = true;
                            // The helper's own return value decides success; a false result leaves
                            // the file in place.
                            ImportedFile = await _rsImportFileHelperService.ImportAsync(file, ImportFileProcessingDetail);
                            // Recorded as complete whenever ImportAsync returns normally,
                            // including when it returns false.
                            ImportProcessingResults.ImportFileName_Complete(file.FileName);
                        }
                        catch (OperationCanceledException ocEx)
                        {
                            // After a cancel, ImportedFile stays false, so the finalize step below
                            // skips the rename.
                            CancellationTokenSource.Dispose();
                            Cancelled = true;
                            ImportedFile = false;
                            ImportProcessingResults.ImportFileName_Exception(file.FileName, ocEx);
                            _logger.LogError(ocEx, "ImportFileHelperFile OperationCanceledException from " + file.FullName);
                            ProgressEnd();
                        }
                        catch (SqlException sqlEx)
                        {
                            // Kept rather than rethrown, so the loop in ProcessImportFiles goes on
                            // to the next file. The stored value makes ProcessImportFiles close
                            // the window at the end.
                            SqlException = sqlEx;
                            ImportProcessingResults.ImportFileName_Exception(file.FileName, sqlEx);
                            _logger.LogError(sqlEx, sqlEx.Message);
                        }
                        catch (Exception ex)
                        {
                            Exception = ex;
                            ImportProcessingResults.ImportFileName_Exception(file.FileName, ex);
                            _logger.LogError(ex, "ImportFileHelperFile Exception from " + file.FullName);
                        }

                        // Processing Complete - Change File
                        ProgressMessage = "Finalizing Import of " + file.MatchName;
                        // Only a successful import renames the file, so a failed file stays under
                        // its original name for the next scan.
                        if (ImportedFile)
                        {
                            string prev = file.FullName;
                            if (ChangeFilenameToBackup(file.FullName, true, out string current))
                            {
                                // The row now points at the backup path; a later restore finds it
                                // through RestoreFile by this name.
                                file.FullName = current;
                                file.Status = ProgressMessage;
                                RaisePropertyChanged(nameof(ImportFilesButtonClick));
                                _logger.LogInformation("File Name Changed from " + prev + " to " + current);
                            }
                            else
                            {
                                _logger.LogWarning("FAILED to Change File Name from " + prev + " to " + current);
                            }
                            // Set after any successful import even if the rename failed, because
                            // the data is already in the database.
                            RebuildMainTable = true;
                            RebuildTopSection = true;
                        }
                    }
                }
            }
            finally
            {
                _rsImportFileHelperService.OnShowSplashScreen -= ShowSplashScreen;
                _rsImportFileHelperService.OnSetSplashScreenState -= SetSplashScreenState;
                _rsImportFileHelperService.OnSetSplashScreenProgress -= SetSplashScreenProgress;
                _rsImportFileHelperService.OnSetTimeMessage -= SetTimeMessage;
            }
        }
        catch (SqlException sqlEx)
        {
            // SQL errors raised outside the inner import block are rethrown. ProcessImportFiles'
            // general catch then logs them and stops the loop.
            _logger.LogError(sqlEx, sqlEx.Message);
            throw;
        }
        catch (Exception ex)
        {
            // Any other error marks the whole run cancelled and this file not imported.
            Cancelled = true;
            ImportedFile = false;
            _logger.LogError(ex, "ImportFileHelperFile Exception from " + file.FullName);
        }
        return ImportFileProcessingDetail;
    }

    /// <summary>
    ///     MM-1340: "no new files, but N purchase order(s) waiting" is NOT an error, but it must
    ///     not pass as silence either. Read every PO*.CSV, skip those that have no SKUs or no branch,
    ///     say whether each one's yard-specific mainTable exists, and describe which are ready versus
    ///     unexportable so the user knows whether to act (BR-3 / AC-5).
    ///     Returns null when there are no PO files at all, meaning the dialog keeps its original
    ///     text and no behavior changes.
    /// </summary>
    private async Task<string> BuildPurchaseOrderReadinessMessageAsync()
    {
        // PO*.CSV only applies to a BisTrack store (MM-1317); for any other POS system the
        // yard table name built below would not exist.
        if (_applicationSettingsService.PointOfSaleSystemType != PointOfSaleSystemTypeEnum.BisTrack)
        {
            // Returns null so WindowLoaded falls back to its other messages.
            return null;
        }

        try
        {
            // Lists the purchase-order files in the import folder through a static helper.
            string[] poFiles = RSImportFileHelperService.FindPurchaseOrderFiles(ImportFilePath);
            if (poFiles.Length == 0)
            {
                // Null, not an empty message, tells WindowLoaded to show its usual no-files text.
                return null;
            }

            var orders = new List<PurchaseOrderReadinessItem>();
            int unreadable = 0;
            foreach (string file in poFiles)
            {
                PurchaseOrderFile po = _rsImportFileHelperService.ReadPurchaseOrderFile(file);
                // A file that won't parse, has no SKUs or has branch "0" or "" is only counted,
                // not listed.
                if (po is null || po.Skus.Count == 0 || po.Branch is "0" or "")
                {
                    // A PO that won't parse is not "ready but blocked" - it has nothing to export,
                    // so counting it either as ready or as missing-its-yard would both be wrong.
                    unreadable++;
                    continue;
                }
                // The table name is built from POSName and the branch; for example, POSName "Pos"
                // and branch "12" give "Pos_12_mainTable".
                bool hasData = await _db.TableExistsAsync(POSName + "_" + po.Branch + "_mainTable");
                orders.Add(new PurchaseOrderReadinessItem(po.Label, po.Branch, po.Skus.Count, hasData));
            }
            _logger.LogInformation(
                "Import window: no new yard files; {Count} purchase order(s) waiting — ready: {Ready}; yard has no data: {Blocked}; unreadable: {Unreadable}",
                poFiles.Length,
                string.Join(", ", orders.Where(o => o.YardHasData).Select(o => o.Label)),
                string.Join(", ", orders.Where(o => !o.YardHasData).Select(o => o.Label)),
                unreadable);
            // The dialog text groups orders by whether their yard table exists and adds the
            // unreadable count.
            return PurchaseOrderReadiness.BuildDialogMessage(orders, unreadable, ImportFilePath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Import window: could not check purchase orders in {ImportFilePath}", ImportFilePath);
            // Any failure is logged, and null makes the window behave as if no purchase orders
            // existed.
            return null;
        }
    }

    /// <summary>
    /// Hides the progress area through DispatchSafe, so it works with or without a dispatcher.
    /// </summary>
    private void ProgressEnd()
    {
        DispatchSafe(() =>
        {
            ShowProgress = false;
            RaisePropertyChanged(nameof(ShowProgress));
        });
    }

    /// <summary>
    /// Turns a backup name back into its original name. For example, C:\IMP\SALES[csv].BAK matches
    /// with group "csv" and yields C:\IMP\SALES.csv. A name without a bracketed extension before
    /// .bak is returned unchanged.
    /// </summary>
    private string RestoreFileExtensionName(string filePath)
    {
        Regex regex = BakFileNameRegex();
        Match match = regex.Match(filePath);

        if (match.Success && match.Groups.Count > 1)
        {
            string extractedValue = match.Groups[1].Value;

            // The pattern allows the dot inside or outside the brackets, so both "[csv]" and
            // "[.csv]" restore to ".csv".
            if (!extractedValue.StartsWith('.'))
            {
                extractedValue = "." + extractedValue;
            }

            return regex.Replace(filePath, string.Empty) + extractedValue;
        }

        return filePath;
    }

    /// <summary>
    /// Toggles a file. A backup row found in the grid is renamed back to its original name. Any
    /// other path, or one not in the grid, is renamed to a backup instead with error dialogs shown.
    /// Returns whether the move succeeded.
    /// </summary>
    private bool RestoreFile(string fileName)
    {
        bool success = false;
        // Looks the path up case-insensitively among the current rows to learn whether it is a
        // backup.
        ImportFileViewModel thisFile = ImportFileViewModels.Where(x => x.FullName.Equals(fileName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
        if (thisFile is not null && thisFile.IsBackupFile)
        {
            string restoreFileName = RestoreFileExtensionName(thisFile.FullName);
            if (File.Exists(restoreFileName))
            {
                // remove backup if exists
                try
                {
                    restoreFileName.TryDelete();

                }
                catch
                {
                    _ = MessageBox.Show("Unable to delete old backup file with same name", "Error Creating Backup File", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            try
            {
                // The source is the path passed in, and the target is derived from the matching
                // row's FullName.
                File.Move(fileName, restoreFileName);
                success = true;
            }
            catch (Exception e)
            {
                _ = MessageBox.Show("Unable to Restore File\n" + e.Message, "Error Restoring File", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        else
        {
            // A path that is not a listed backup is moved to backup instead, so double-click and
            // recover can also back up a file.
            success = ChangeFilenameToBackup(fileName, false, out string newFileName);
        }
        return success;
    }

    /// <summary>
    /// Update some fields in the original text so they match its field types so the importer can recognize it.
    /// Example: PointOfSaleSystemType.Datavision import update - Remove the Pipes and Carriage Returns
    ///          and replace vertical pipes with standard tab characters for delimeters.
    /// </summary>
    /// <param name="file"></param>
    private void UpdateFile(string file)
    {
        try
        {
            // Only the Datavision POS type is rewritten; for any other type the file is left as
            // is.
            if (_applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Datavision)
            {
                string[] fileList = File.ReadAllLines(file);
                string fileName = Path.GetFileName(file);
                // For example, C:\In\data.txt is kept as data_Original_txt.bak in the same folder
                // before the cleaned copy is written.
                string newFileName = Path.GetFileNameWithoutExtension(file) + "_Original_" + Path.GetExtension(fileName).Replace(".", string.Empty) + ".bak";
                string newFile = file.Replace(fileName, newFileName);

                // Remove the original file if it exists
                if (File.Exists(newFile))
                {
                    newFile.TryDelete();
                }

                // The original is moved aside first, so the backup scan can show it, and the
                // cleaned text is then written under the original name.
                File.Move(file, newFile);
                List<string> newUsableLinesList = [];
                // Each line loses its outer pipes and any 0x1A control characters, and its inner
                // pipes become tabs. For example, "|A|B|" becomes "A\tB", and lines left empty are
                // dropped.
                foreach (string? processing in fileList)
                {
                    string line = processing.TrimStart('|').TrimEnd('|').Replace("\x1A", string.Empty).Replace('|', '\t');
                    if (!string.IsNullOrEmpty(line))
                    {
                        newUsableLinesList.Add(line);
                    }
                }
                // Write the new file
                File.WriteAllLines(file, [.. newUsableLinesList]);
            }
        }
        catch (Exception)
        {
            // ignored
        }
    }

    /// <summary>
    /// Inverts each row rather than checking all or none. Two checked rows and one unchecked become
    /// one checked and two unchecked.
    /// </summary>
    public void AllNoneClick()
    {
        foreach (ImportFileViewModel f in ImportFileViewModels)
        {
            f.Import = !f.Import;
        }

        // If Anyone is checked to process, enable Recover button
        RaisePropertiesChanged(nameof(ImportFileViewModels), nameof(CanRecoverFiles));
    }

    /// <summary>
    /// DevExpress pairs this with the ImportFilesButtonClick command. It needs at least one
    /// checked, matched row without a scan error.
    /// </summary>
    public bool CanImportFilesButtonClick()
    {
        return ImportFileViewModels is not null && ImportFileViewModels.Where(x => x.Import && x.Matched && x.Exception is null).Any();
    }

    /// <summary>
    /// True when any row is checked, whatever its match or error state.
    /// </summary>
    public bool CanRecoverFiles()
    {
        return ImportFileViewModels is not null && ImportFileViewModels.Where(x => x.Import).Any();
    }

    /// <summary>
    /// DevExpress pairs this with the RecoverFilesClicked command and uses the same test as
    /// CanRecoverFiles.
    /// </summary>
    public bool CanRecoverFilesClicked()
    {
        return ImportFileViewModels is not null && ImportFileViewModels.Where(x => x.Import).Any();
    }

    public void CloseButtonClick()
    {
        DocumentOwner.Close(this, true);
    }

    public void DoneButtonClick()
    {
        DocumentOwner.Close(this, true);
    }

    /// <summary>
    /// The null check keeps this harmless if the source is ever missing.
    /// </summary>
    public void EscKeyGesture()
    {
        CancellationTokenSource?.Cancel();
    }

    public void ImportFilePathInfoButtonClicked()
    {
        _ = MessageBoxService.ShowMessage("This Path is set in Tools/Options/Miscellaneous - Import/Export Paths");
    }

    /// <summary>
    /// Shows progress at once so the busy state appears before ProcessImportFiles starts.
    /// </summary>
    public async Task ImportFilesButtonClick()
    {
        ShowProgress = true;
        await ProcessImportFiles();
    }

    /// <summary>
    /// A click toggles the grid's current row and refreshes the command states that depend on
    /// checked rows.
    /// </summary>
    public void MouseUp()
    {
        if (GridCurrentItem is not null)
        {
            GridCurrentItem.Import = !GridCurrentItem.Import;
            RaisePropertiesChanged(nameof(ImportFileViewModels), nameof(ImportFilesButtonClick), nameof(RecoverFilesClicked));
        }
    }

    /// <summary>
    /// Does nothing, so closing the window is never vetoed.
    /// </summary>
    public void OnClose(CancelEventArgs e)
    {
    }

    public void OnDestroy()
    {
    }

    /// <summary>
    /// Imports every checked, matched row. It first tries the PointOfSaleSystemTypeEnum.BisTrack
    /// bulk handler for FileHelpers rows and imports one file at a time when that path is not taken
    /// or does not finish. It then sets the result flags, shows bulk errors and closes the window
    /// on auto-continue or error.
    /// </summary>
    public async Task ProcessImportFiles()
    {
        ShowProgress = true;

        // Track Import Files Statuses
        ImportProcessingResults = DI.Get<ImportProcessingResultService>();

        int successfulFile = 0;
        int filesToImportCount = 0;

        try
        {
            // Unmatched rows are skipped even when checked, so backup rows never reach the import
            // switch.
            List<ImportFileViewModel> filesToImport = [.. ImportFileViewModels.Where(x => x.Import && x.Matched)];
            filesToImportCount = filesToImport.Count;

            bool handlerBuildComplete = false;
            // These paths feed the cross-file handler; rows of any other match type take their own
            // switch branch below.
            List<string> fileHelpersCsvPaths = [.. filesToImport.Where(f => f.MatchType == ImportMatchTypeEnum.FileHelpers).Select(f => f.FullName)];
            if (fileHelpersCsvPaths.Count >= 1
                && _applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.BisTrack)
            {
                // A null handler leaves handlerBuildComplete false, and every FileHelpers row is
                // then imported one file at a time.
                IPosImportHandler posImportHandler = await _posImportFactory.ResolveAsync(PointOfSaleSystemTypeEnum.BisTrack, fileHelpersCsvPaths);
                if (posImportHandler is not null)
                {
                    var posImportProgress = new PosImportProgressAdapter(this);
                    // A failed preload also leaves handlerBuildComplete false, which triggers the
                    // same fallback.
                    if (await posImportHandler.PreloadAsync(fileHelpersCsvPaths, posImportProgress))
                    {
                        // True only when the handler built every store; a partial build still
                        // falls back to per-file import.
                        handlerBuildComplete = await posImportHandler.BuildAllStoresAsync(posImportProgress);
                        // Copied from the handler whether or not the build completed.
                        BuiltMainTablesDuringIngest = posImportHandler.BuiltMainTables;
                        if (handlerBuildComplete)
                        {
                            // The store cross-check runs only after a complete build; its own
                            // errors are logged and never stop the import.
                            await CheckForMissingStoresAsync(posImportHandler, _rsImportFileHelperService); // MM-1754 shared store-check.
                        }
                    }
                }
            }

            foreach (ImportFileViewModel file in filesToImport)
            {
                #region Import File Status Recording

                ImportProcessingResults.ImportFileName_Begin(file.FullName);
                ImportProcessingResults.ImportFileName_MatchType(file.FullName, file.MatchType);

                #endregion Import File Status Recording

                // For example, the second of three rows shows "Processing File 2 of 3" with the
                // bar at position 2 of 3.
                SetSplashScreenState(this, $"Processing File {filesToImport.IndexOf(file) + 1} of {filesToImport.Count}");
                SetSplashScreenProgress(this, new SetSplashScreenProgressEventArgs(filesToImport.IndexOf(file) + 1, filesToImport.Count));

                switch (file.MatchType)
                {
                    case ImportMatchTypeEnum.FileHelpers:
                        // The bulk ingest already loaded these files, so each is only renamed to a
                        // backup and recorded as complete.
                        if (handlerBuildComplete)
                        {
                            // Cross-file bulk ingest already succeeded; skip per-file import.
                            ImportedFile = true;
                            ChangeFilenameToBackup(file.FullName, true, out string currentFileName);
                            file.FullName = currentFileName;
                            file.Status = ProgressMessage;
                            ImportProcessingResults.ImportFileName_Complete(file.FileName);
                        }
                        else
                        {
                            // Position and total feed the per-file progress text, e.g. "[2 of 3]".
                            await ImportFileHelperFileAsync(file, filesToImport.IndexOf(file) + 1, filesToImport.Count);
                        }
                        // ImportFileHelperFileAsync clears ImportedFile first, so only this
                        // file's own result counts here.
                        if (ImportedFile)
                        {
                            importedFiles = true;
                            rebuildMain = true;
                            rebuildTop = true;
                            successfulFile++;
                        }
                        break;

                    case ImportMatchTypeEnum.LegacyMe:
                        _ = MessageBoxService.ShowMessage("Soon");
                        break;

                    case ImportMatchTypeEnum.PrimaryPos:
                        if (ImportedFile)
                        {
                            if (!importedFiles)
                            {
                                importedFiles = true;
                            }
                            if (!rebuildMain)
                            {
                                rebuildMain = true;
                            }
                            if (!rebuildTop)
                            {
                                rebuildTop = true;
                            }
                            successfulFile++;
                        }
                        break;
                    // Backup rows are never imported here.
                    case ImportMatchTypeEnum.Backup:
                        break;
                    default:
                        break;
                }
            }
        }

        catch (OperationCanceledException)
        {
            // A cancel anywhere in the loop stops the remaining files. The result flags below
            // still reflect the files already done.
            CancellationTokenSource.Dispose();
            ProgressMessage = "Operation Cancelled!";
            _ = MessageBox.Show("Operation Cancelled!");
        }
        catch (Exception ex)
        {
            // Any other error stops the loop and is only logged, and the summary below still runs.
            _logger.LogError(ex, "ProcessImportFiles Exception");
        }

        // Counts must match exactly; with three rows and two successes ImportedFile is not forced
        // true and keeps the last file's value.
        if (importedFiles && successfulFile == filesToImportCount)
        {
            if (filesToImportCount == 1)
            {
                _logger.LogInformation("1 File Imported Successfully");
            }
            else
            {
                _logger.LogInformation($"{filesToImportCount} Files Imported Successfully");
            }
            ImportedFile = true;
        }

        // Read from the instance flags, which earlier runs on this view model may already have
        // set.
        if (rebuildMain)
        {
            _logger.LogInformation("Need to Rebuild mainTables");
            RebuildMainTable = true;
        }
        if (rebuildTop)
        {
            _logger.LogInformation("Need to Rebuild Selection Boxes");
            RebuildTopSection = true;
        }

        ShowProgress = false;
        // Only the most recent per-file detail is checked, so this error box reflects the last
        // file processed that way.
        if (ImportFileProcessingDetail is not null && !string.IsNullOrEmpty(ImportFileProcessingDetail.BulkImportProcessingErrorMessage))
        {
            _ = MessageBox.Show(ImportFileProcessingDetail.BulkImportProcessingErrorMessage, "Import File Errors", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // Writes one log line per store after a header, for the last file's detail.
        if (ImportFileProcessingDetail is not null && ImportFileProcessingDetail.StoreImportResults.Count > 0)
        {
            _logger.LogInformation("Import Store Summary for Import File: " + Path.GetFileName(ImportFileProcessingDetail.FileName));
            _logger.LogInformation(StoreImportResult.Header);
            foreach (StoreImportResult storeResult in ImportFileProcessingDetail.StoreImportResults)
            {
                _logger.LogInformation(storeResult.ToString());
            }
        }

        ProgressEnd();

        // With AutoContinue on, the window closes when ImportedFile is true or when every one of
        // at least one selected row succeeded. With zero rows, the second test fails.
        bool autoContinued = (AutoContinue && ImportedFile) || (AutoContinue && (successfulFile == filesToImportCount && filesToImportCount > 0));
        if (autoContinued)
        {
            CloseNow();
        }
        else if (Exception is not null || SqlException is not null)
        {
            // Without auto-continue, a stored error still closes the window so the caller can act
            // on Exception or SqlException.
            CloseNow();
            return;
        }
    }

    /// <summary>
    ///     MM-1754: cross-check the stores just imported against those that already have data.
    ///     Any store with data that the import did not contain is reported and left unchanged —
    ///     most often because it had nothing new to export (MM-1739). Reported, never deleted.
    /// </summary>
    private async Task CheckForMissingStoresAsync(IPosImportHandler handler, IRSImportFileHelperService service)
    {
        // Reports stores that already have data but were not in this import; it only shows a
        // message and changes no data.
        try
        {
            IReadOnlyList<string> existing = await service.GetExistingMainTableStoreNumbersAsync();
            IReadOnlyList<string> imported = handler.ImportedStores;

            // Existing stores not found among the imported ones (compared case-insensitively),
            // sorted numerically with non-numeric names last. For example, existing {"10","2","A"}
            // and imported {"2"} give "10", then "A".
            List<string> missing = existing
                .Where(s => !imported.Contains(s, StringComparer.OrdinalIgnoreCase))
                .OrderBy(s => int.TryParse(s, out int n) ? n : int.MaxValue)
                .ToList();

            // When every existing store was imported, nothing is logged or shown.
            if (missing.Count == 0)
            {
                return;
            }

            string storeList = string.Join(", ", missing.Select(s => "Store " + s));
            _logger.LogInformation(
                "Import included {Imported} store(s); {Count} store(s) with existing data were not in it and were left unchanged: {Stores}",
                imported.Count, missing.Count, storeList);

            string message =
                $"{missing.Count} store(s) have existing data but were not included in this import:\n\n{storeList}\n\n" +
                $"Their data has been left unchanged. This is normal if you import one store at a time, " +
                $"or if those stores had nothing new to export.\n\n" +
                $"To remove a store permanently, use Store Manager.";

            // An informational box only; removing a store is left to Store Manager.
            MessageBoxService.ShowMessage(message, "Stores Not In This Import", MessageButton.OK, MessageIcon.Information);
        }
        catch (Exception ex)
        {
            // A failure here is logged and does not affect the import result.
            _logger.LogError(ex, "CheckForMissingStoresAsync failed");
        }
    }

    /// <summary>Runs a display-only update through the dispatcher when there is one, and directly
    /// when there is none or the dispatcher call fails.</summary>
    private void DispatchSafe(Action action)
    {
        try
        {
            if (DispatcherService == null)
            {
                action();
                return;
            }
            DispatcherService.Invoke(action);
        }
        catch (Exception)
        {
            // If the action itself threw inside Invoke, it runs a second time here, and a second
            // failure is swallowed.
            try { action(); } catch { }
        }
    }
    /// <summary>
    /// Cancels the token source, marks the run cancelled and closes the window at once; errors are
    /// logged with the method name.
    /// </summary>
    public async Task ProgressCancelClick()
    {
        try
        {
            await Task.Delay(0);
            CancellationTokenSource?.Cancel();
            Cancelled = true;
            DocumentOwner.Close(this, true);
        }
        catch (Exception ex)
        {
            string methodName = MethodBase.GetCurrentMethod()?.Name ?? string.Empty;
            string mName = (MethodBase.GetCurrentMethod()?.ReflectedType?.Name ?? string.Empty) + "." + methodName;
            _logger.LogError(ex, mName);
        }
    }

    /// <summary>
    /// Runs RestoreFile on every checked row, which restores backups and backs up anything else.
    /// The progress is set from each file's position, and a summary box appears when at least one
    /// move succeeded.
    /// </summary>
    public async Task RecoverFilesClicked()
    {
        // Turned off so the window stays open after recovering.
        AutoContinue = false;
        List<ImportFileViewModel> filesToProcess = [.. ImportFileViewModels.Where(x => x.Import)];
        bool success = false;
        ShowProgress = true;
        // Get Files in List - Cannot loop through itemssource directly because we need to update the list
        List<string> selectedFiles = [.. filesToProcess.Select(x => x.FullName)];
        // The paths are copied first because RestoreFile renames files while the loop runs.
        foreach (string file in selectedFiles)
        {
            // Progress is the fraction done, e.g. 0.5 then 1.0 for two files, before it is set to
            // 100 on success below.
            ProgressValue = Convert.ToDouble(selectedFiles.IndexOf(file) + 1) / Convert.ToDouble(selectedFiles.Count);
            TimeMessage = $"Recovering File {selectedFiles.IndexOf(file) + 1} of {selectedFiles.Count}";
            // The 100 ms pause after each successful move spaces out the renames.
            if (RestoreFile(file))
            {
                success = true;
                await Task.Delay(100);
            }
        }
        if (success)
        {
            ProgressValue = 100;
            // The grid is emptied and the filter reset to 0 rather than rescanned here.
            ImportFileViewModels = [];
            SelectedFilesToShow = 0;
        }
        ShowProgress = false;
        // The count in the box is the number of checked files, not the number that moved.
        if (success && selectedFiles.Count > 0)
        {
            _ = MessageBoxService.ShowMessage($"{selectedFiles.Count} File{(selectedFiles.Count > 1 ? "s" : string.Empty)} Restored from Backup.",
                "File" + (selectedFiles.Count > 1 ? "s" : string.Empty) + " Restored", MessageButton.OK, MessageIcon.Information);
        }
        ProgressEnd();
        ShowProgress = false;
    }

    /// <summary>
    /// Rescans with the current filter and replaces the grid rows.
    /// </summary>
    public async Task RefreshFilesClicked()
    {
        List<ImportFileViewModel> files = await GetImportFilesAsync();
        ImportFileViewModels = [.. files];
        ProgressEnd();
        ShowProgress = false;
    }

    /// <summary>
    /// Under filter 0 a double-click moves the row's file to backup and switches to the backup
    /// view. Under filters 1 and 2 it calls RestoreFile and switches back to filter 0.
    /// </summary>
    public async Task DoubleClick()
    {
        // Do On Row Double Click Event
        ShowProgress = true;
        // Awaiting a zero delay completes at once; the method continues straight on.
        await Task.Delay(0);
        if (GridCurrentItem is null)
        {
            ProgressEnd();
            ShowProgress = false;
            return;
        }
        else
        {
            // The path is lower-cased before it is used; RestoreFile's lookup ignores case, and
            // ChangeFilenameToBackup upper-cases it anyway.
            string file = GridCurrentItem.FullName.ToLower(CultureInfo.InvariantCulture);
            switch (SelectedFilesToShow)
            {
                case 0: // POS Mapping Files - on double click convert file to backup
                    // Switching to filter 1 on success lets the user see the new backup.
                    if (ChangeFilenameToBackup(file, true, out _))
                    {
                        SelectedFilesToShow = 1;
                    }
                    break;

                case 1: // Back Files - on double click restore
                case 2: // All Files - on double click restore
                    // Switching to filter 0 on success shows the restored file among the mapped
                    // files.
                    if (RestoreFile(file))
                    {
                        SelectedFilesToShow = 0;
                    }
                    break;

                default:
                    break;
            }
            ProgressEnd();
            ShowProgress = false;
        }
    }

    /// <summary>
    /// Builds text from the day, hour, minute and second parts that are non-zero, then drops any
    /// trailing ", ". For example, 1 h 0 m 5 s gives "1 hour, 5 seconds". Anything under a second
    /// gives "0 seconds". A negative span such as -90 s gives "-1 minutes, -30 seconds".
    /// </summary>
    public string TimeSpanToReadableString(TimeSpan span)
    {
        string formatted = $"{(span.Duration().Days > 0 ? $"{span.Days:0} day{(span.Days == 1 ? string.Empty : "s")}, " : string.Empty)}{(span.Duration().Hours > 0 ? $"{span.Hours:0} hour{(span.Hours == 1 ? string.Empty : "s")}, " : string.Empty)}{(span.Duration().Minutes > 0 ? $"{span.Minutes:0} minute{(span.Minutes == 1 ? string.Empty : "s")}, " : string.Empty)}{(span.Duration().Seconds > 0 ? $"{span.Seconds:0} second{(span.Seconds == 1 ? string.Empty : "s")}" : string.Empty)}";

        if (formatted.EndsWith(", "))
        {
            formatted = formatted[..^2];
        }

        if (string.IsNullOrEmpty(formatted))
        {
            formatted = "0 seconds";
        }

        return formatted;
    }

    /// <summary>
    /// Matches a bracketed extension, with an optional leading dot, right before a final ".bak",
    /// ignoring case. For example, "SALES[csv].BAK" captures "csv" in group 1, which
    /// RestoreFileExtensionName uses.
    /// </summary>
    [GeneratedRegex(@"\[(\.?.+?)\]\.bak$", RegexOptions.IgnoreCase, "en-US")]
    private static partial Regex BakFileNameRegex();

    /// <summary>
    /// On load, checks the folder, scans it and explains an empty result before filling the grid.
    /// It may then start the import at once through CheckForAutoImportStart, and the progress area
    /// is hidden on every exit path.
    /// </summary>
    public async Task WindowLoaded()
    {
        try
        {
            if (!Directory.Exists(ImportFilePath))
            {
                // With no folder the window stays empty; the user must fix the path in Options.
                _ = MessageBoxService.ShowMessage("Default Import Path Not Found!\n'" + ImportFilePath + "'\n\nPlease update in Main Window/Tools/Options.", "Directory Not Found", MessageButton.OK, MessageIcon.Error);
                return;
            }
            else
            {
                List<ImportFileViewModel> importFiles = await GetImportFilesAsync();
                // Purchase-order readiness is checked only when the scan returned no rows.
                string importFilesMessage = importFiles.Count == 0
                    ? await BuildPurchaseOrderReadinessMessageAsync()
                    : null;
                if (importFilesMessage is not null)
                {
                    _ = MessageBoxService.ShowMessage(importFilesMessage, "Purchase Orders", MessageButton.OK, MessageIcon.Information);
                }
                else if (importFiles.Count == 0 && GetOtherFiles().Count > 0)
                {
                    // MM-1294: backup files exist but no new files - explain instead of showing an empty grid
                    _ = MessageBoxService.ShowMessage("No new files to import were found in:\n'" + ImportFilePath + "'\n\nYour previously-imported files were renamed to backups after the last import. Export fresh files from your POS, or switch to \"Backup Files\" to restore and re-import a previous file.", "No New Files to Import", MessageButton.OK, MessageIcon.Information);
                }
                // The rows are assigned even when empty, so the grid always reflects this scan.
                ImportFileViewModels = [.. importFiles];
                // Runs after the rows are set, because it reads ImportFileViewModels.
                await CheckForAutoImportStart();
                return;
            }
        }
        catch (Exception ex)
        {
            // MM-1294: never fail silently with an empty window - log it and show the user something
            _logger.LogError(ex, "WindowLoaded failed while listing import files in {ImportFilePath} — the import list may be incomplete", ImportFilePath);
            // The box includes the exception text so the user sees what failed.
            _ = MessageBoxService.ShowMessage($"AlveTro could not finish reading the import folder:\n'{ImportFilePath}'\n\n{ex.Message}\n\nClose this window and try again. If it keeps happening, send us your logs.", "Import Files Error", MessageButton.OK, MessageIcon.Error);
        }
        finally
        {
            // Runs on every exit, including the early return for a missing folder.
            ProgressEnd();
        }
    }
    /// <summary>
    /// Setting the selection also notifies CanRecoverFiles so the recover command's state can
    /// refresh.
    /// </summary>
    public virtual List<ImportFileViewModel> SelectedItems
    {
        get => selectedItems;
        set
        {
            selectedItems = value;
            RaisePropertiesChanged(nameof(SelectedItems), nameof(CanRecoverFiles));
        }
    }

    /// <summary>
    /// A change notification is raised on every set, even when the value is unchanged, so picking
    /// the same filter again still notifies bound controls.
    /// </summary>
    public virtual int SelectedFilesToShow
    {
        get => _selectedFilesToShow;
        set
        {
            if (_selectedFilesToShow != value)
            {
                _selectedFilesToShow = value;
            }

            RaisePropertyChanged(nameof(SelectedFilesToShow));
        }
    }

    /// <summary>
    /// The scan reads SelectedFilesToShow, so it must run after the new filter value is stored.
    /// </summary>
    public async Task SelectedFilesToShowSelectedIndexChanged()
    {
        List<ImportFileViewModel> files = await GetImportFilesAsync();
        ImportFileViewModels = [.. files];
    }

    /// <summary>
    /// Passes the bulk handler's progress calls to this view model through DispatchSafe, so they
    /// work with or without a dispatcher.
    /// </summary>
    private sealed class PosImportProgressAdapter : IPosImportProgress
    {
        private readonly ImportFilesViewModel _viewModel;

        public PosImportProgressAdapter(ImportFilesViewModel vm)
        {
            _viewModel = vm;
        }

        public void ShowSplash(bool visible)
        {
            _viewModel.DispatchSafe(() => _viewModel.ShowProgress = visible);
        }

        public void SetStatus(string msg)
        {
            _viewModel.DispatchSafe(() => _viewModel.ProgressMessage = msg);
        }

        public void SetProgress(double p, double m)
        {
            // Converts a position and maximum to a percentage, e.g. 25 of 200 gives 12.5. A
            // maximum of zero or less gives 0 instead of dividing by it.
            _viewModel.DispatchSafe(() => _viewModel.ProgressValue = m > 0d ? p / m * 100d : 0d);
        }

        public void SetTimeMessage(string msg)
        {
            _viewModel.DispatchSafe(() => _viewModel.TimeMessage = msg);
        }
    }
}
