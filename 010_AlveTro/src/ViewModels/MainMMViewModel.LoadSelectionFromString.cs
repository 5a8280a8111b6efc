using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm;
using DevExpress.Printing.Core.Native;
using DevExpress.Spreadsheet;
using DevExpress.Xpf.Accordion;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Core.Serialization.Registrator;
using DevExpress.Xpf.Docking;
using DevExpress.Xpf.Grid;
using DevExpress.Xpf.LayoutControl;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.DataImport.Services;
using AlveTro.Ftp;
using AlveTro.ValreTra.UserControls;
using AlveTro.Services;
using AlveTro.Models;
using Microsoft.Win32;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels;

public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
{
    public virtual async Task<Result<LoadSelectionFromStringResult>> LoadSelectionFromStringAsync(string savedSelectionName, string ruleText)
    {
        LoadSelectionFromStringResult result = new LoadSelectionFromStringResult { Name = savedSelectionName, UnableToLoadSelectionBoxNames = new(), RoundingSchemeValid = true };

        try
        {
            SavedSelectionUIModel model = this.strategyFormulaService.GetUIFromStrategyString(ruleText);

            if (model.useRounding)
            {
                // The scheme name is recorded even when it is invalid, so the caller can report
                // which name failed.
                result.RoundingSchemeName = model.roundingScheme;
                if (this.roundingSchemeService.SchemeNameExists(model.roundingScheme))
                {
                    this.roundingSchemeService.ApplyRoundingScheme = true;
                    await this.roundingSchemeService.SetActiveSchemeNameAsync(model.roundingScheme);
                }
                else
                {
                    // The rounding settings are left as they were when the saved scheme no longer
                    // exists.
                    result.RoundingSchemeValid = false;
                }
            }
            else
            {
                // Rounding is turned off explicitly so the previous rule's setting does not carry
                // over.
                this.roundingSchemeService.ApplyRoundingScheme = false;
            }

            // Seed every expected key to empty (= success). This covers tabs whose
            // rule text has Key=[] — there's nothing in the saved rule to load into
            // them, so the tab should be cleared and reported as successful.
            // Keys that appear in selectionTabsList are then loaded from the rule
            // and may be overwritten to INVALID on failure; keys that appear with a
            // non-empty value are success paths.
            Dictionary<string, string> unableToLoadSelectionBoxNames = new();
            foreach (string key in model.selectionTabsList.Keys.Select(x => x.Replace("-", string.Empty)).ToList())
            {
                // Keys are seeded with the leading '-' stripped, which is the same form as
                // modelKey after the exclude prefix is removed below. TryAdd lets "X" and "-X"
                // share one entry.
                unableToLoadSelectionBoxNames.TryAdd(key, string.Empty);
            }

            // Each saved key is matched against every child of every tab panel by control Name.
            // Several controls with the same name would each be loaded in turn.
            foreach (string key in model.selectionTabsList.Keys)
            {
                string modelKey = key;
                MMListSelectionType selectionType = MMListSelectionType.Include;
                string fieldName = fieldSettingsService.NameMapping(modelKey).FieldName;
                string displayText = fieldSettingsService.NameMapping(modelKey).DisplayText;

                // A leading '-' marks an exclude rule. The control name is the key without the
                // prefix, so "-Brand" loads into the box named "Brand" with Exclude selection.
                if (modelKey.StartsWith('-'))
                {
                    modelKey = modelKey.Substring(1);
                    selectionType = MMListSelectionType.Exclude;
                    result.ExcludeSelectionBoxNames.Add(modelKey);
                }

                // found records only whether a UserControl with this name exists. It is used
                // solely for the diagnostic warning after the scan.
                bool found = false;
                foreach (DXTabItem tab in this.MainTabs)
                {
                    foreach (object item in ((Panel)tab.Content).Children)
                    {
                        try
                        {
                            if (item is UserControl userControl && userControl.Name == modelKey)
                            {
                                this.logger.LogDebug(
                                    "LoadSavedSelection: Found control Name='{ControlName}', Type={ControlType} for key '{Key}'",
                                    userControl.Name, item.GetType().Name, modelKey);
                                found = true;
                            }

                            if (item is UC_MMSelectionBox _selectionBoxControl)
                            {
                                if (_selectionBoxControl.Name == modelKey)
                                {
                                    // model.selectionTabsList[key] is read with the original key,
                                    // including any '-'. modelKey is the stripped name and is used
                                    // only for matching and reporting.
                                    _selectionBoxControl.ListBoxDetail.SelectItemsInList(model.selectionTabsList[key], selectionType);

                                    var firstAvailableItem = _selectionBoxControl.ListBoxDetail.SelectionListItems
                                        .Where(x => x.ItemChecked != false).FirstOrDefault();

                                    if (firstAvailableItem != null && !string.IsNullOrEmpty(firstAvailableItem.ItemText))
                                    {
                                        _selectionBoxControl.ScrollToValue(firstAvailableItem.ItemText);
                                       // The first checked item may be the wildcard sentinel
                                       // rather than a real value. In that case the pattern shown
                                       // in the box is taken from a "Like:" entry in the saved
                                       // list. For example, "Like:AB*" shows as "AB*".
                                       if (firstAvailableItem.ItemText.Equals(WildcardSentinel))
                                       {
                                           // Recover the original pattern from the "Like:pattern" marker;
                                           // otherwise fall back to "*" so the sentinel never
                                           // lands as literal text in the box.
                                           var listMarker = model.selectionTabsList[key].FirstOrDefault();
                                           _selectionBoxControl.SetAmount(
                                               listMarker != null && listMarker.StartsWith("Like:")
                                                   ? listMarker.Substring("Like:".Length)
                                                   : "*");
                                       }
                                    }

                                    if (unableToLoadSelectionBoxNames.ContainsKey(modelKey))
                                    {
                                        // Only the not-found list decides the outcome. An empty
                                        // list removes the key, so the box counts as loaded.
                                        // Otherwise the key keeps the comma-joined items so the
                                        // report can name them.
                                        if (_selectionBoxControl.ListBoxDetail.ItemsToLoadNotInList.Count == 0)
                                        {
                                            unableToLoadSelectionBoxNames.Remove(modelKey);
                                        }
                                        else
                                        {
                                            unableToLoadSelectionBoxNames[modelKey] = string.Join(", ", _selectionBoxControl.ListBoxDetail.ItemsToLoadNotInList);
                                        }
                                    }
                                }
                            }
                            else if (item is UC_MMFPriceSelectionBox _costComparisonControl)
                            {
                                if (_costComparisonControl.Name == modelKey)
                                {
                                    // Comparison boxes read only the first saved value. It carries
                                    // the operator, both bounds and the short name packed
                                    // together.
                                    GetValuesManualDecimal(model.selectionTabsList[key][0], out string modelComparisonText, out string modelToText, out string modelFromText, out string modelShortName);

                                    _costComparisonControl.ListBoxShortName = modelShortName;
                                    List<string> errors = modelComparisonText switch
                                    {
                                        "EQUAL" => _costComparisonControl.SetSelectedText("IS = TO", modelToText, string.Empty, deselectDefault: true),
                                        "GREATER" => _costComparisonControl.SetSelectedText("IS > THAN", modelToText, string.Empty, deselectDefault: true),
                                        "GREATEREQUAL" => _costComparisonControl.SetSelectedText("IS >= TO", modelToText, string.Empty, deselectDefault: true),
                                        "LESS" => _costComparisonControl.SetSelectedText("IS < THAN", modelToText, string.Empty, deselectDefault: true),
                                        "LESSEQUAL" => _costComparisonControl.SetSelectedText("IS <= TO", modelToText, string.Empty, deselectDefault: true),
                                        "GREATERLESS" => _costComparisonControl.SetSelectedText("> AND <", modelToText, modelFromText, deselectDefault: true),
                                        "GREATERLESSEQUAL" => _costComparisonControl.SetSelectedText(">= AND <=", modelToText, modelFromText, deselectDefault: true),
                                        _ => [],
                                    };
                                    // The setter's error list decides whether this key is
                                    // reported. An unknown operator yields an empty list and is
                                    // treated like a clean load.
                                    RecordComparisonLoadOutcome(unableToLoadSelectionBoxNames, modelKey, errors);
                                }
                            }
                            else if (item is UC_MMCPriceSelectionBox _fPriceSelectionBox)
                            {
                                if (_fPriceSelectionBox.Name == modelKey)
                                {
                                    GetValuesManualDecimal(model.selectionTabsList[key][0], out string modelComparisonText, out string modelToText, out string modelFromText, out string modelShortName);

                                    _fPriceSelectionBox.ListBoxShortName = modelShortName;
                                    List<string> errors = modelComparisonText switch
                                    {
                                        "EQUAL" => _fPriceSelectionBox.SetSelectedText("IS = TO", modelToText, string.Empty, deselectDefault: true),
                                        "GREATER" => _fPriceSelectionBox.SetSelectedText("IS > THAN", modelToText, string.Empty, deselectDefault: true),
                                        "GREATEREQUAL" => _fPriceSelectionBox.SetSelectedText("IS >= TO", modelToText, string.Empty, deselectDefault: true),
                                        "LESS" => _fPriceSelectionBox.SetSelectedText("IS < THAN", modelToText, string.Empty, deselectDefault: true),
                                        "LESSEQUAL" => _fPriceSelectionBox.SetSelectedText("IS <= TO", modelToText, string.Empty, deselectDefault: true),
                                        "GREATERLESS" => _fPriceSelectionBox.SetSelectedText("> AND <", modelToText, modelFromText, deselectDefault: true),
                                        "GREATERLESSEQUAL" => _fPriceSelectionBox.SetSelectedText(">= AND <=", modelToText, modelFromText, deselectDefault: true),
                                        _ => [],
                                    };
                                    RecordComparisonLoadOutcome(unableToLoadSelectionBoxNames, modelKey, errors);
                                }
                            }
                            else if (item is UC_MMCostSelectionBox _cstPriceSelectionBox)
                            {
                                if (_cstPriceSelectionBox.Name == modelKey)
                                {
                                    // Cost and integer boxes are marked loaded before parsing. An
                                    // exception from parsing or setting the text puts INVALID back
                                    // through the catch.
                                    unableToLoadSelectionBoxNames.Remove(modelKey);
                                    // The trailing true selects the parsing mode for these boxes.
                                    // The third output is a relative-to value rather than a plain
                                    // from value.
                                    GetValuesManualDecimal(model.selectionTabsList[key][0], out string modelComparisonText, out string modelToText, out string relativeToText, out string modelShortName, true);

                                    _cstPriceSelectionBox.ListBoxShortName = modelShortName;
                                    switch (modelComparisonText)
                                    {
                                        case "EQUAL":
                                            _cstPriceSelectionBox.SetToFromSelectionText("IS = TO", modelToText, string.Empty, deselectDefault: true);
                                            break;
                                        case "GREATER":
                                            _cstPriceSelectionBox.SetToFromSelectionText("IS > THAN", modelToText, string.Empty, deselectDefault: true);
                                            break;
                                        case "GREATEREQUAL":
                                            _cstPriceSelectionBox.SetToFromSelectionText("IS >= TO", modelToText, string.Empty, deselectDefault: true);
                                            break;
                                        case "LESS":
                                            _cstPriceSelectionBox.SetToFromSelectionText("IS < THAN", modelToText, string.Empty, deselectDefault: true);
                                            break;
                                        case "LESSEQUAL":
                                            _cstPriceSelectionBox.SetToFromSelectionText("IS <= TO", modelToText, string.Empty, deselectDefault: true);
                                            break;
                                        case "GREATERLESS":
                                            _cstPriceSelectionBox.SetToFromSelectionText("> AND <", modelToText, relativeToText, deselectDefault: true);
                                            break;
                                        case "GREATERLESSEQUAL":
                                            _cstPriceSelectionBox.SetToFromSelectionText(">= AND <=", modelToText, relativeToText, deselectDefault: true);
                                            break;
                                    }
                                }
                            }
                            else if (item is UC_MMIntSelectionBox _intSelectionBox)
                            {
                                if (_intSelectionBox.Name == modelKey)
                                {
                                    unableToLoadSelectionBoxNames.Remove(modelKey);
                                    GetValuesManualDecimal(model.selectionTabsList[key][0], out string modelComparisonText, out string modelToText, out string relativeToText, out string modelShortName, true);

                                    _intSelectionBox.ListBoxShortName = modelShortName;
                                    switch (modelComparisonText)
                                    {
                                        case "EQUAL":
                                            _intSelectionBox.SetToFromSelectionText("IS = TO", modelToText, string.Empty, deselectDefault: true);
                                            break;
                                        case "GREATER":
                                            _intSelectionBox.SetToFromSelectionText("IS > THAN", modelToText, string.Empty, deselectDefault: true);
                                            break;
                                        case "GREATEREQUAL":
                                            _intSelectionBox.SetToFromSelectionText("IS >= TO", modelToText, string.Empty, deselectDefault: true);
                                            break;
                                        case "LESS":
                                            _intSelectionBox.SetToFromSelectionText("IS < THAN", modelToText, string.Empty, deselectDefault: true);
                                            break;
                                        case "LESSEQUAL":
                                            _intSelectionBox.SetToFromSelectionText("IS <= TO", modelToText, string.Empty, deselectDefault: true);
                                            break;
                                        case "GREATERLESS":
                                            _intSelectionBox.SetToFromSelectionText("> AND <", modelToText, relativeToText, deselectDefault: true);
                                            break;
                                        case "GREATERLESSEQUAL":
                                            _intSelectionBox.SetToFromSelectionText(">= AND <=", modelToText, relativeToText, deselectDefault: true);
                                            break;
                                    }
                                }
                            }
                            else if (item is UC_MMDateSelectionBox _dateSelectionBox)
                            {
                                if (_dateSelectionBox.Name == modelKey)
                                {
                                    // Date boxes use their own parser. An operator not listed
                                    // below leaves Selection1 as it was but still counts as
                                    // loaded.
                                    var (modelComparisonText, modelFromDate, modelToDate) = SavedSelectionValueParser.ParseDateSelection(model.selectionTabsList[key][0]);

                                    switch (modelComparisonText)
                                    {
                                        case "EQUAL":
                                            _dateSelectionBox.Selection1 = new SelectionDetail { SelectionText = "IS = TO", FromText = modelFromDate, ToText = modelToDate };
                                            break;
                                        case "GREATER":
                                            _dateSelectionBox.Selection1 = new SelectionDetail { SelectionText = "IS > TO", FromText = modelFromDate, ToText = modelToDate };
                                            break;
                                        case "GREATEREQUAL":
                                            _dateSelectionBox.Selection1 = new SelectionDetail { SelectionText = "IS >= TO", FromText = modelFromDate, ToText = modelToDate };
                                            break;
                                        case "LESS":
                                            _dateSelectionBox.Selection1 = new SelectionDetail { SelectionText = "IS < TO", FromText = modelFromDate, ToText = modelToDate };
                                            break;
                                        case "LESSEQUAL":
                                            _dateSelectionBox.Selection1 = new SelectionDetail { SelectionText = "IS <= TO", FromText = modelFromDate, ToText = modelToDate };
                                            break;
                                        case "GREATERLESS":
                                            _dateSelectionBox.Selection1 = new SelectionDetail { SelectionText = "> AND <", FromText = modelFromDate, ToText = modelToDate };
                                            break;
                                        case "GREATERLESSEQUAL":
                                            _dateSelectionBox.Selection1 = new SelectionDetail { SelectionText = ">= AND <=", FromText = modelFromDate, ToText = modelToDate };
                                            break;
                                    }
                                    unableToLoadSelectionBoxNames.Remove(modelKey);
                                }
                            }
                            else
                            {
                            // Any child not matched by the type checks above is cast as a plain
                            // selection box. A control of another type throws here and is recorded
                            // as INVALID for this key.
                            UC_MMSelectionBox selectionBoxControl = (UC_MMSelectionBox)item;
                                if (selectionBoxControl.Name == modelKey)
                                {
                                    selectionBoxControl.ListBoxDetail.SelectItemsInList(model.selectionTabsList[key], selectionType);
                                    unableToLoadSelectionBoxNames.Remove(modelKey);
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            // A failure in one child marks the key INVALID and moves on to the
                            // next child, so the other boxes still load. A later successful match
                            // for the same name can still overwrite or remove this entry.
                            unableToLoadSelectionBoxNames[modelKey] = "INVALID";
                            logger.LogError(exc, "Unable to LoadSelectionFromScreen");
                        }
                    }
                }

                // This warns only when nothing matched and the key is still pending. It logs every
                // scanned control so a missing name can be compared against what was on screen.
                if (!found && unableToLoadSelectionBoxNames.ContainsKey(modelKey))
                {
                    this.logger.LogWarning(
                        "LoadSavedSelection: No control found for key '{Key}'. RebuildInFlight={RebuildInFlight}, MainTabs count={TabCount}, Total controls scanned={ControlInfo}",
                        modelKey, _selectionBoxRebuildGate != null, MainTabs?.Count ?? 0,
                        string.Join(", ", MainTabs?.SelectMany(t => ((Panel)t.Content).Children.OfType<UserControl>().Select(c => $"{c.Name}({c.GetType().Name})")) ?? []));
                }
            }

            // This runs after all boxes are filled, so the taxonomy reflects the loaded selection.
            // Default filters and the current tree selection are left untouched so the loaded
            // values are not replaced.
            ApplyDravezaTaxonomy(false, false);

            // The list exists only while a strategy is executing, so that panel errors raised
            // during the load can be gathered. Outside execution it is null.
            _pendingFpPanelErrors = executingStrategy ? new() : null;
            if (FuturePricePanel != null &&
                FuturePricePanel.LoadUIFromSavedSelectionModelSelection(model) &&
                FuturePricePanel.SelectedFuturePriceLevel == SetToPriceLevelEnum.CostBreak)
            {
                // CostBreak pricing is verified only when the panel loaded and the CostBreak level
                // is selected. A missing name is reported as a box failure, while a name that is
                // not found sets CostBreakValid to false instead.
                if (string.IsNullOrEmpty(model.costBreakName))
                {
                    unableToLoadSelectionBoxNames.Add("CostBreak", "CostBreak Name Empty");
                    this.logger.LogWarning("CostBreak is selected but no CostBreak name is specified in rule text");
                }
                else
                {
                    string costBreakNameToVerify = model.costBreakName;
                    result.CostBreakName = costBreakNameToVerify;
                    try
                    {
                        CostBreakJSONModel? model2 = await this.costBreakService.GetCostBreakJSONModelAsync(costBreakNameToVerify);
                        if (model2 == null)
                        {
                            result.CostBreakValid = false;
                            this.logger.LogWarning("CostBreak model '{CostBreakName}' does not exist in this database; the step that prices to it cannot load", costBreakNameToVerify);
                        }
                        else
                        {
                            this.logger.LogDebug("CostBreak model '{CostBreakName}' found in configuration", costBreakNameToVerify);
                        }
                    }
                    catch (Exception exc2)
                    {
                        result.CostBreakValid = false;
                        this.logger.LogError(exc2, "❌ Exception verifying CostBreak model '{CostBreakName}'", costBreakNameToVerify);
                    }
                }
            }

            if (_pendingFpPanelErrors is { Count: > 0 } collectedFpErrors)
            {
                // A single panel error is reported as "Future Price". Several are numbered from 1
                // so they get distinct keys.
                for (int i = 0; i < collectedFpErrors.Count; i++)
                {
                    string key = collectedFpErrors.Count == 1 ? "Future Price" : $"Future Price ({i + 1})";
                    unableToLoadSelectionBoxNames[key] = collectedFpErrors[i];
                }
            }
            // The list is reset so errors raised after this load are not attributed to it.
            _pendingFpPanelErrors = null;

            // Any vendor type other than VEND or NON falls back to All, and that includes null.
            // During execution the flags are OR-ed, so a run that loads several rules ends up with
            // the union of the vendor types they touched.
            switch (model.vendorType)
            {
                case "VEND":
                    if (executingStrategy && !executionVendorSkusAffectedFlag.HasFlag(StrategyExecutionVendorSkusAffectedFlag.Primary))
                    {
                        executionVendorSkusAffectedFlag |= StrategyExecutionVendorSkusAffectedFlag.Primary;
                    }
                    VendorSkuTypeSelectedIndex = (int)VendorSkuTypeEnum.Primary;
                    break;
                case "NON":
                    if (executingStrategy && !executionVendorSkusAffectedFlag.HasFlag(StrategyExecutionVendorSkusAffectedFlag.NonPrimary))
                    {
                        executionVendorSkusAffectedFlag |= StrategyExecutionVendorSkusAffectedFlag.NonPrimary;
                    }
                    VendorSkuTypeSelectedIndex = (int)VendorSkuTypeEnum.NonPrimary;
                    break;
                default:
                    if (executingStrategy && !executionVendorSkusAffectedFlag.HasFlag(StrategyExecutionVendorSkusAffectedFlag.All))
                    {
                        executionVendorSkusAffectedFlag |= StrategyExecutionVendorSkusAffectedFlag.All;
                    }

                    VendorSkuTypeSelectedIndex = (int)VendorSkuTypeEnum.All;
                    break;
            }

            if (unableToLoadSelectionBoxNames != null && unableToLoadSelectionBoxNames.Count > 0)
            {
                foreach (var item in unableToLoadSelectionBoxNames)
                {
                    result.UnableToLoadSelectionBoxNames.Add(item.Key, item.Value);
                }
            }

            result.SelectionsLoadedCount = model.selectionTabsList.Count - unableToLoadSelectionBoxNames.Count(x => !string.IsNullOrEmpty(x.Value));

            // Return a success or failure based on our results
            if (result.SelectionsLoadedCount == model.selectionTabsList.Count)
            {
                return Result<LoadSelectionFromStringResult>.Success(result);
            }
            else
            {
                return Result<LoadSelectionFromStringResult>.Failure(result, new Exception("Some Selections Could Not Be Loaded"));
            }
        }
        catch (Exception exc)
        {
            // When loading stops with an exception, one entry keyed by the saved selection name
            // carries the message. Boxes already filled keep their values.
            result.UnableToLoadSelectionBoxNames.Add(savedSelectionName, exc.Message);
            return Result<LoadSelectionFromStringResult>.Failure(result, exc);
        }
    }

#if ALVETRO_FOREIGN_API
    // Left out of the build: uncalled; built on repositoryDapper, configurationService,
    // loggerFactory, CreateExcelFileAsync, TemplateNameSKUDetailExport, ApplicationVersion,
    // MvvmServices and PrintViewModel members (FileNameWithoutExtension, UserCanType,
    // OpenAfterSave, ShowPriceAttributeSheet, SavedTemplateName, SQLForceTableName) absent from the
    // tree. Print/Export runs through PrintExport (MainMMViewModel.PrintExport).
    public virtual async Task ExecutePrintSelection(PrintViewModel printViewModel)
    {
        FileNameWithoutExtension = printViewModel.FileNameWithoutExtension;

        // The SQL export runs only after the spreadsheet has been created successfully.
        bool result = await CreateExcelFileAsync(printViewModel.UserCanType, printViewModel.OpenAfterSave, printViewModel.ShowPriceAttributeSheet);

        // The template name carries the application version, with dots replaced by underscores.
        // For example, version 3.2.1 gives the suffix "3_2_1".
        var t = result
            ? new IxvaTecImportExportService(repositoryDapper, fieldSettingsService, configurationService, loggerFactory.CreateLogger<IxvaTecImportExportService>()).ExportToSQLForceTable($"{TemplateNameSKUDetailExport}{ApplicationVersion.Replace('.', '_')}", printViewModel.SavedTemplateName, printViewModel.SQLForceTableName)
            : null;

        if (t != null)
        {
            Result<int> insertResult = await t;
            if (insertResult.IsFailure)
            {
                this.logger.LogError(insertResult.Exception, "Error Saving Sku Upload Template");

                // Yielding before the message box lets pending UI work run before the dialog
                // opens.
                await Task.Yield();

                MvvmServices.LogError(messageBoxService, "Error Saving Sku Upload Template", insertResult.Exception.ToString());
            }
        }
    }
#endif
}
