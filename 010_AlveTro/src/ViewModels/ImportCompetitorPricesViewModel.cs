/*
 * Drives the competitor price import screen in a load-then-import sequence. LoadFileAsync clears
 * everything left from the previous file, then reads the chosen spreadsheet. It then asks the
 * import service how many items already hold a value at each level, offers an append-or-replace
 * choice for each level the file contains, fills a short preview and sets a summary status.
 * ImportAsync uses the same parsedFile: it turns the choices into a five-slot mode array, asks for
 * confirmation when a replace would erase existing data, runs the import with progress shown on
 * the status line and writes a log. A template download and a format legend describe the layout
 * the reader accepts.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Enums;
using AlveTro.Services;
using Microsoft.Extensions.Logging;
using DevExpress.Mvvm.POCO;

namespace AlveTro.ViewModels;

/// <summary>
/// Imports a standalone spreadsheet of per-SKU competitor price points. Import is permanent and can
/// touch many fields at once, so the file is read, validated and previewed before anything is written -
/// and if a chosen column is replaced, the level is wiped for every item before the file is applied.
/// </summary>
[POCOViewModel]
public class ImportCompetitorPricesViewModel : ViewModelBase
{
    /// <summary>
    /// Caps only the preview grid; the import itself uses every row held in parsedFile.
    /// </summary>
    private const int PreviewRowLimit = 50;

    private readonly ILogger<ImportCompetitorPricesViewModel> logger;
    private readonly CompetitorPriceImportService importService;
    private readonly IFieldSettingsService fieldSettingsService;
    /// <summary>
    /// Result of the last read, kept even when Success is false so CanImport stays false; it is
    /// null before any read and after a read that threw.
    /// </summary>
    private CompetitorPriceFileResult? parsedFile;

    public virtual string FilePath { get; set; } = "";
    public virtual string StatusMessage { get; set; } = "Select a spreadsheet to begin.";
    public virtual string ExistingValuesNote { get; set; } = "";

    /// <summary>Which of the five levels were in the imported file.</summary>
    public bool[] ImportedLevels { get; private set; } = new bool[5];

    /// <summary>
    /// Protected because instances come from the DevExpress POCO-generated subclass, which adds
    /// change notification to the virtual properties.
    /// </summary>
    protected ImportCompetitorPricesViewModel(
        ILogger<ImportCompetitorPricesViewModel> logger,
        CompetitorPriceImportService importService,
        IFieldSettingsService fieldSettingsService)
    {
        this.logger = logger;
        this.importService = importService;
        this.fieldSettingsService = fieldSettingsService;

        PreviewRows = new ObservableCollection<CompetitorPricePreviewRow>();
        LevelChoices = new ObservableCollection<CompetitorPriceLevelChoice>();

        // Built once here, so the field display names are those in effect when the view model is
        // created.
        FormatLegend = BuildFormatLegend();
    }

    /// <summary>
    /// Resolved from the view on each access and may be null when the view registers no such
    /// service, which is why each method checks before use.
    /// </summary>
    protected IOpenFileDialogService? OpenFileDialogService => GetService<IOpenFileDialogService>();
    protected ISaveFileDialogService? SaveFileDialogService => GetService<ISaveFileDialogService>();
    protected IMessageBoxService? MessageBoxService => GetService<IMessageBoxService>();

    /// <summary>The accepted column headers and the field each maps to, for the format panel.</summary>
    public virtual string FormatLegend { get; set; }

    public virtual bool IsBusy { get; set; }
    public virtual bool HasError { get; set; }
    public virtual ObservableCollection<CompetitorPricePreviewRow> PreviewRows { get; set; }
    public virtual ObservableCollection<CompetitorPriceLevelChoice> LevelChoices { get; set; }
    public virtual bool HasLevelChoices { get; set; }
    public virtual bool HasExistingValuesNote { get; set; }

    public bool ImportCompleted { get; private set; }
    public string? LogFilePath { get; private set; }

    /// <summary>
    /// The null-conditional yields false for a null parsedFile, so HasAnyValues is read only after
    /// a successful parse.
    /// </summary>
    public bool CanImport() => !IsBusy && (parsedFile?.Success ?? false) && parsedFile.HasAnyValues;

    /// <summary>
    /// Checks the disk on each call, so a log deleted after the import disables the command.
    /// </summary>
    public bool CanOpenLog() => !string.IsNullOrEmpty(LogFilePath) && File.Exists(LogFilePath);

    /// <summary>Writes a workbook that matches exactly what the reader expects.</summary>
    [Command]
    public async Task DownloadTemplateAsync()
    {
        // Without a dialog service the command does nothing and gives no message.
        if (SaveFileDialogService is null)
            return;

        SaveFileDialogService.Filter = "Excel Files (*.xlsx)|*.xlsx";
        SaveFileDialogService.DefaultFileName = "CompetitorPriceTemplate.xlsx";
        SaveFileDialogService.DefaultExt = "xlsx";
        SaveFileDialogService.Title = "Save Competitor Price Template";

        if (!SaveFileDialogService.ShowDialog())
            return;

        var path = SaveFileDialogService.File.GetFullName();
        try
        {
            IsBusy = true;
            await CompetitorPriceImportService.WriteTemplateAsync(path);
            SetStatus($"Template saved to {path}");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Could not write the competitor price template to {Path}", path);
            SetStatus($"Could not save the template: {ex.Message}", isError: true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [Command]
    public async Task BrowseFileAsync()
    {
        if (OpenFileDialogService is null)
            return;

        OpenFileDialogService.Multiselect = false;
        OpenFileDialogService.Title = "Select Competitor Price File";
        OpenFileDialogService.Filter = "Spreadsheet Files (*.xlsx;*.xls;*.csv;*.txt)|*.xlsx;*.xls;*.csv;*.txt|All Files (*.*)|*.*";
        OpenFileDialogService.FilterIndex = 1;

        if (!OpenFileDialogService.ShowDialog())
            return;

        var file = OpenFileDialogService.Files.FirstOrDefault();
        if (file is null)
            return;

        // The dialog allows one file, and an empty selection returns above without touching the
        // current state.
        await LoadFileAsync(file.GetFullName());
    }

    internal async Task LoadFileAsync(string path)
    {
        // Every field from the previous file is reset before reading, so stale choices, preview
        // rows or a log path cannot carry into an import of the new file.
        FilePath = path;
        PreviewRows.Clear();
        LevelChoices.Clear();
        HasLevelChoices = false;
        ExistingValuesNote = "";
        HasExistingValuesNote = false;
        parsedFile = null;
        ImportCompleted = false;
        LogFilePath = null;

        IsBusy = true;
        try
        {
            var result = await CompetitorPriceFileReader.ReadAsync(path);
            parsedFile = result;

            // A failed read keeps its result in parsedFile but builds no choices or preview;
            // CanImport is false because Success is false.
            if (!result.Success)
            {
                SetStatus(result.FailureReason ?? "The file could not be read.", isError: true);
                return;
            }

            // Awaits the existing-value query before the preview is filled, so the level choices
            // are complete by the time the status is set.
            await BuildLevelChoicesAsync(result);

            // Comp[0] to Comp[4] follow the same level order as the five main-table fields.
            foreach (var row in result.Rows.Take(PreviewRowLimit))
            {
                PreviewRows.Add(new CompetitorPricePreviewRow
                {
                    SKU = row.Sku,
                    Comp1 = row.Comp[0],
                    Comp2 = row.Comp[1],
                    Comp3 = row.Comp[2],
                    Comp4 = row.Comp[3],
                    Comp5 = row.Comp[4]
                });
            }

            // Flagged as an error when rows parsed but none carried a usable price, for example a
            // file with SKUs and only blank competitor cells.
            SetStatus(BuildParseSummary(result), isError: !result.HasAnyValues);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Could not read competitor price file {Path}", path);
            // Clearing here keeps a half-read result from enabling Import.
            parsedFile = null;
            SetStatus($"The file could not be read: {ex.Message}", isError: true);
        }
        finally
        {
            IsBusy = false;
            // Raised on every path because both IsBusy and parsedFile feed CanImport.
            this.RaiseCanExecuteChanged(x => x.ImportAsync());
        }
    }

    [Command]
    public async Task ImportAsync()
    {
        // Checked again because the command can be run without the binding's CanExecute.
        if (parsedFile is null || !CanImport())
            return;

        // Modes are built before the prompt; declining returns before IsBusy is set, so nothing is
        // written.
        var modes = BuildModes();
        if (!ConfirmDestructiveReplace())
            return;

        IsBusy = true;
        try
        {
            // Progress<T> captures the current synchronization context when it is created, so
            // ReportProgress runs on the thread that created it.
            var progress = new Progress<string>(ReportProgress);
            var result = await importService.ImportAsync(parsedFile, modes, progress);

            // The log is written for both a reported failure and a success; only an exception
            // skips it.
            LogFilePath = CompetitorPriceImportLogWriter.Write(parsedFile, result, DateTime.Now);
            this.RaiseCanExecuteChanged(x => x.OpenLog());

            if (!result.Success)
            {
                SetStatus($"Import failed: {result.ErrorMessage}", isError: true);
                return;
            }

            ImportCompleted = true;
            // Set only on success, so a failed import leaves the previous ImportedLevels value.
            ImportedLevels = parsedFile.ColumnsToUpdate;
            SetStatus(BuildCompletionSummary(parsedFile, result));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Competitor price import failed");
            SetStatus($"Import failed: {ex.Message}", isError: true);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [Command]
    public void OpenLog()
    {
        if (!CanOpenLog())
            return;

        try
        {
            // Shell execute opens the log with whatever program is associated with its file type;
            // if that fails, the message box gives the path instead.
            Process.Start(new ProcessStartInfo(LogFilePath!) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Could not open {LogFile}", LogFilePath);
            MessageBoxService?.ShowMessage(
                $"The log could not be opened. It is saved at:\n{LogFilePath}",
                "Competitor Price Import",
                MessageButton.OK, MessageIcon.Information);
        }
    }

    /// <summary>
    /// Each status change also sets HasError, so an earlier error flag is cleared by the next
    /// ordinary message.
    /// </summary>
    private void SetStatus(string message, bool isError = false)
    {
        StatusMessage = message;
        HasError = isError;
    }

    /// <summary>
    /// Leaves HasError as it was, so progress text during an import does not reset the error state.
    /// </summary>
    private void ReportProgress(string message)
    {
        StatusMessage = message;
    }

    /// <summary>
    /// For every level in the file the user picks whether the new values append after what is already
    /// there, or replace it.
    /// </summary>
    private async Task BuildLevelChoicesAsync(CompetitorPriceFileResult file)
    {
        var usage = await importService.GetExistingValueUsageAsync();

        // Array index equals the level index 0 to 4, matching ColumnsToUpdate and
        // usage.RowsWithValue.
        var fields = new[]
        {
            MainTableFieldTypeEnum.TR_COMP1,
            MainTableFieldTypeEnum.TR_COMP2,
            MainTableFieldTypeEnum.TR_COMP3,
            MainTableFieldTypeEnum.TR_COMP4,
            MainTableFieldTypeEnum.TR_COMP5
        };

        for (var level = 0; level < 5; level++)
        {
            // Levels absent from the file get no choice, so BuildModes leaves their slot at the
            // default value.
            if (!file.ColumnsToUpdate[level])
                continue;

            LevelChoices.Add(new CompetitorPriceLevelChoice
            {
                Level = level,
                DisplayName = DisplayName(fields[level]),
                RowsWithValue = usage.RowsWithValue[level],
                TotalRows = usage.TotalRows,
                ReplaceExisting = false
            });
        }

        HasLevelChoices = LevelChoices.Count > 0;
        HasExistingValuesNote = LevelChoices.Any(c => c.HasExistingValues);

        // The note appears only when at least one offered level reports existing values.
        ExistingValuesNote = HasExistingValuesNote
            ? "Some point of sale systems fill these fields with their own price levels, so they may already hold data that did not come from a competitor price import. Choose Replace if this file should become the whole field."
            : "";
    }

    private CompetitorPriceImportMode[] BuildModes()
    {
        // Slots with no matching choice keep the enum's zero value.
        var modes = new CompetitorPriceImportMode[5];

        foreach (var choice in LevelChoices)
        {
            // The bounds check keeps a bad Level from throwing an index error.
            if (choice.Level >= 0 && choice.Level < modes.Length)
                modes[choice.Level] = choice.ReplaceExisting ? CompetitorPriceImportMode.ReplaceAll : CompetitorPriceImportMode.AddToExisting;
        }

        return modes;
    }

    /// <summary>
    /// Replacing erases a level for every item first, so a level that already holds data ahead of the
    /// file is called out and confirmed. Levels already empty cost nothing and are not mentioned.
    /// </summary>
    private bool ConfirmDestructiveReplace()
    {
        var damaging = LevelChoices
            .Where(c => c.ReplaceExisting && c.HasExistingValues)
            .ToList();

        // With nothing to erase, or no message box service, the import goes ahead without a
        // prompt.
        if (damaging.Count == 0 || MessageBoxService is null)
            return true;

        var sb = new StringBuilder();
        sb.AppendLine("These fields will be erased for every item before the file is applied:");
        sb.AppendLine();
        foreach (var choice in damaging)
            sb.AppendLine($"  {choice.DisplayName} - {choice.RowsWithValue:N0} existing value(s)");
        sb.AppendLine();
        sb.Append("Only the SKUs in your file will have a price afterwards. Continue?");

        // Only an explicit Yes continues; No returns false and ImportAsync stops.
        return MessageBoxService.ShowMessage(
            sb.ToString(), "Import Competitor Prices",
            MessageButton.YesNo, MessageIcon.Warning) == MessageResult.Yes;
    }

    private string BuildFormatLegend()
    {
        var sb = new StringBuilder();

        sb.AppendLine("The first row must be a header row. Column order does not matter, and any other column is ignored.");
        sb.AppendLine();
        // The -6 alignment pads each header name to six characters so the descriptions line up.
        sb.AppendLine($"  {"SKU",-6} - the item SKU (required)");

        var fields = new[]
        {
            MainTableFieldTypeEnum.TR_COMP1,
            MainTableFieldTypeEnum.TR_COMP2,
            MainTableFieldTypeEnum.TR_COMP3,
            MainTableFieldTypeEnum.TR_COMP4,
            MainTableFieldTypeEnum.TR_COMP5
        };

        for (var i = 0; i < 5; i++)
            sb.AppendLine($"  {CompetitorPriceFileReader.CompHeaders[i],-6} - {DisplayName(fields[i])}");

        sb.AppendLine();
        sb.Append("At least one competitor column is required. Values must be a price; more than two decimals is rounded. A blank or unreadable value is ignored and leaves the existing price unchanged.");

        return sb.ToString();
    }

    /// <summary>
    /// Falls back to the enum name when the configured text is blank or the lookup throws, so the
    /// legend and choices always get a label.
    /// </summary>
    private string DisplayName(MainTableFieldTypeEnum field)
    {
        try
        {
            var name = fieldSettingsService.NameMapping(field).DisplayText;
            return string.IsNullOrWhiteSpace(name) ? field.ToString() : name.Trim();
        }
        catch (Exception)
        {
            return field.ToString();
        }
    }

    /// <summary>
    /// Lists only the mapped columns with their value counts: with levels 1 and 3 mapped, holding
    /// 120 and 80 values, 500 rows give "500 SKU(s) ready. Columns: &lt;header1&gt; (120),
    /// &lt;header3&gt; (80)." Each warning sentence is added only when its count is above zero.
    /// </summary>
    private static string BuildParseSummary(CompetitorPriceFileResult result)
    {
        var mapped = new List<string>();
        for (var i = 0; i < 5; i++)
        {
            if (result.MappedColumns[i])
                mapped.Add($"{CompetitorPriceFileReader.CompHeaders[i]} ({result.ValueCounts[i]:N0})");
        }

        var sb = new StringBuilder();
        sb.Append($"{result.Rows.Count:N0} SKU(s) ready. Columns: {string.Join(", ", mapped)}.");

        if (result.IgnoredHeaders.Count > 0)
            sb.Append($" Ignored columns: {string.Join(", ", result.IgnoredHeaders)}.");

        if (result.InvalidValueCount > 0)
            sb.Append($" {result.InvalidValueCount:N0} value(s) are not valid prices and will be ignored.");

        if (result.BlankSkuCount > 0)
            sb.Append($" {result.BlankSkuCount:N0} row(s) have no SKU and will be ignored.");

        if (result.DuplicateSkuCount > 0)
            sb.Append($" {result.DuplicateSkuCount:N0} duplicate SKU(s) - the last row wins.");

        if (!result.HasAnyValues)
            sb.Append(" No usable prices were found, so there is nothing to import.");

        return sb.ToString();
    }

    private string BuildCompletionSummary(CompetitorPriceFileResult file, CompetitorPriceImportResult result)
    {
        var sb = new StringBuilder();
        // The first count is the rows in the file; SkusApplied comes from the service, so the two
        // can differ, for example when SKUs are not matched.
        sb.Append($"Imported {file.Rows.Count:N0} SKU(s) — {result.SkusApplied:N0} applied across {result.MainTableRowsUpdated.Count:N0} main table(s).");

        if (result.AnyLevelCleared)
        {
            // The names come from the current choices marked Replace, joined with commas.
            var cleared = string.Join(", ", LevelChoices.Where(c => c.ReplaceExisting).Select(c => c.DisplayName));
            sb.Append($" {cleared} was cleared first, so only these SKUs carry a price now.");
        }

        if (result.UnmatchedSkuCount > 0)
            sb.Append($" {result.UnmatchedSkuCount:N0} SKU(s) are not in this database.");

        if (file.InvalidValueCount > 0)
            sb.Append($" {file.InvalidValueCount:N0} value(s) were ignored.");

        // This closing warning is added to every successful summary.
        sb.Append(" These prices are cleared by the next main-table rebuild, cloud sync or POS import — keep this file and re-import it afterwards. See the log for details.");

        return sb.ToString();
    }
}
