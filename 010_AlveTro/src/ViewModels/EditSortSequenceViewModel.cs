/*
 * Backs the sort-sequence editor, which has three field pickers, each with a direction held as an
 * int, plus a choice between visible-only and all columns. InitializeAsync builds the field list
 * from the current grid view. It then loads the active sequence and six presets from application
 * settings, writing defaults for empty keys, and applies the active one. Once loading has
 * finished, every picker or direction change reruns CheckPresetMatches, which recomputes which
 * stored sequence the screen equals. Preset buttons either load a preset or, while SetIsChecked is
 * true, ask for a name and save the current choice into that preset.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Common.Models;
using AlveTro.Helper.Views;
using AlveTro.Services.ConfigurationServices;
using AlveTro.ViewModels;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using AlveTro.Common.Services;

namespace AlveTro.ViewModels
{
    [POCOViewModel]
    public class EditSortSequenceViewModel : ViewModelBase
    {
        private readonly ViewManagerViewModel viewManagerViewModel;
        /// <summary>
        /// Direction for slot 1 as the view binds it: 0 means ascending and any other value
        /// descending, as mapped by GetAscendingDescendingForInt.
        /// </summary>
        private int ascendingDescending1;
        private int ascendingDescending2;

        private int ascendingDescending3;
        private readonly ApplicationSettingsService applicationSettingsService;
        private List<NameMappingVisibleViewModel> currentViewFieldList = new List<NameMappingVisibleViewModel>();
        private List<FieldsToShowOption>? fieldsToShowList = null;
        private string fieldsToShowEditValue = "Visible Columns";
        private FieldsToShowOption? fieldsToShowSelectedItem = null;
        private readonly IFieldSettingsService fieldSettingsService;
        /// <summary>
        /// Stays false until InitializeAsync has applied the active sequence. While it is false,
        /// CheckPresetMatches returns at once, so the setter calls made during loading do not
        /// compare against presets that are only partly loaded.
        /// </summary>
        private bool loaded;
        private NameMappingVisibleViewModel? selectedField1 = null;
        private NameMappingVisibleViewModel? selectedField2 = null;

        private NameMappingVisibleViewModel? selectedField3 = null;

        /// <summary>
        /// When true, preset buttons save the current choice into the preset instead of loading it.
        /// </summary>
        private bool setIsChecked;

        public EditSortSequenceViewModel(ILogger<EditSortSequenceViewModel> logger, ViewManagerViewModel viewManagerViewModel,
            ApplicationSettingsService applicationSettingsService, IFieldSettingsService fieldSettingsService)
        {
            this.fieldSettingsService = fieldSettingsService;
            this.applicationSettingsService = applicationSettingsService;
            this.viewManagerViewModel = viewManagerViewModel;
        }

        public virtual SortSequence ActiveSortSequence { get; set; }

        public virtual int AscendingDescending1
        {
            get => ascendingDescending1;
            set
            {
                ascendingDescending1 = value;
                // Runs after the field is stored and before the notification, so Changed and the
                // Matches flags already reflect the new value when the view reacts.
                CheckPresetMatches();
                RaisePropertyChanged("AscendingDescending1");
            }
        }

        public virtual int AscendingDescending2
        {
            get => ascendingDescending2;
            set
            {
                ascendingDescending2 = value;
                CheckPresetMatches();
                RaisePropertyChanged("AscendingDescending2");
            }
        }

        public virtual int AscendingDescending3
        {
            get => ascendingDescending3;
            set
            {
                ascendingDescending3 = value;
                CheckPresetMatches();
                RaisePropertyChanged("AscendingDescending3");
            }
        }

        /// <summary>
        /// False when any chosen field is a column hidden in the grid view. Under the visible-only
        /// option such a field has Visible false, so the option must stay on all columns while it
        /// is selected.
        /// </summary>
        public virtual bool CanEditFieldsToShow 
        { 
            get
            {
                if((SelectedField1 != null && !SelectedField1.ViewVisible) ||
                    (SelectedField2 != null && !SelectedField2.ViewVisible) ||
                    (SelectedField3 != null && !SelectedField3.ViewVisible))
                { 
                    return false; 
                }
                return true;
            }
        }

        /// <summary>
        /// True only when the screen equals none of the six presets and not the active sequence,
        /// using the flags last computed by CheckPresetMatches.
        /// </summary>
        public virtual bool Changed
        {
            get
            {
                if (MatchesPreset1 || MatchesPreset2 || MatchesPreset3 || MatchesPreset4 || MatchesPreset5 || MatchesPreset6 || MatchesActive)
                {
                    return false;
                }
                return true;
            }
        }

        public virtual ObservableCollection<NameMappingVisibleViewModel> FieldList { get; set; }

        public virtual string FieldsToShowEditValue
        {
            get => fieldsToShowEditValue;
            set
            {
                fieldsToShowEditValue = value;
                RaisePropertiesChanged("FieldList", "FieldsToShowSelectedIndex");
            }
        }

        public virtual List<FieldsToShowOption> FieldsToShowList
        {
            get
            {
                // Built once. Each option's Value equals its index in this list, which
                // ActivateLoadedSequence relies on when it indexes by FieldsToShowSelectedIndex.
                if(fieldsToShowList == null)
                {
                    fieldsToShowList = new() { 
                        new() { Text = "Visible Columns", Value = 0 }, 
                        new() { Text = "All Columns", Value = 1 } };
                }
                return fieldsToShowList;
            }
        }

        public virtual FieldsToShowOption? FieldsToShowSelectedItem
        {
            get
            {
                if (fieldsToShowSelectedItem == null)
                {
                    // Defaults to "Visible Columns" (Value 0) until something is assigned.
                    fieldsToShowSelectedItem = FieldsToShowList.First();
                }
                return fieldsToShowSelectedItem;
            }
            set
            {
                // Before InitializeAsync has created FieldList, the assigned option is not stored;
                // only the notifications below are raised.
                if (FieldList != null)
                {
                    fieldsToShowSelectedItem = value;
                    CheckPresetMatches();
                    foreach (var @field in FieldList)
                    {
                        if (fieldsToShowSelectedItem.Value == 0)
                        {
                            @field.Visible = @field.ViewVisible;
                        }
                        else
                        {
                            @field.Visible = true;
                        }
                    }
                }

                RaisePropertiesChanged("FieldsToShowSelectedItem", "FieldList");
            }
        }

        /// <summary>
        /// These flags are written only by CheckPresetMatches.
        /// </summary>
        public virtual bool MatchesActive { get; set; }

        public virtual bool MatchesPreset1 { get; set; }

        public virtual bool MatchesPreset2 { get; set; }

        public virtual bool MatchesPreset3 { get; set; }

        public virtual bool MatchesPreset4 { get; set; }

        public virtual bool MatchesPreset5 { get; set; }

        public virtual bool MatchesPreset6 { get; set; }

        /// <summary>
        /// Label for the first preset button; it falls back to "Preset 1" while that preset is
        /// null.
        /// </summary>
        public virtual string? PresetName1 => PresetSortSequence1 != null ? PresetSortSequence1.Name : "Preset 1";

        public virtual string? PresetName2 => PresetSortSequence2 != null ? PresetSortSequence2.Name : "Preset 2";

        public virtual string? PresetName3 => PresetSortSequence3 != null ? PresetSortSequence3.Name : "Preset 3";

        public virtual string? PresetName4 => PresetSortSequence4 != null ? PresetSortSequence4.Name : "Preset 4";

        public virtual string? PresetName5 => PresetSortSequence5 != null ? PresetSortSequence5.Name : "Preset 5";

        public virtual string? PresetName6 => PresetSortSequence6 != null ? PresetSortSequence6.Name : "Preset 6";

        public virtual SortSequence? PresetSortSequence1 { get; set; }

        public virtual SortSequence? PresetSortSequence2 { get; set; }

        public virtual SortSequence? PresetSortSequence3 { get; set; }

        public virtual SortSequence? PresetSortSequence4 { get; set; }

        public virtual SortSequence? PresetSortSequence5 { get; set; }

        public virtual SortSequence? PresetSortSequence6 { get; set; }

        public virtual NameMappingVisibleViewModel? SelectedField1
        {
            get => selectedField1;
            set
            {
                selectedField1 = value;
                CheckPresetMatches();
                RaisePropertyChanged("SelectedField1");
            }
        }

        public virtual NameMappingVisibleViewModel? SelectedField2
        {
            get => selectedField2;
            set
            {
                selectedField2 = value;
                CheckPresetMatches();
                RaisePropertyChanged("SelectedField2");
            }
        }

        public virtual NameMappingVisibleViewModel? SelectedField3
        {
            get => selectedField3;
            set
            {
                selectedField3 = value;
                CheckPresetMatches();
                RaisePropertyChanged("SelectedField3");
            }
        }

        /// <summary>
        /// Chooses whether PresetButtonClicked saves (true) or loads (false). The setter re-raises
        /// notifications for the pickers, directions and presets so the bound controls refresh.
        /// </summary>
        public virtual bool SetIsChecked
        {
            get => setIsChecked;
            set
            {
                setIsChecked = value;
                RaisePropertiesChanged("SelectedField1", "SelectedField2", "SelectedField3", "SetIsChecked");
                RaisePropertiesChanged("AscendingDescending1", "AscendingDescending2", "AscendingDescending3", "IsEnabled", "IsValid");
                RaisePropertiesChanged("PresetSortSequence1", "PresetSortSequence2", "PresetSortSequence3", "PresetSortSequence4", "PresetSortSequence5", "PresetSortSequence6", "Name");
            }
        }

        protected IDialogService DialogService_PresetName
        {
            // The dialog service is looked up by the key "PresetSortNameView" on every access.
            get { return GetService<IDialogService>("PresetSortNameView"); }
        }

        /// <summary>
        /// Opens the name dialog prefilled with the preset's current name, or empty when the preset
        /// is null or the button is not "1" to "6". It returns the entered name when Save is chosen
        /// and an empty string otherwise.
        /// </summary>
        public string? GetPresetName(string button)
        {
            PresetSortNameViewModel presetSortNameViewModel = PresetSortNameViewModel.Create();
            switch (button)
            {
                case "1":
                    presetSortNameViewModel.PresetName = PresetSortSequence1?.Name ?? string.Empty;
                    break;
                case "2":
                    presetSortNameViewModel.PresetName = PresetSortSequence2?.Name ?? string.Empty;
                    break;
                case "3":
                    presetSortNameViewModel.PresetName = PresetSortSequence3?.Name ?? string.Empty;
                    break;
                case "4":
                    presetSortNameViewModel.PresetName = PresetSortSequence4?.Name ?? string.Empty;
                    break;
                case "5":
                    presetSortNameViewModel.PresetName = PresetSortSequence5?.Name ?? string.Empty;
                    break;
                case "6":
                    presetSortNameViewModel.PresetName = PresetSortSequence6?.Name ?? string.Empty;
                    break;
            }
            UICommand commandCancel = new UICommand() { Id = MessageBoxResult.Cancel, Caption = "Cancel", IsCancel = true, IsDefault = false };
            // Save's execute action does nothing; its CanExecute is bound to NameIsValid, so the
            // dialog cannot be confirmed with a name the name view model rejects.
            UICommand commandSave = new UICommand() { Caption = "Save", IsCancel = false, IsDefault = true, Command = new DelegateCommand<System.ComponentModel.CancelEventArgs>(x => { }, x => presetSortNameViewModel.NameIsValid) };
            // ShowDialog returns the chosen command, so the comparison with commandSave tells Save
            // apart from Cancel or closing.
            if (DialogService_PresetName.ShowDialog(new[] { commandSave, commandCancel }, $"Enter Preset {button} Name", presetSortNameViewModel) == commandSave)
                return presetSortNameViewModel.PresetName;
            return string.Empty;
        }

        public void PresetButtonClicked(string button)
        {
            if (SetIsChecked)
            {
                var presetNameValue = GetPresetName(button);
                // An empty result means the dialog was cancelled or no name was entered, and then
                // nothing is saved.
                if (!string.IsNullOrEmpty(presetNameValue))
                {
                    SaveSortSequence(button, presetNameValue);
                }
            }
            else
            {
                ActivateLoadedSortSequenceFromButton(button);
                // Raised again after loading so that the pickers and direction controls pick up
                // the applied sequence.
                RaisePropertiesChanged("SelectedField1", "SelectedField2", "SelectedField3");
                RaisePropertiesChanged("AscendingDescending1", "AscendingDescending2", "AscendingDescending3", "IsEnabled");
            }
        }

        /// <summary>
        /// sortSequenceName is the settings key, and presetName becomes the stored Name. The
        /// snapshot is written as JSON and then applied through ActivateLoadedSequence, which maps
        /// its field names back onto FieldList entries.
        /// </summary>
        public void SaveCurrentSortSequence(string sortSequenceName, string presetName = "ActiveSort")
        {
            var sortSequenceToSave = new SortSequence()
            {
                Name = presetName,
                FieldsToShowSelectedIndex = FieldsToShowSelectedItem.Value,
                SortField1 = new SortField()
                {
                    FieldName = SelectedField1?.FieldName ?? "<none>",
                    SortDirection = GetAscendingDescendingForInt(AscendingDescending1)
                },
                SortField2 = new SortField()
                {
                    FieldName = SelectedField2?.FieldName ?? "<none>",
                    SortDirection = GetAscendingDescendingForInt(AscendingDescending2)
                },
                SortField3 = new SortField()
                {
                    FieldName = SelectedField3?.FieldName ?? "<none>",
                    SortDirection = GetAscendingDescendingForInt(AscendingDescending3)
                },
            };
            applicationSettingsService.SetValue(sortSequenceName, JsonConvert.SerializeObject(sortSequenceToSave));
            ActivateLoadedSequence(sortSequenceToSave);
        }

        /// <summary>
        /// Applies a stored sequence to the pickers and the fields-to-show option. When FieldList
        /// or the sequence is null, it only rechecks matches. Missing slots are filled on the
        /// passed object itself, so a preset that had a null slot keeps the filled slot afterwards.
        /// </summary>
        private void ActivateLoadedSequence(SortSequence? sortSequence)
        {
            if (FieldList != null && sortSequence != null)
            {
                sortSequence.SortField1 ??= new() { FieldName = "<none>", SortDirection = SortField.AscendingDescending.Ascending };
                sortSequence.SortField2 ??= new() { FieldName = "<none>", SortDirection = SortField.AscendingDescending.Ascending };
                sortSequence.SortField3 ??= new() { FieldName = "<none>", SortDirection = SortField.AscendingDescending.Ascending };
                SelectedField1 = GetFieldListValueFromFieldName(sortSequence.SortField1.FieldName);
                AscendingDescending1 = GetValueForAscendingDescending(sortSequence.SortField1.SortDirection);
                SelectedField2 = GetFieldListValueFromFieldName(sortSequence.SortField2.FieldName);
                AscendingDescending2 = GetValueForAscendingDescending(sortSequence.SortField2.SortDirection);
                SelectedField3 = GetFieldListValueFromFieldName(sortSequence.SortField3.FieldName);
                AscendingDescending3 = GetValueForAscendingDescending(sortSequence.SortField3.SortDirection);
                if (SelectedField1 != null && string.IsNullOrEmpty(SelectedField1.FieldName))
                {
                    SelectedField1.FieldName = "<none>";
                }
                if (SelectedField2 != null && string.IsNullOrEmpty(SelectedField2.FieldName))
                {
                    SelectedField2.FieldName = "<none>";
                }
                if (SelectedField3 != null && string.IsNullOrEmpty(SelectedField3.FieldName))
                {
                    SelectedField3.FieldName = "<none>";
                }
                // A sequence saved with "Visible Columns" whose chosen field is hidden in this
                // view is switched to "All Columns" (index 1) so that field stays shown. Otherwise
                // the saved index selects the option directly, so it must be 0 or 1.
                if (!CanEditFieldsToShow && sortSequence.FieldsToShowSelectedIndex == 0)
                {
                    FieldsToShowSelectedItem = FieldsToShowList[1];
                }
                else
                {
                    FieldsToShowSelectedItem = FieldsToShowList[sortSequence.FieldsToShowSelectedIndex];
                }
            }
            // Runs even when nothing was applied, so the flags still reflect the current screen.
            CheckPresetMatches();
        }

        /// <summary>
        /// Buttons other than "1" to "6" do nothing.
        /// </summary>
        private void ActivateLoadedSortSequenceFromButton(string button)
        {
            switch (button)
            {
                case "1":
                    ActivateLoadedSequence(PresetSortSequence1);
                    break;
                case "2":
                    ActivateLoadedSequence(PresetSortSequence2);
                    break;
                case "3":
                    ActivateLoadedSequence(PresetSortSequence3);
                    break;
                case "4":
                    ActivateLoadedSequence(PresetSortSequence4);
                    break;
                case "5":
                    ActivateLoadedSequence(PresetSortSequence5);
                    break;
                case "6":
                    ActivateLoadedSequence(PresetSortSequence6);
                    break;
            }
        }

        private void CheckPresetMatches()
        {
            if(!loaded)
            {
                return;
            }
            var currenctSortSequence = new SortSequence()
            {
                FieldsToShowSelectedIndex = FieldsToShowSelectedItem.Value,
                Name = string.Empty,
            };
            if(SelectedField1 != null)
                currenctSortSequence.SortField1 = new SortField() { FieldName = SelectedField1.FieldName, SortDirection = GetAscendingDescendingForInt(AscendingDescending1) };
            if(SelectedField2 != null)
                currenctSortSequence.SortField2 = new SortField() { FieldName = SelectedField2.FieldName, SortDirection = GetAscendingDescendingForInt(AscendingDescending2) };
            if(SelectedField3 != null)
                currenctSortSequence.SortField3 = new SortField() { FieldName = SelectedField3.FieldName, SortDirection = GetAscendingDescendingForInt(AscendingDescending3) };
            MatchesPreset1 = currenctSortSequence.Equals(PresetSortSequence1);
            MatchesPreset2 = currenctSortSequence.Equals(PresetSortSequence2);
            MatchesPreset3 = currenctSortSequence.Equals(PresetSortSequence3);
            MatchesPreset4 = currenctSortSequence.Equals(PresetSortSequence4);
            MatchesPreset5 = currenctSortSequence.Equals(PresetSortSequence5);
            MatchesPreset6 = currenctSortSequence.Equals(PresetSortSequence6);
            MatchesActive = currenctSortSequence.Equals(ActiveSortSequence);
            // The preset labels, Changed and CanEditFieldsToShow are derived values, so they are
            // refreshed together with the flags.
            RaisePropertiesChanged("PresetName1", "PresetName2", "PresetName3", "PresetName4", "PresetName5", "PresetName6");
            RaisePropertiesChanged("Changed", "CanEditFieldsToShow");
        }

        /// <summary>
        /// 0 gives Ascending, and 1 or any other non-zero value gives Descending.
        /// </summary>
        private SortField.AscendingDescending GetAscendingDescendingForInt(int value)
        {
            if (value == 0)
            {
                return SortField.AscendingDescending.Ascending;
            }
            else
            {
                return SortField.AscendingDescending.Descending;
            }
        }

        /// <summary>
        /// Maps each column of the view manager's current column view, through its
        /// MainTableFieldType, to a name mapping, keeping the column's Visible flag. No view, no
        /// columns or any exception gives an empty list.
        /// </summary>
        private async Task<List<NameMappingVisibleViewModel>> GetCurrentViewVisibleFields()
        {
            try
            {
                await Task.Delay(0);
                var columns = viewManagerViewModel.CurrentColumnView?.Columns;
                if (columns != null && columns.Count > 0)
                {
                    return columns.Select(x => NameMappingVisibleViewModel.Create(fieldSettingsService.NameMapping(x.MainTableFieldType), x.Visible)).ToList();
                }
                return [];
            }
            catch (Exception)
            {
                return [];
            }
        }

        private string GetDefaultSortByName(string sortSequenceName)
        {
            SortSequence sortSequence;
            if (sortSequenceName.Equals("ActiveSortSequence", StringComparison.OrdinalIgnoreCase) ||
                sortSequenceName.Equals("PresetSortSequence1", StringComparison.OrdinalIgnoreCase))
            {
                sortSequence = new()
                {
                    Name = "Default",
                    SortField1 = new() { FieldName = "StoreNumber", SortDirection = SortField.AscendingDescending.Ascending },
                    SortField2 = new() { FieldName = "Sku", SortDirection = SortField.AscendingDescending.Ascending },
                    SortField3 = new() { FieldName = "<none>", SortDirection = SortField.AscendingDescending.Ascending },
                };
            }
            else if (sortSequenceName.Equals("PresetSortSequence2", StringComparison.OrdinalIgnoreCase))
            {
                sortSequence = new()
                {
                    Name = "Impact",
                    SortField1 = new() { FieldName = "Impact", SortDirection = SortField.AscendingDescending.Descending },
                    SortField2 = new() { FieldName = "Sku", SortDirection = SortField.AscendingDescending.Ascending },
                    SortField3 = new() { FieldName = "<none>", SortDirection = SortField.AscendingDescending.Ascending },
                };
            }
            else if (sortSequenceName.Equals("PresetSortSequence3", StringComparison.OrdinalIgnoreCase))
            {
                sortSequence = new()
                {
                    Name = "CP-FP Variance",
                    SortField1 = new() { FieldName = "CPFPVar", SortDirection = SortField.AscendingDescending.Descending },
                    SortField2 = new() { FieldName = "Sku", SortDirection = SortField.AscendingDescending.Ascending },
                    SortField3 = new() { FieldName = "<none>", SortDirection = SortField.AscendingDescending.Ascending },
                };
            }
            else
            {
                sortSequence = new()
                {
                    Name = sortSequenceName.Replace("PresetSortSequence", "Preset "),
                    SortField1 = new() { FieldName = "<none>", SortDirection = SortField.AscendingDescending.Ascending },
                    SortField2 = new() { FieldName = "<none>", SortDirection = SortField.AscendingDescending.Ascending },
                    SortField3 = new() { FieldName = "<none>", SortDirection = SortField.AscendingDescending.Ascending },
                };
            }

            if (sortSequence != null)
            {
                var valueToSave = JsonConvert.SerializeObject(sortSequence);
                applicationSettingsService.SetValue(sortSequenceName, valueToSave);
                return valueToSave;
            }
            return string.Empty;
        }

        private NameMappingVisibleViewModel? GetFieldListValueFromFieldName(string fieldName)
        {
            try
            {
                if (FieldList != null)
                {
                    if (!String.IsNullOrEmpty(fieldName) && fieldName != "<none>")
                    {
                        var nameMapping = fieldSettingsService.NameMapping(fieldName);
                        var matchField = FieldList.Where(x => x.FieldName == nameMapping.FieldName).FirstOrDefault();
                        if (matchField != null)
                        {
                            return matchField;
                        }
                    }
                    return FieldList.First();
                }
            }
            catch (Exception)
            {

            }
            return null;
        }

        /// <summary>
        /// The inverse of GetAscendingDescendingForInt: Ascending becomes 0 and Descending becomes
        /// 1.
        /// </summary>
        private int GetValueForAscendingDescending(SortField.AscendingDescending sortDirection)
        {
            if (sortDirection == SortField.AscendingDescending.Ascending)
            {
                return 0;
            }
            else
            {
                return 1;
            }
        }

        /// <summary>
        /// The order matters: FieldList must exist before ActivateLoadedSequence can resolve names,
        /// and all presets are loaded before loaded is set, so the first real comparison sees every
        /// stored sequence. The placeholder goes to index 0 because the name lookups fall back to
        /// First().
        /// </summary>
        public async Task InitializeAsync()
        {
            currentViewFieldList = await GetCurrentViewVisibleFields();
            FieldList = new ObservableCollection<NameMappingVisibleViewModel>(currentViewFieldList);
            FieldList.Insert(0, NameMappingVisibleViewModel.Create(new FieldNameMapping() { DisplayText = "<none>"}, true));
            ActiveSortSequence = await LoadSortSequenceFromGlobalTableAsync("ActiveSortSequence");

            PresetSortSequence1 = await LoadSortSequenceFromGlobalTableAsync("PresetSortSequence1");

            PresetSortSequence2 = await LoadSortSequenceFromGlobalTableAsync("PresetSortSequence2");

            PresetSortSequence3 = await LoadSortSequenceFromGlobalTableAsync("PresetSortSequence3");

            PresetSortSequence4 = await LoadSortSequenceFromGlobalTableAsync("PresetSortSequence4");

            PresetSortSequence5 = await LoadSortSequenceFromGlobalTableAsync("PresetSortSequence5");

            PresetSortSequence6 = await LoadSortSequenceFromGlobalTableAsync("PresetSortSequence6");

            ActivateLoadedSequence(ActiveSortSequence);
            // Set only after the active sequence has been applied, so the setter calls inside it
            // skip matching; matches are then computed once below.
            loaded = true;

            CheckPresetMatches();
        }

        /// <summary>
        /// Rebuilds FieldList from caller-supplied (field type, visible) pairs, skipping empty
        /// types; null input is ignored. Reapplying ActiveSortSequence makes the selections refer
        /// to the new list entries, but it also replaces any unsaved edits on the screen with the
        /// active sequence.
        /// </summary>
        public void RefreshFieldList(IEnumerable<(string fieldType, bool visble)> gridColumns)
        {
            if (gridColumns == null)
            {
                return;
            }
            currentViewFieldList = gridColumns
                .Where(c => !string.IsNullOrEmpty(c.fieldType))
                .Select(c => NameMappingVisibleViewModel.Create(fieldSettingsService.NameMapping(c.fieldType), c.visble))
                .ToList();

            FieldList = new ObservableCollection<NameMappingVisibleViewModel>(currentViewFieldList);
            FieldList.Insert(0, NameMappingVisibleViewModel.Create(new FieldNameMapping() { DisplayText = "<none>" }, true));
            if (ActiveSortSequence != null)
            {
                ActivateLoadedSequence(ActiveSortSequence);
            }
            RaisePropertyChanged("FieldList");
        }

        /// <summary>
        /// Synchronous counterpart of LoadSortSequenceFromGlobalTableAsync, used after saving. An
        /// empty setting is replaced by the written default, and JSON that deserializes to null
        /// yields a new SortSequence.
        /// </summary>
        private SortSequence? LoadSortSequenceFromGlobalTable(string sortSequenceName)
        {
            string jsonSequence = applicationSettingsService.GetValue(sortSequenceName, string.Empty);
            if (string.IsNullOrEmpty(jsonSequence))
            {
                jsonSequence = GetDefaultSortByName(sortSequenceName);
            }
            return JsonConvert.DeserializeObject<SortSequence>(jsonSequence) ?? new SortSequence();
        }

        private async Task<SortSequence?> LoadSortSequenceFromGlobalTableAsync(string sortSequenceName)
        {
            string jsonSequence = await applicationSettingsService.GetValueAsync(sortSequenceName, string.Empty);
            if (string.IsNullOrEmpty(jsonSequence))
            {
                jsonSequence = GetDefaultSortByName(sortSequenceName);
            }
            return JsonConvert.DeserializeObject<SortSequence>(jsonSequence) ?? new SortSequence();
        }

        /// <summary>
        /// Saves under the key "PresetSortSequence" plus the button, so button "4" gives
        /// "PresetSortSequence4". It then reloads that preset from settings so the property holds
        /// what was written, applies it, and leaves set mode.
        /// </summary>
        private void SaveSortSequence(string button, string presetName)
        {
            var sortSequenceName = $"PresetSortSequence{button}";
            SaveCurrentSortSequence(sortSequenceName, presetName);

            switch (button)
            {
                case "1":
                    PresetSortSequence1 = null;
                    PresetSortSequence1 = LoadSortSequenceFromGlobalTable("PresetSortSequence1");
                    break;
                case "2":
                    PresetSortSequence2 = null;
                    PresetSortSequence2 = LoadSortSequenceFromGlobalTable("PresetSortSequence2");
                    break;
                case "3":
                    PresetSortSequence3 = null;
                    PresetSortSequence3 = LoadSortSequenceFromGlobalTable("PresetSortSequence3");
                    break;
                case "4":
                    PresetSortSequence4 = null;
                    PresetSortSequence4 = LoadSortSequenceFromGlobalTable("PresetSortSequence4");
                    break;
                case "5":
                    PresetSortSequence5 = null;
                    PresetSortSequence5 = LoadSortSequenceFromGlobalTable("PresetSortSequence5");
                    break;
                case "6":
                    PresetSortSequence6 = null;
                    PresetSortSequence6 = LoadSortSequenceFromGlobalTable("PresetSortSequence6");
                    break;
            }
            ActivateLoadedSortSequenceFromButton(button);
            // Leaving set mode makes the next button press load a preset again.
            SetIsChecked = false;
            CheckPresetMatches();
        }
    }
    public class FieldsToShowOption
    {
        public int Value { get; set; }
        public string Text { get; set; } = string.Empty;
    }
}
