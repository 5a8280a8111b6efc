/*
 * Keeps two lists of field mappings, the ordered fields to export and the ones still available,
 * along with the export format, delimiter name and header flag, and writes each change to
 * application settings as soon as it happens. LoadSettingsAsync reads the saved values while
 * _isLoading is set, so the change handlers that the POCO proxy calls skip writing those values
 * back. The four commands then move mappings between the lists or within the export list, and
 * rewrite the pipe-joined field list after each change. SaveSettingsAsync has nothing left to do.
 */
using System.Collections.ObjectModel;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.ViewModels.OptionViewModels.Base;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels.OptionViewModels;

/// <summary>
/// Export Options tab — <see cref="ExportOptionsTabViewModel"/>.
///
/// Backs the Export Options workspace tab: export format (TXT/CSV), the
/// Available vs. Fields-to-Export field list planner with
/// Add/Remove/Move Up/Move Down, the export delimiter, and the
/// Use-Headers toggle.
///
/// <para>
/// Field provenance: the Available Fields list is populated from
/// <see cref="IFieldSettingsService.FieldNameMappingList"/>, and the Fields to
/// Export list is read from the <c>ExportFieldList</c> application setting
/// (pipe-delimited). Changes persist immediately via the
/// Add/Remove/Move/delimiter/format handlers.
/// </para>
/// </summary>
[POCOViewModel]
public class ExportOptionsTabViewModel : OptionsTabViewModelBase, IOptionsTabSettings
{
    private readonly ILogger<ExportOptionsTabViewModel> logger;
    private readonly AlveTro.Common.Services.ApplicationSettingsService applicationSettingsService;
    private readonly IFieldSettingsService fieldSettingsService;

    public ExportOptionsTabViewModel(
        ILogger<ExportOptionsTabViewModel> logger,
        AlveTro.Common.Services.ApplicationSettingsService applicationSettingsService,
        IFieldSettingsService fieldSettingsService)
    {
        this.logger = logger;
        this.applicationSettingsService = applicationSettingsService;
        this.fieldSettingsService = fieldSettingsService;
    }

    /// <summary>
    /// The order of this list is the export order. PersistExportLayout stores it in that order
    /// after every change.
    /// </summary>
    public virtual ObservableCollection<FieldNameMapping> ExportFields { get; set; }

    /// <summary>
    /// Holds the mappings that are not in ExportFields. Add and Remove move the same object from
    /// one list to the other, so a mapping sits in only one list after those commands.
    /// </summary>
    public virtual ObservableCollection<FieldNameMapping> AvailableFields { get; set; }

    public virtual FieldNameMapping ExportFieldsSelectedItem { get; set; }

    public virtual FieldNameMapping AvailableFieldsSelectedItem { get; set; }

    /// <summary>
    /// Only this flag is written to the ExportType setting. On load, ExportTypeCsv is set to its
    /// inverse.
    /// </summary>
    public virtual bool ExportTypeTxt { get; set; }

    public virtual bool ExportTypeCsv { get; set; }

    /// <summary>
    /// These are stored delimiter names, not characters. Load falls back to COMMA when the saved
    /// name is not in this list.
    /// </summary>
    public virtual List<string> DelimiterOptions { get; } = new() { "COMMA", "SEMICOLON", "PIPE", "SPACE" };

    public virtual string SelectedDelimiter { get; set; }

    public virtual bool UseHeaders { get; set; }

    protected void OnExportTypeTxtChanged()
    {
        if (_isLoading) return;
        // True stores "TXT" and false stores "CSV", so this flag alone decides the stored format.
        // The returned task is discarded, so the handler returns before the write finishes.
        _ = applicationSettingsService.SetValueAsync(ApplicationSettingKey.ExportType, ExportTypeTxt ? "TXT" : "CSV");
    }

    protected void OnExportTypeCsvChanged()
    {
    }

    protected void OnSelectedDelimiterChanged()
    {
        if (_isLoading) return;
        // A null selection is stored as "COMMA".
        _ = applicationSettingsService.SetValueAsync(ApplicationSettingKey.TxtExportDelimiter, SelectedDelimiter ?? "COMMA");
    }

    protected void OnUseHeadersChanged()
    {
        if (_isLoading) return;
        // bool.ToString stores "True" or "False".
        _ = applicationSettingsService.SetValueAsync(ApplicationSettingKey.TxtExportHeader, UseHeaders.ToString());
    }

    /// <summary>
    /// Persists the current Fields-to-Export list (in order) into the
    /// <c>ExportFieldList</c> application setting. Field names are joined
    /// with a pipe delimiter.
    /// </summary>
    private void PersistExportLayout()
    {
        // For example, export fields A, B and C are stored as "A|B|C".
        var fieldNames = string.Join("|", ExportFields.Select(f => f.FieldName));
        _ = applicationSettingsService.SetValueAsync(ApplicationSettingKey.ExportFieldList, fieldNames);
    }

    public async Task LoadSettingsAsync()
    {
        // Busy overlay until both the settings and the field-planner lists
        // are populated.
        IsBusy = true;
        // This is set before any property is assigned, so the On...Changed handlers return early
        // instead of writing back the values just read.
        _isLoading = true;
        try
        {
            var exportType = await applicationSettingsService.GetValueAsync(
                ApplicationSettingKey.ExportType, "TXT");
            // An empty value or "TXT" selects TXT. Any other stored value, such as "CSV", selects
            // CSV.
            ExportTypeTxt = string.IsNullOrEmpty(exportType) || exportType == "TXT";
            ExportTypeCsv = !ExportTypeTxt;

            var delimiter = await applicationSettingsService.GetValueAsync(
                ApplicationSettingKey.TxtExportDelimiter, "COMMA");
            // An unknown stored name, for example "TAB", becomes "COMMA".
            SelectedDelimiter = DelimiterOptions.Contains(delimiter) ? delimiter : "COMMA";

            UseHeaders = await applicationSettingsService.GetValueAsync(
                ApplicationSettingKey.TxtExportHeader, false);

            var exportFieldNames = await applicationSettingsService.GetValueAsync(
                ApplicationSettingKey.ExportFieldList, string.Empty);

            // Resolve export order from the ExportFieldList setting (pipe-delimited).
            var orderedKeys = string.IsNullOrEmpty(exportFieldNames)
                ? new List<string>()
                : exportFieldNames.Split('|', StringSplitOptions.RemoveEmptyEntries).ToList();

            // Source list: master Field Name Mapping list.
            var allMappings = fieldSettingsService.FieldNameMappingList ?? [];

            // The list is rebuilt in stored order. Names that match no mapping are skipped here,
            // but they stay in the setting until the next PersistExportLayout rewrites it.
            ExportFields = [];
            foreach (var key in orderedKeys)
            {
                var mapping = allMappings.FirstOrDefault(m => m.FieldName == key);
                if (mapping != null)
                    ExportFields.Add(mapping);
            }

            // Available = all mappings not already chosen for export.
            var usedKeys = new HashSet<string>(ExportFields.Select(f => f.FieldName));
            // For example, mappings A, B, C and D with the setting "C|A" give ExportFields [C, A]
            // and AvailableFields [B, D], kept in master-list order.
            AvailableFields = new ObservableCollection<FieldNameMapping>(
                allMappings.Where(m => !usedKeys.Contains(m.FieldName)));

            logger.LogDebug("Export Options settings loaded");
        }
        catch (Exception ex)
        {
            // The error is logged and not rethrown. Properties assigned before the failure keep
            // their new values.
            logger.LogError(ex, "Error loading Export Options settings");
        }
        finally
        {
            // The finally block clears both flags even after a failure, so later user edits
            // persist again.
            _isLoading = false;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Every change is already written by its handler or command, so saving returns a completed
    /// task.
    /// </summary>
    public Task SaveSettingsAsync() => Task.CompletedTask;

    [Command]
    public void AddFieldToExport()
    {
        // With nothing selected, neither list nor the setting changes.
        if (AvailableFieldsSelectedItem == null) return;
        var item = AvailableFieldsSelectedItem;
        AvailableFields.Remove(item);
        ExportFields.Add(item);
        // Clearing the selection before persisting means a second click does nothing until another
        // item is picked.
        AvailableFieldsSelectedItem = null;
        PersistExportLayout();
    }

    [Command]
    public void RemoveFieldFromExport()
    {
        if (ExportFieldsSelectedItem == null) return;
        var item = ExportFieldsSelectedItem;
        ExportFields.Remove(item);
        // The returned mapping goes to the end of AvailableFields, not back to its master-list
        // position.
        AvailableFields.Add(item);
        ExportFieldsSelectedItem = null;
        PersistExportLayout();
    }

    [Command]
    public void MoveFieldUp()
    {
        if (ExportFieldsSelectedItem == null) return;
        // IndexOf returns -1 when the item is not in the list. The check below handles that case
        // and the first position together.
        var idx = ExportFields.IndexOf(ExportFieldsSelectedItem);
        if (idx <= 0) return;
        ExportFields.Move(idx, idx - 1);
        PersistExportLayout();
    }

    [Command]
    public void MoveFieldDown()
    {
        if (ExportFieldsSelectedItem == null) return;
        var idx = ExportFields.IndexOf(ExportFieldsSelectedItem);
        // With 3 fields, index 2 is the last one and stays put. An index of -1 means the item was
        // not found.
        if (idx < 0 || idx >= ExportFields.Count - 1) return;
        ExportFields.Move(idx, idx + 1);
        PersistExportLayout();
    }
}
