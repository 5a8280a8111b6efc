/*
 * Builds the filter selection boxes for one tab panel of the main view, picking a control type for
 * each main-table field and adding it to the given grid. CreateAndAddSelectionBoxAsync routes by
 * field enum: mmc, mmf, the mmd-style values, Cost and percent fields get dedicated price or cost
 * boxes, and every other field goes to CreateDefaultSelectionBoxAsync. That method routes by the
 * field's data type to date, int or numeric boxes. Anything left reaches
 * CreateComplexSelectionBoxAsync, which loads distinct values (or strategy rows for PriceLevel),
 * turns them into display items through ProcessSelectionListDataAsync and hosts them in a generic
 * selection box. Each control is constructed inside a Dispatcher.InvokeAsync call, because WPF
 * elements belong to the thread that creates them.
 */
using DevExpress.Mvvm;
using DevExpress.Utils.Extensions;
using AlveTro.Common.Enums;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Services;
using AlveTro.Helper.Views;
using AlveTro.Models;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace AlveTro.ViewModels;

#region Main View

public partial class MainMMViewModel : ViewModelBase, IDisposable, AlveTro.Services.IWhatsNewUi
{
    /// <summary>
    /// Chooses a control by MainTableFieldEnum and adds it to tabPanelGrid. Each branch awaits its
    /// own dispatcher call, so when this task completes the control is already in the grid or its
    /// failure has been logged. compList goes only to the two price boxes, and mainTableNameList is
    /// only forwarded to the default path, where the distinct-value query needs it.
    /// </summary>
    private async Task CreateAndAddSelectionBoxAsync(MainTableField field, AlveTro.Common.Models.FieldNameMapping fieldNameMapping, string nameToUse, System.Windows.Controls.Grid tabPanelGrid, List<string> mainTableNameList)
    {
        switch (field.MainTableFieldEnum)
        {
            case MainTableFieldTypeEnum.mmc:
                // The constructor's third argument is true only when the primary vendor type is
                // Grocery. Errors are caught inside the lambda, so a failing control is logged
                // with its field name and does not fault the awaited task.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        // Name is the raw field name while the title comes from the display
                        // mapping; both field-name slots receive the same mapped name.
                        var selectionBox = new AlveTro.ValreTra.UserControls.UC_MMCPriceSelectionBox(
                            nameToUse, compList, applicationSettingsService.PrimaryVendorType == VendorTypeEnum.Grocery)
                        {
                            Name = field.FieldName,
                            ListBoxTitle = fieldNameMapping.DisplayText,
                            FieldName1 = fieldNameMapping.FieldName,
                            FieldName2 = fieldNameMapping.FieldName,
                            ListBoxShortName = nameToUse
                        };
                        AddSelectionBoxToGrid(selectionBox, tabPanelGrid);
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Error adding " + field.FieldName);
                    }
                });
                break;

            // Same construction as the mmc case but with the mmf control; it also needs the comp
            // list and the Grocery flag.
            case MainTableFieldTypeEnum.mmf:
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        var selectionBox = new AlveTro.ValreTra.UserControls.UC_MMFPriceSelectionBox(
                            nameToUse, compList, applicationSettingsService.PrimaryVendorType == VendorTypeEnum.Grocery)
                        {
                            Name = field.FieldName,
                            ListBoxTitle = fieldNameMapping.DisplayText,
                            FieldName1 = fieldNameMapping.FieldName,
                            FieldName2 = fieldNameMapping.FieldName,
                            ListBoxShortName = nameToUse
                        };
                        AddSelectionBoxToGrid(selectionBox, tabPanelGrid);
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Error adding " + field.FieldName);
                    }
                });
                break;

            // These four enum values share one cost box in mmd list mode, which takes no comp
            // list. Its two sub-windows share the short display text and differ only by the " - 1"
            // and " - 2" tooltip suffixes.
            case MainTableFieldTypeEnum.mmd:
            case MainTableFieldTypeEnum.mmd_us:
            case MainTableFieldTypeEnum.mmd_ref:
            case MainTableFieldTypeEnum.Cost:
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        var selectionBox = new AlveTro.ValreTra.UserControls.UC_MMCostSelectionBox(
                            nameToUse, AlveTro.Common.Enums.MMListBoxType.mmd)
                        {
                            Name = field.FieldName,
                            FieldName1 = fieldNameMapping.FieldName,
                            ListBoxTitle = fieldNameMapping.DisplayText,
                            SubWindowText1 = fieldNameMapping.DisplayTextShort,
                            SubWindowText2 = fieldNameMapping.DisplayTextShort,
                            SubWindowTooltip1 = fieldNameMapping.DisplayText + " - 1",
                            SubWindowTooltip2 = fieldNameMapping.DisplayText + " - 2",
                            ListBoxShortName = nameToUse
                        };
                        AddSelectionBoxToGrid(selectionBox, tabPanelGrid);
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Error adding " + field.FieldName);
                    }
                });
                break;

            default:
                // Percent fields reuse the cost box in mmp list mode, so they get the same titles
                // and tooltips as the mmd group above but a different list type.
                if (AlveTro.Helper.Views.FieldDefaultHelper.IsPercentDisplayField(field.MainTableFieldEnum))
                {
                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        try
                        {
                            var selectionBox = new AlveTro.ValreTra.UserControls.UC_MMCostSelectionBox(
                                nameToUse, AlveTro.Common.Enums.MMListBoxType.mmp)
                            {
                                Name = field.FieldName,
                                FieldName1 = fieldNameMapping.FieldName,
                                ListBoxTitle = fieldNameMapping.DisplayText,
                                SubWindowText1 = fieldNameMapping.DisplayTextShort,
                                SubWindowText2 = fieldNameMapping.DisplayTextShort,
                                SubWindowTooltip1 = fieldNameMapping.DisplayText + " - 1",
                                SubWindowTooltip2 = fieldNameMapping.DisplayText + " - 2",
                                ListBoxShortName = nameToUse
                            };
                            AddSelectionBoxToGrid(selectionBox, tabPanelGrid);
                        }
                        catch (Exception ex)
                        {
                            logger.LogError(ex, "Error adding " + field.FieldName);
                        }
                    });
                }
                else
                {
                    // Non-percent fields with any other enum value fall through to type-based
                    // routing. This call sits outside a dispatcher lambda because the default path
                    // does its own marshaling and error logging.
                    await CreateDefaultSelectionBoxAsync(field, fieldNameMapping, nameToUse,   tabPanelGrid, mainTableNameList);
                }
                break;
        }
    }

    /// <summary>
    /// Reports whether a field would need a distinct-value query. It returns false for the listed
    /// enum values, for date, int, decimal, float, double and bool fields (nullable or not), and
    /// for HasZonePricing, Lock and PrivateLabel; it returns true for everything else. The enum
    /// switch runs first, so a listed field returns false before its data type is looked up.
    /// </summary>
    private static bool FieldRequiresDistinctQuery(MainTableField field)
    {
        switch (field.MainTableFieldEnum)
        {
            case MainTableFieldTypeEnum.mmd:
            case MainTableFieldTypeEnum.mmd_us:
            case MainTableFieldTypeEnum.mmd_ref:
            case MainTableFieldTypeEnum.mmc:
            case MainTableFieldTypeEnum.mmf:
            case MainTableFieldTypeEnum.PSRuleShort:
            case MainTableFieldTypeEnum.PriceLevel:
            case MainTableFieldTypeEnum.Cost:
            case MainTableFieldTypeEnum.mmpManSuggRetailP:
            case MainTableFieldTypeEnum.AdVehicle:
            case MainTableFieldTypeEnum.AdBuyerGroup:
            case MainTableFieldTypeEnum.AdRegion:
            case MainTableFieldTypeEnum.AdType:
            case MainTableFieldTypeEnum.AdWeek:
            case MainTableFieldTypeEnum.AdYear:
            case MainTableFieldTypeEnum.ad_AssignedWeekMMYear:
            case MainTableFieldTypeEnum.ad_AssignedWeekAdvYear:
            case MainTableFieldTypeEnum.mmfMMMainAdRetail:
            case MainTableFieldTypeEnum.mmpTimeStartAmerican:
            case MainTableFieldTypeEnum.mmpTimeEndAmerican:
            case MainTableFieldTypeEnum.mmpRegionUnitPrice:
            case MainTableFieldTypeEnum.mmpRegionCostMultiplier:
            case MainTableFieldTypeEnum.mmpRegionRetailMultiplier:
            case MainTableFieldTypeEnum.ad_imBungToOverrideMMPriceFlag:
            case MainTableFieldTypeEnum.costcardReplacementCost:
            case MainTableFieldTypeEnum.costcardCurrentCost:
            case MainTableFieldTypeEnum.ZonesOnly:
            case MainTableFieldTypeEnum.mmpNewRetailForCompare:
                return false;
            default:
                break;
        }

        // The type is resolved from the field name alone, so two fields with the same name resolve
        // the same way whatever their enum value.
        Type fieldType = AlveTro.Helper.TypeConverterHelper.GetDataType(field.FieldName);
        if (fieldType == typeof(DateTime) || fieldType == typeof(DateTime?))
            return false;

        if (fieldType == typeof(int) || fieldType == typeof(int?))
            return false;

        if (fieldType == typeof(decimal) || fieldType == typeof(decimal?) ||
            fieldType == typeof(float) || fieldType == typeof(float?) ||
            fieldType == typeof(double) || fieldType == typeof(double?))
            return false;

        if (fieldType == typeof(bool) || fieldType == typeof(bool?))
            return false;

        // Ordinal ignore-case comparison means "lock" or "LOCK" also return false.
        if (field.FieldName.Equals("HasZonePricing", StringComparison.OrdinalIgnoreCase) ||
            field.FieldName.Equals("Lock", StringComparison.OrdinalIgnoreCase) ||
            field.FieldName.Equals("PrivateLabel", StringComparison.OrdinalIgnoreCase))
            return false;

        return true;
    }

    /// <summary>
    /// Second-stage routing by the CLR type the helper reports for the field name. The order of
    /// checks decides the control, so a nullable int still lands in the int box. One try wraps the
    /// whole body, including the complex path and its database work, so any failure there is logged
    /// with the field name instead of propagating to the caller.
    /// </summary>
    private async Task CreateDefaultSelectionBoxAsync(MainTableField field, AlveTro.Common.Models.FieldNameMapping fieldNameMapping, string nameToUse, System.Windows.Controls.Grid tabPanelGrid, List<string> mainTableNameList)
    {
        Type fieldType = AlveTro.Helper.TypeConverterHelper.GetDataType(field.FieldName);

        try
        {
            if (fieldType == typeof(DateTime) || fieldType == typeof(DateTime?))
            {
                // Handle DateTime fields
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Date fields get the date box with the same title, sub-window text and
                    // tooltip pattern as the cost boxes.
                    var selectionBox = new AlveTro.ValreTra.UserControls.UC_MMDateSelectionBox(nameToUse)
                    {
                        Name = field.FieldName,
                        FieldName1 = fieldNameMapping.FieldName,
                        ListBoxTitle = fieldNameMapping.DisplayText,
                        SubWindowText1 = fieldNameMapping.DisplayTextShort,
                        SubWindowText2 = fieldNameMapping.DisplayTextShort,
                        SubWindowTooltip1 = fieldNameMapping.DisplayText + " - 1",
                        SubWindowTooltip2 = fieldNameMapping.DisplayText + " - 2",
                        ListBoxShortName = nameToUse
                    };
                    AddSelectionBoxToGrid(selectionBox, tabPanelGrid);
                });
            }
            else if (fieldType == typeof(int) || fieldType == typeof(int?))
            {
                // Handle Int32/Nullable<Int32> fields
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    var selectionBox = new AlveTro.ValreTra.UserControls.UC_MMIntSelectionBox(nameToUse)
                    {
                        Name = field.FieldName,
                        FieldName1 = fieldNameMapping.FieldName,
                        ListBoxTitle = fieldNameMapping.DisplayText,
                        SubWindowText1 = fieldNameMapping.DisplayTextShort,
                        SubWindowText2 = fieldNameMapping.DisplayTextShort,
                        SubWindowTooltip1 = fieldNameMapping.DisplayText + " - 1",
                        SubWindowTooltip2 = fieldNameMapping.DisplayText + " - 2",
                        ListBoxShortName = nameToUse
                    };
                    AddSelectionBoxToGrid(selectionBox, tabPanelGrid);
                });
            }
            else if (fieldType == typeof(decimal) || fieldType == typeof(decimal?) ||
                     fieldType == typeof(float) || fieldType == typeof(float?) ||
                     fieldType == typeof(double) || fieldType == typeof(double?))
            {
                // Handle decimal/float/double fields
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Numeric fields that reach this point use the cost box in mmc list mode,
                    // which differs from the mmp mode used for percent fields.
                    var selectionBox = new AlveTro.ValreTra.UserControls.UC_MMCostSelectionBox(
                        nameToUse, AlveTro.Common.Enums.MMListBoxType.mmc)
                    {
                        Name = field.FieldName,
                        FieldName1 = fieldNameMapping.FieldName,
                        ListBoxTitle = fieldNameMapping.DisplayText,
                        SubWindowText1 = fieldNameMapping.DisplayTextShort,
                        SubWindowText2 = fieldNameMapping.DisplayTextShort,
                        SubWindowTooltip1 = fieldNameMapping.DisplayText + " - 1",
                        SubWindowTooltip2 = fieldNameMapping.DisplayText + " - 2",
                        ListBoxShortName = nameToUse
                    };
                    AddSelectionBoxToGrid(selectionBox, tabPanelGrid);
                });
            }
            else
            {
                // Strings and any other type reach the generic box that is built from distinct
                // values.
                await CreateComplexSelectionBoxAsync(field, fieldNameMapping, nameToUse,  tabPanelGrid, mainTableNameList);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error adding " + field.FieldName);
        }
    }

    /// <summary>
    /// Builds the generic multi-select box. It shows the splash screen, verifies the field's data,
    /// gathers the raw values and turns them into display items, and only then marshals to the UI
    /// thread. All data work finishes before the single dispatcher call, so the lambda only builds
    /// objects and wires the change event.
    /// </summary>
    private async Task CreateComplexSelectionBoxAsync(MainTableField field, AlveTro.Common.Models.FieldNameMapping fieldNameMapping, string nameToUse, System.Windows.Controls.Grid tabPanelGrid, List<string> mainTableNameList)
    {
        // The splash screen's state and progress setters are passed to the unique-list query
        // below, so a long scan reports through it.
        ShowSplashScreen();

        string fieldName = field.FieldName;

        await VerifyFieldDataAsync(mainTableNameList, field, fieldName);

        List<SelectionList> selectionItemList;
        if (field.MainTableFieldEnum == MainTableFieldTypeEnum.PriceLevel)
        {
            // PriceLevel items come from the active strategy's config rows rather than from the
            // main tables. The query drops the Custom Groups and Sku Level Exceptions keys and any
            // row whose value contains ACTIVE~FALSE, and it passes the strategy name as a
            // parameter.
            var pricingStrategiesQuery = "SELECT * FROM GlobalFileConfig WHERE Section = 'STRATEGIES' and Name = @StrategyName and [Key] NOT IN ('Custom Groups','Sku Level Exceptions') and Value NOT LIKE '%ACTIVE~FALSE%'";
            var pricingStrategiesSection = (await databaseService.QueryAsync<AlveTro.Common.Models.DapperModels.GlobalFileConfig>(pricingStrategiesQuery, new { StrategyName = globalFileConfigService.ActiveStrategyName }))
                                   ?? new List<AlveTro.Common.Models.DapperModels.GlobalFileConfig>();

            var pricingStrategiesList = pricingStrategiesSection.ToList();

            selectionItemList = new List<SelectionList>();
            // ItemValue is the 1-based position in query order, not a database id: three returned
            // rows give values "1", "2" and "3", with each row's Key as the text.
            for (int i = 1; i <= pricingStrategiesList.Count; i++)
            {
                var configItem = pricingStrategiesList[i - 1];
                selectionItemList.Add(new SelectionList
                {
                    SelectionListName = field.FieldName,
                    ItemText = configItem.Key,
                    ItemValue = $"{i}",
                    StoreItem = false,
                    VendorItem = false,
                });
            }
        }
        else
        {
            // All other fields read the distinct values of the field across the listed main
            // tables, reporting state and progress through the splash screen setters.
            selectionItemList = await uniqueListService.CreateUniqueFieldListFromMainTableAsync(
                            field.FieldName,
                            mainTableNameList,
                            SetSplashScreenState,
                            SetSplashScreenProgress);
        }

        var processedData = await ProcessSelectionListDataAsync(selectionItemList, field, fieldName, fieldNameMapping);

        string? psRuleEmptyTitle = null;
        string? psRuleEmptySubtitle = null;
        // Only an empty PSRuleShort list fetches a custom empty-state title and subtitle. They are
        // awaited here, before the dispatcher call, and applied inside it.
        if (field.MainTableFieldEnum == MainTableFieldTypeEnum.PSRuleShort && processedData.Count == 0)
        {
            (psRuleEmptyTitle, psRuleEmptySubtitle) = await GetPsRuleEmptyMessageAsync();
        }

        await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
        {
            // The detail uses the Default list type and the settings store count limit, and it
            // allows exclude selections. The name mapping is looked up again here rather than
            // taken from the fieldNameMapping parameter.
            var listBoxDetail = new AlveTro.Common.Models.SelectionBoxDetail(
                                    AlveTro.Common.Enums.MMListBoxType.Default, applicationSettingsService.StoreCountLimit)
            {
                ListBoxTitle = fieldSettingsService.NameMapping(fieldName).DisplayText,
                ListBoxFieldName = fieldSettingsService.NameMapping(fieldName).FieldName,
                TitleVisibile = System.Windows.Visibility.Visible,
                LevelListShortNames = nameToUse,
                SelectionAllowExclude = true,
                SelectionListItems = processedData
            };

            if (psRuleEmptyTitle != null)
            {
                listBoxDetail.EmptyTitle = psRuleEmptyTitle;
                listBoxDetail.EmptySubtitle = psRuleEmptySubtitle;
            }

            // ShouldShowWildcardFilter returns true for every field, so the wildcard entry depends
            // only on there being more than five items.
            if (ShouldShowWildcardFilter(field) && processedData.Count > 5)
            {
                listBoxDetail.AddWildCard();
            }

            var selectionBox = new AlveTro.ValreTra.UserControls.UC_MMSelectionBox
            {
                Name = fieldName,
                ListBoxDetail = listBoxDetail
            };

            // Only generic boxes subscribe to the change event here; the typed boxes built
            // elsewhere in this file are added without a handler.
            selectionBox.OnMMSelectionBoxChanged += SelectionBox_OnMMSelectionBoxChanged;
            AddSelectionBoxToGrid(selectionBox, tabPanelGrid);
        });
    }

    /// <summary>
    /// Both the listed cases and the default return true, so the result never depends on the field.
    /// </summary>
    private bool ShouldShowWildcardFilter(MainTableField field)
    {
        switch (field.MainTableFieldEnum)
        {
            case MainTableFieldTypeEnum.Store:
            case MainTableFieldTypeEnum.ItemDescription:
                return true;
            default:
                return true;
        }
    }

    /// <summary>
    /// Turns raw SelectionList rows into unchecked SelectionListItems for the generic box, keeping
    /// the input order. Store fields get vendor-to-POS number display, pricing strategy and order
    /// indicator codes get translated descriptions, blank values are dropped and may be replaced by
    /// one BLANK entry, and stores beyond the license limit are shown but disabled. The incoming
    /// list is modified in place.
    /// </summary>
    private async Task<ObservableCollection<AlveTro.Common.Models.SelectionListItem>> ProcessSelectionListDataAsync(List<SelectionList> selectionItemList, MainTableField field, string fieldName, AlveTro.Common.Models.FieldNameMapping fieldNameMapping)
    {

        // An empty list gets one empty row, and a first row with empty text is replaced by a fresh
        // one. Either way the loop sees a blank row, sets hasBlank and skips it, so the result can
        // hold zero data items.
        if (selectionItemList.Count == 0)
        {
            selectionItemList.Add(new SelectionList());
        }
        else if (string.IsNullOrEmpty(selectionItemList.First().ItemText))
        {
            selectionItemList[0] = new SelectionList();
        }

        bool hasBlank = false;

        // The POS map, pad width and display mode keep these defaults for every field except
        // Store.
        Dictionary<string, string>? altItemTextDictionary = null;
        int padLeft = 0;
        StoreNumberDisplayMode storeNumberMode = StoreNumberDisplayMode.VendorOnly;
        if (field.MainTableFieldEnum == MainTableFieldTypeEnum.Store)
        {
            // Always load the POS map so the single-store file-contents tree node
            // can resolve POS store numbers regardless of the display mode.
            altItemTextDictionary = await ProcessStoreNumberFieldAsync(selectionItemList, fieldName);

            // The display mode falls back to VendorOnly, matching the initial value. For the pad
            // width that follows, the catalog check comes before the Grocery check through
            // else-if, so a Grocery vendor that uses the catalog pads to 4, and every other vendor
            // gets 0.
            storeNumberMode = await applicationSettingsService.GetValueAsync<StoreNumberDisplayMode>(
                ApplicationSettingKey.StoreNumberDisplayMode, StoreNumberDisplayMode.VendorOnly);

            // Zero-pad the shown store number to match the POS system's store ID length.
            if (applicationSettingsService.UsesDravezaCatalog())
                padLeft = 4;
            else if (applicationSettingsService.PrimaryVendorType == VendorTypeEnum.Grocery)
                padLeft = 5;
        }

        // Each row gets a new item, but only rows with non-blank text are added to this
        // collection.
        var observableData = new ObservableCollection<AlveTro.Common.Models.SelectionListItem>();
        foreach (var item in selectionItemList)
        {
            var newItem = new AlveTro.Common.Models.SelectionListItem
            {
                ItemChecked = false
            };

            // The field pair lookup runs for every row but depends only on fieldName. When a pair
            // exists, every item gets the same description, the first paired field name, in place
            // of the display-text-plus-value pattern.
            FieldPair fieldPair = null;
            if (FieldPairs != null)
            {
                fieldPair = FieldPairs.GetFieldPairs(fieldName);
            }

            if (fieldPair != null && fieldPair.fieldNames.Count > 0)
            {
                newItem.ItemDescription = fieldPair.fieldNames[0];
            }
            else if (fieldNameMapping == null)
            {
                // Without a mapping the raw field name prefixes the value, giving for example
                // "Dept : 12".
                newItem.ItemDescription = fieldName + " : " + item.ItemText;
            }
            else
            {
                newItem.ItemDescription = fieldNameMapping.DisplayText + " : " + item.ItemText;
            }

            // The DRAVEZA and Grocery translations both rewrite ItemDescription. If both conditions
            // hold, the Grocery block runs second and its text wins for any letter it knows, such
            // as "B" or "C".
            if (field.MainTableFieldEnum == MainTableFieldTypeEnum.PricingStrategy
                && applicationSettingsService.UsesDravezaCatalog())
            {
                // The code is trimmed and upper-cased before matching, so " b " maps to High
                // Awareness; unknown codes and null text leave the description unchanged.
                string? hoverTranslated = item.ItemText?.Trim().ToUpperInvariant() switch
                {
                    "A" => "Price Sensitive",
                    "B" => "High Awareness",
                    "C" => "Moderate Awareness",
                    "D" => "Low Awareness",
                    "E" => "Commodity",
                    _ => null
                };
                if (hoverTranslated != null)
                    newItem.ItemDescription = $"{fieldNameMapping?.DisplayText ?? "Awareness Code"} : {item.ItemText} - {hoverTranslated}";
            }

            // Grocery Pricing Strategy: show letter + translated Strategy name on hover
            // (e.g. "Pricing Strategy : S - Sensitive") instead of the bare letter.
            if (field.MainTableFieldEnum == MainTableFieldTypeEnum.PricingStrategy
                && applicationSettingsService.PrimaryVendorType == VendorTypeEnum.Grocery)
            {
                // Both Z and B map to Blind. A null DisplayText falls back to the literal label in
                // the interpolated text.
                string? hoverTranslated = item.ItemText?.Trim().ToUpperInvariant() switch
                {
                    "S" => "Sensitive",
                    "C" => "Competitive",
                    "N" => "Non-Competitive",
                    "B" => "Blind",
                    "X" => "Unclassified",
                    "Z" => "Blind",
                    _ => null
                };
                if (hoverTranslated != null)
                    newItem.ItemDescription = $"{fieldNameMapping?.DisplayText ?? "Pricing Strategy"} : {item.ItemText} - {hoverTranslated}";
            }

            // DRAVEZA Order Indicator: show the letter + translated ordering method.
            // The translation is stored as alternate text; the raw value stays T/C/S.
            if (field.MainTableFieldEnum == MainTableFieldTypeEnum.StockOrder
                && applicationSettingsService.UsesDravezaCatalog()
                && applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.DRAVEZA)
            {
                // Only T, C and S translate. The translation goes to AltItemText and is shown
                // after the value, while ItemText is later set from the raw row and keeps the
                // letter.
                string? translated = item.ItemText?.Trim().ToUpperInvariant() switch
                {
                    "T" => "Stock/Order Through",
                    "C" => "Central Stock",
                    "S" => "Special Order",
                    _ => null
                };
                if (translated != null)
                {
                    newItem.AltItemText = translated;
                    newItem.AltItemTextAfter = true;
                    newItem.ItemDescription = $"{fieldNameMapping?.DisplayText ?? "Order Indicator"} : {item.ItemText} - {translated}";
                }
            }

            // Rows whose text is a key in the POS map get the pad width, and null text is looked
            // up as an empty string. When the mapped POS number is not blank, the formatter builds
            // the shown text from the mode and both numbers, and the description names both:
            // vendor 12 with POS 0012 gives "Vendor store 12  /  POS store 0012".
            if (altItemTextDictionary != null && altItemTextDictionary.TryGetValue(item.ItemText ?? string.Empty, out string? posStoreNumber))
            {
                newItem.PadLeftZeros = padLeft;
                var vendorStoreNumber = item.ItemText ?? string.Empty;

                if (!string.IsNullOrWhiteSpace(posStoreNumber))
                {
                    newItem.DisplayText = AlveTro.Helper.StoreNumberDisplayFormatter.Format(
                        storeNumberMode, vendorStoreNumber, posStoreNumber);

                    newItem.ItemDescription = "Vendor store " + vendorStoreNumber + "  /  POS store " + posStoreNumber;
                }
            }

            // Null or whitespace-only rows only set hasBlank, so the item built for them is
            // dropped. Kept rows copy their text, and their value falls back to an empty string.
            if (item == null || string.IsNullOrEmpty(item.ItemText?.Trim()))
            {
                hasBlank = true;
            }
            else
            {
                newItem.ItemText = item.ItemText;
                newItem.ItemValue = item.ItemValue ?? string.Empty;
                observableData.Add(newItem);
            }
        }

        // A BLANK entry is considered when a blank row was seen or the mapped field is Location in
        // any case. It is inserted at the top only if no BLANK item exists yet, an ALL item exists
        // and the list holds more than one item. For example, items ALL and 5 plus a blank row
        // gain BLANK at index 0, while a list without ALL gains nothing.
        if (hasBlank || fieldNameMapping.FieldName.Equals("Location", StringComparison.OrdinalIgnoreCase))
        {
            // The comparisons rely on every kept item having non-null text, which the blank filter
            // above guarantees.
            var blankItem = observableData.Where(x => x.ItemText.Equals("BLANK", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            var allItem = observableData.Where(x => x.ItemText.Equals("ALL", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            if (blankItem == null)
            {
                // The new item has no ItemValue set, and it takes its description from the
                // settings name mapping rather than from the passed mapping.
                var newBlankItem = new AlveTro.Common.Models.SelectionListItem
                {
                    ItemChecked = false,
                    ItemDescription = fieldSettingsService.NameMapping(fieldName).DisplayText + " : BLANK",
                    ItemText = "BLANK"
                };

                if (allItem != null)
                {
                    if (observableData.Count > 1)
                    {
                        observableData.Insert(0, newBlankItem);
                    }
                }
            }
        }

        // Only Store lists are checked, against the license service's limit, which is a separate
        // value from the settings limit given to the box detail. Extra stores stay in the list but
        // are disabled and get a tooltip. With a limit of 10 and 12 stores, the 11th and 12th are
        // disabled after a notification. The singular "store" is used only when the limit is 1 or
        // less.
        if (field.MainTableFieldEnum == MainTableFieldTypeEnum.Store && observableData.Count > softwareLicenseService.StoreCountLimit)
        {
            logger.LogWarning($"StoreCountLimit: {softwareLicenseService.StoreCountLimit}\nitems: {observableData.Count}\nSTORES WERE LIMITED - CHECK Store License Count versus Displayed. Delete SoftwareLicense.dat from C:\\ProgramData\\LorraBex\\AlveTro");
            var title = "Store License Count Exceeded";
            var subtitle = "Available stores will be limited.";
            var toolTip = $"Your AlveTro License includes {softwareLicenseService.StoreCountLimit} {(softwareLicenseService.StoreCountLimit > 1 ? "stores" : "store")}";
            ShowNotification(title, subtitle, toolTip);
            // Skip counts from the start of the list, so which stores stay enabled follows list
            // order, and a BLANK entry inserted at the top counts toward the limit.
            observableData.Skip(softwareLicenseService.StoreCountLimit).ForEach(x => { x.ItemIsEnabled = false; x.ItemToolTip = $"Current License includes {softwareLicenseService.StoreCountLimit} {(softwareLicenseService.StoreCountLimit > 1 ? "stores" : "store")}"; });
        }

        return observableData;
    }

}
#endregion Main View
