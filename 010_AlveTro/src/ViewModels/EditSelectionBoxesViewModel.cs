/*
 * Backs a dialog that edits selection box views, where each view holds ordered tabs and each tab
 * holds an ordered list of fields taken from the field settings. The view list, the tab list and
 * the current tab's field list are lazily built caches held in nullable fields. Setting a cache to
 * null and raising its property makes the next read rebuild it from the level above, and a rebuild
 * selects the active or first view and the first tab. Field and tab commands edit the current tab
 * or the local tab list and set ChangesMade. SaveCurrentView rebuilds the view from the local tab
 * list, replaces it in the view manager and closes the document. Views marked default are
 * read-only, because every tab and field editing Can method returns false for them.
 */
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Windows.Documents;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Helper;
using AlveTro.Helper.Views;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace AlveTro.ViewModels
{
    [POCOViewModel]
    public class EditSelectionBoxesViewModel : ViewModelBase, IDocumentContent
    {
        #region Services
        private readonly ILogger<EditSelectionBoxesViewModel> logger;
        private readonly ViewManagerViewModel viewManagerViewModel;
        private readonly IGlobalFileConfigService globalFileConfigService;
        private readonly IFieldSettingsService fieldSettingsService;
        /// <summary>
        /// Optional dependency that defaults to null; SaveCurrentView skips the backup call when it
        /// is absent.
        /// </summary>
        private readonly global::AlveTro.Services.IAutoStrategyBackupService? autoStrategyBackupService;
        #endregion Services

        #region Constructor

        public EditSelectionBoxesViewModel(
            ILogger<EditSelectionBoxesViewModel> logger,
            ViewManagerViewModel viewManagerViewModel,
            IGlobalFileConfigService globalFileConfigService,
            IFieldSettingsService fieldSettingsService,
            global::AlveTro.Services.IAutoStrategyBackupService? autoStrategyBackupService = null)
        {
            this.logger = logger;
            this.autoStrategyBackupService = autoStrategyBackupService;
            this.fieldSettingsService = fieldSettingsService;
            this.globalFileConfigService = globalFileConfigService;
            this.viewManagerViewModel = viewManagerViewModel;
            // The field is still null here, so this always assigns it: every mapping except
            // component definitions, sorted by DisplayText so the available list shows in display
            // order.
            this.allFieldList ??= fieldSettingsService.FieldNameMappingList.Where(x => x.MainTableFieldType != MainTableFieldTypeEnum.ComponentDefinition).OrderBy(x => x.DisplayText).ToList();
        }

        #endregion Constructor

        #region Fields (containers for properties)

        /// <summary>
        /// Master list of pickable fields; it is never modified, because UnUsedFields works on a
        /// copy of it.
        /// </summary>
        private readonly List<FieldNameMapping> allFieldList;

        private FieldNameMapping? availableFieldSelected;
        private SelectionBoxView? currentSelectionBoxView;
        private SelectionBoxTab? currentTab;
        private FieldNameMapping? currentTabFieldSelected;
        /// <summary>
        /// A null value in selectionBoxViewList, selectionBoxViewTabList or tabFields marks that
        /// cache as stale, and the matching property getter rebuilds it on its next read.
        /// </summary>
        private ObservableCollection<SelectionBoxView>? selectionBoxViewList;
        private ObservableCollection<SelectionBoxTab>? selectionBoxViewTabList;
        private ObservableCollection<FieldNameMapping>? tabFields;

        #endregion Fields (containers for properties)

        #region Properties
        public virtual ObservableCollection<FieldNameMapping> AvailableFieldList
        {
            // Filter out current field names being used.!!!
            get
            {
                // Builds a new collection on every read, so a binding only sees changes when
                // AvailableFieldList is raised, as the CurrentTab setter and the left/right field
                // moves do.
                return new ObservableCollection<FieldNameMapping>(UnUsedFields());
            }
        }
        public virtual FieldNameMapping? AvailableFieldSelected
        {
            get { return this.availableFieldSelected; }
            set
            {
                this.availableFieldSelected = value;
                this.RaisePropertyChanged(nameof(this.AvailableFieldSelected));
            }
        }
        /// <summary>
        /// Set by every edit and by picking a view other than the active one; CanSaveCurrentView
        /// reads it, and Cancel clears it.
        /// </summary>
        public virtual bool ChangesMade { get; set; }

        public virtual SelectionBoxView? CurrentSelectionBoxView
        {
            get
            {
                // Reading SelectionBoxViewList may already fill this field through the setter, but
                // the lookup below still runs and picks the view whose name matches
                // ActiveSelectionBoxViewName exactly.
                if (this.currentSelectionBoxView == null)
                {
                    //locate View in collection
                    var currentView = this.SelectionBoxViewList.Where(x => x.ViewName == this.viewManagerViewModel.ActiveSelectionBoxViewName).FirstOrDefault();
                    if (currentView != null)
                    {
                        this.currentSelectionBoxView = currentView;
                    }
                    else if (this.SelectionBoxViewList.Count > 0)
                    {
                        // Falls back to the first view and makes it the active one. When the list
                        // is empty, the property stays null.
                        this.currentSelectionBoxView = this.SelectionBoxViewList.First();
                        this.viewManagerViewModel.ActiveSelectionBoxViewName = this.currentSelectionBoxView.ViewName;
                    }
                }
                return this.currentSelectionBoxView;
            }
            set
            {
                this.currentSelectionBoxView = value;
                if (value != null)
                {
                    // The name comparison ignores case. For example, "Main" against an active
                    // "main" does not count as a change.
                    if (!this.viewManagerViewModel.ActiveSelectionBoxViewName.Equals(value.ViewName, StringComparison.OrdinalIgnoreCase))
                    {
                        this.ChangesMade = true;
                    }
                }
                // Drops the tab cache so the next read rebuilds it from the new view's Tabs and
                // reselects that view's first tab.
                this.selectionBoxViewTabList = null;
                this.RaisePropertiesChanged(nameof(this.CurrentSelectionBoxView), nameof(this.SelectionBoxViewTabList), nameof(IsDefaultView));
            }
        }
        public virtual SelectionBoxTab? CurrentTab
        {
            get { return this.currentTab; }
            set
            {
                this.currentTab = value;
                // Clears the field cache so TabFields is rebuilt from the new tab.
                // AvailableFieldList is raised as well because the set of unused fields is
                // recomputed on read.
                this.tabFields = null;
                this.RaisePropertiesChanged(nameof(this.CurrentTab), nameof(this.TabFields), nameof(this.AvailableFieldList));
            }
        }

        public virtual FieldNameMapping? CurrentTabFieldSelected
        {
            get { return this.currentTabFieldSelected; }
            set
            {
                this.currentTabFieldSelected = value;
                this.RaisePropertyChanged(nameof(this.CurrentTabFieldSelected));
            }
        }
        public IDocumentOwner DocumentOwner { get; set; }
        public virtual bool IsBusy { get; set; }
        /// <summary>
        /// True only when a view is selected and that view is flagged default. This is the flag the
        /// edit Can methods test.
        /// </summary>
        public virtual bool IsDefaultView { get { return CurrentSelectionBoxView != null && CurrentSelectionBoxView.IsDefault; } }
        /// <summary>
        /// Resolved from the view model's service container on every access rather than being
        /// stored.
        /// </summary>
        public IMessageBoxService MessageBoxService => this.GetService<IMessageBoxService>();
        public virtual ObservableCollection<SelectionBoxView>? SelectionBoxViewList
        {
            get
            {
                if (this.selectionBoxViewList == null)
                {
                    // Takes a fresh collection over the view manager's views. Adding to it or
                    // removing from it does not change the manager's list.
                    this.selectionBoxViewList = new ObservableCollection<SelectionBoxView>(viewManagerViewModel.SelectionBoxViews);
                    //locate View in collection
                    var currentView = this.selectionBoxViewList.Where(x => x.ViewName == this.viewManagerViewModel.ActiveSelectionBoxViewName).FirstOrDefault();
                    if (currentView != null)
                    {
                        // Goes through the setter, which also drops the tab cache. Because the
                        // names match here, ChangesMade is not touched.
                        this.CurrentSelectionBoxView = currentView;
                    }
                    else if (SelectionBoxViewList.Count > 0)
                    {
                        // The setter runs before the active name is updated below. ChangesMade is
                        // therefore set unless the first view's name equals the old active name
                        // ignoring case.
                        var firstView = this.selectionBoxViewList.First();
                        this.CurrentSelectionBoxView = firstView;
                        this.viewManagerViewModel.ActiveSelectionBoxViewName = firstView.ViewName;
                    }
                }
                return this.selectionBoxViewList;
            }
            set
            {
                this.selectionBoxViewList = value;
                RaisePropertyChanged(nameof(SelectionBoxViewList));
            }
        }
        public virtual ObservableCollection<SelectionBoxTab>? SelectionBoxViewTabList
        {
            get
            {
                if (this.selectionBoxViewTabList == null)
                {

                    if (CurrentSelectionBoxView != null && CurrentSelectionBoxView.Tabs != null)
                    {
                        // Copies the view's tab references into a local collection. Reordering
                        // this collection leaves the view's Tabs list in its old order.
                        this.selectionBoxViewTabList = new ObservableCollection<SelectionBoxTab>(CurrentSelectionBoxView.Tabs);
                        if (this.selectionBoxViewTabList.Count > 0)
                        {
                            // Goes through the CurrentTab setter, so the field cache is cleared
                            // and rebuilt for this first tab.
                            this.CurrentTab = this.selectionBoxViewTabList.First();
                        }
                    }
                    else
                    {
                        // An empty list when there is no view or the view has no Tabs, which lets
                        // callers iterate without a null check.
                        this.selectionBoxViewTabList = new ObservableCollection<SelectionBoxTab>();
                    }
                }

                return this.selectionBoxViewTabList;
            }
            set
            {
                this.selectionBoxViewTabList = value;
                RaisePropertyChanged("TabList");
            }
        }
        public virtual ObservableCollection<FieldNameMapping>? TabFields
        {
            get
            {
                if (this.tabFields == null)
                {
                    this.tabFields = new ObservableCollection<FieldNameMapping>();
                    if (CurrentTab != null && CurrentTab.SelectionBoxTabFields != null)
                    {
                        foreach (var @field in CurrentTab.SelectionBoxTabFields)
                        {
                            // Resolves each stored field enum to its display mapping through the
                            // field settings service, keeping the tab's field order.
                            var nameMapping = this.fieldSettingsService.NameMapping(@field.MainTableFieldEnum);
                            this.tabFields.Add(nameMapping);
                        }
                    }
                }
                return this.tabFields;
            }
            set
            {
                this.tabFields = value;
                RaisePropertyChanged(nameof(TabFields));
            }
        }

        public object Title => "Edit Selection Boxes";
        /// <summary>
        /// Looks up the dialog service registered under the key "TextInputView" on each access.
        /// </summary>
        protected IDialogService? DialogService_TextInputView { get { return this.GetService<IDialogService>("TextInputView"); } }
        #endregion Properties

        #region Commands

        public void AddCurrentTab()
        {

            var promptText = "Tab Name";

            // The prompt takes 3 to 25 letters, digits, spaces, underscores or hyphens, as given
            // by the "RegEx" rule passed to the input view model.
            var tiv = TextInputViewModel.Create($"New {promptText}", $"enter {promptText.ToLower()}", "RegEx", @"[0-9a-zA-Z _-]{3,25}");

            // The Save command does nothing and is always executable, so clicking it only closes
            // the dialog; the entered text is read from tiv afterwards.
            var saveCommand = new UICommand()
            {
                Caption = "Save",
                IsCancel = false,
                IsDefault = true,
                Command = new DelegateCommand<CancelEventArgs>(
                    x => { },
                    x => true
                )
            };

            var cancelCommand = new UICommand()
            {
                Id = System.Windows.MessageBoxResult.Cancel,
                Caption = "Cancel",
                IsCancel = true,
                IsDefault = false
            };

            var saveResult = this.DialogService_TextInputView.ShowDialog(
                new[] { saveCommand, cancelCommand },
                $"Enter {promptText}",
                viewModel: tiv
            );

            // A cancel is detected by reference equality with cancelCommand. Empty text is treated
            // the same way and adds nothing.
            if (saveResult == cancelCommand || string.IsNullOrEmpty(tiv.TextValue))
            {
                return;
            }

            var nameToUse = tiv.TextValue;

            // Tab names must be unique within the view, compared without regard to case against
            // the local tab list.
            var nameExists = this.SelectionBoxViewTabList.Where(x => x.TabName.Equals(nameToUse, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            if (nameExists != null)
            {
                MessageBoxService.ShowMessage("A Tab with that name already exists.  Try again!", "Invalid Tab Name", MessageButton.OK, MessageIcon.Warning);
                return;
            }
            var newTab = new SelectionBoxTab
            {
                TabName = nameToUse,
                SelectionBoxTabFields = new List<MainTableField>(),
                Fields = new List<string>()
            };

            // Copies the local tab list back into the view before appending, so any reordering
            // from MoveCurrentTabUp or MoveCurrentTabDown is kept.
            this.CurrentSelectionBoxView.Tabs = this.SelectionBoxViewTabList.ToList();
            this.CurrentSelectionBoxView.Tabs.Add(newTab);
            this.selectionBoxViewTabList = null;
            this.RaisePropertyChanged(nameof(SelectionBoxViewTabList));
            // Assigned after the tab list is invalidated, because a rebuild selects the first tab;
            // setting it last leaves the new tab selected.
            this.CurrentTab = newTab;
            this.ChangesMade = true;
        }
        public virtual bool CanAddCurrentTab()
        {
            // Adding tabs is blocked on default views. CopyCurrentView gives an editable copy
            // instead.
            return !IsDefaultView;
        }
        public void Cancel()
        {
            this.ChangesMade = false;
            // Closes with the force flag set, and nothing is written back to the view manager.
            this.DocumentOwner.Close(this, true);
        }
        public virtual bool CanDeleteCurrentTab()
        {
            return !IsDefaultView && CurrentTab != null;
        }
        public bool CanDeleteCurrentView()
        {
            return CurrentSelectionBoxView != null && !CurrentSelectionBoxView.IsDefault;
        }
        public bool CanMoveCurrentFieldDown()
        {
            // Only a selected field that is not in the last position can move down. The Up variant
            // below tests for position 0 instead.
            return CurrentTabFieldSelected != null && !IsDefaultView && TabFields.IndexOf((FieldNameMapping)CurrentTabFieldSelected) != TabFields.Count - 1;

        }
        public bool CanMoveCurrentFieldLeft()
        {
            return !IsDefaultView && AvailableFieldSelected != null && CurrentTab != null;

        }
        public bool CanMoveCurrentFieldRight()
        {
            return !IsDefaultView && CurrentTabFieldSelected != null && CurrentTab != null;

        }

        public bool CanMoveCurrentFieldUp()
        {
            return CurrentTabFieldSelected != null && !IsDefaultView && TabFields.IndexOf((FieldNameMapping)CurrentTabFieldSelected) != 0;
        }

        public bool CanMoveCurrentTabDown()
        {
            return CurrentTab != null && !IsDefaultView && SelectionBoxViewTabList.IndexOf(CurrentTab) != SelectionBoxViewTabList.Count - 1;
        }

        public bool CanMoveCurrentTabUp()
        {
            return CurrentTab != null && !IsDefaultView && SelectionBoxViewTabList.IndexOf(CurrentTab) != 0;
        }
        public bool CanSaveCurrentView()
        {
            // A default view can still be saved once ChangesMade is set. In that case
            // SaveCurrentView only stores it as the active view name.
            return ChangesMade || !IsDefaultView;
        }
        public void CopyCurrentView()
        {
            var promptText = "View Name";

            var tiv = TextInputViewModel.Create($"New {promptText}", $"enter {promptText.ToLower()}", "RegEx", @"[0-9a-zA-Z _-]{3,25}");

            var saveCommand = new UICommand()
            {
                Caption = "Save",
                IsCancel = false,
                IsDefault = true,
                Command = new DelegateCommand<CancelEventArgs>(
                        x => { },
                        x => true
                    )
            };

            var cancelCommand = new UICommand()
            {
                Id = System.Windows.MessageBoxResult.Cancel,
                Caption = "Cancel",
                IsCancel = true,
                IsDefault = false
            };

            var saveResult = this.DialogService_TextInputView.ShowDialog(
                new[] { saveCommand, cancelCommand },
                $"Enter {promptText}",
                viewModel: tiv
            );

            if (saveResult == cancelCommand || string.IsNullOrEmpty(tiv.TextValue))
            {
                return;
            }

            var nameToUse = tiv.TextValue;

            // The duplicate check looks at the stored configuration entry for that view name
            // rather than at the in-memory view list.
            var tmpView = this.globalFileConfigService.GetValue<string>("VIEWMANAGER", "SELECTIONBOXVIEW", nameToUse);
            if (!string.IsNullOrEmpty(tmpView))
            {
                MessageBoxService.ShowMessage("A View with that name already exists.  Try again!", "Invalid View Name", MessageButton.OK, MessageIcon.Warning);
                return;
            }

            // A JSON round trip gives a deep copy, so the new view shares no tab or field lists
            // with the source view. It also works when the source is a default view.
            var newView = JsonConvert.DeserializeObject<SelectionBoxView>(JsonConvert.SerializeObject(CurrentSelectionBoxView));
            newView.ViewName = nameToUse;
            newView.IsDefault = false;

            // Hands the copy to the view manager and drops the local view cache. The next read of
            // SelectionBoxViewList rebuilds from the manager's views.
            this.viewManagerViewModel.CurrentSelectionBoxView = newView;
            this.selectionBoxViewList = null;
            this.RaisePropertiesChanged(nameof(SelectionBoxViewList));

        }
        public void DeleteCurrentTab()
        {
            try
            {
                // A tab can only be deleted once every field has been moved back to the available
                // list.
                if (this.TabFields != null && this.TabFields.Count > 0)
                {
                    MessageBoxService.ShowMessage("Unable to Remove Tab until ALL Fields are removed!", "Delete Tab", MessageButton.OK, MessageIcon.Warning);
                    return;
                }
                // Writes the local order back first. Remove then finds CurrentTab by reference,
                // which works because both lists hold the same tab objects.
                this.CurrentSelectionBoxView.Tabs = this.SelectionBoxViewTabList.ToList();
                this.CurrentSelectionBoxView.Tabs.Remove(this.CurrentTab);
                // Clears the selection before invalidating the tab list, so the rebuild selects
                // the first remaining tab.
                this.CurrentTab = null;
                this.selectionBoxViewTabList = null;
                this.RaisePropertyChanged(nameof(SelectionBoxViewTabList));
                this.ChangesMade = true;

            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"{ex.Message}");
            }
        }
        public void DeleteCurrentView()
        {
            try
            {
                // Checked again here so that a direct call cannot remove a default view.
                if (this.CanDeleteCurrentView())
                {
                    this.viewManagerViewModel.DeleteSelectionBoxView(this.CurrentSelectionBoxView.ViewName);
                    // Setting null skips the name comparison in the setter. Together with the
                    // cleared list, the next read reselects the active view or the first one left.
                    this.CurrentSelectionBoxView = null;
                    this.selectionBoxViewList = null;
                    this.ChangesMade = true;
                    this.RaisePropertyChanged(nameof(SelectionBoxViewList));
                    this.RaisePropertyChanged(nameof(CurrentSelectionBoxView));
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"{ex.Message}");
            }
        }
        public void MoveCurrentFieldDown()
        {
            try
            {
                if (CurrentTabFieldSelected != null)
                {
                    // When the field is already last, nothing moves, but the tab's stored fields
                    // are still rewritten from TabFields below.
                    if (TabFields.IndexOf((FieldNameMapping)CurrentTabFieldSelected) != TabFields.Count - 1)
                    {
                        var currentFieldSelectionBoxViewPosition = TabFields.IndexOf((FieldNameMapping)CurrentTabFieldSelected);
                        // Example: with fields [A, B, C] and A selected at index 0, Move(0, 1)
                        // gives [B, A, C], and the tab's SelectionBoxTabFields is rebuilt in that
                        // order.
                        TabFields.Move(currentFieldSelectionBoxViewPosition, currentFieldSelectionBoxViewPosition + 1);
                        this.ChangesMade = true;
                    }
                    CurrentTab.SelectionBoxTabFields = GetTabFields(TabFields);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"{ex.Message}");
            }
        }
        public void MoveCurrentFieldLeft()
        {
            try
            {
                // "Left" adds the selected available field to the current tab. A null selection or
                // a null tab throws, and the exception is logged by the catch block below.
                var mtf = new MainTableField { MainTableFieldEnum = AvailableFieldSelected.MainTableFieldType };
                CurrentTab.AddSelectionBoxTabField(mtf);
                // Invalidates the field cache so the TabFields read below rebuilds it from the
                // tab, and the available list drops the added field.
                this.tabFields = null;
                this.RaisePropertiesChanged(nameof(TabFields), nameof(this.AvailableFieldList));

                this.ChangesMade = true;
                CurrentTab.SelectionBoxTabFields = GetTabFields(TabFields);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"{ex.Message}");
            }
        }
        public void MoveCurrentFieldRight()
        {
            try
            {
                // "Right" removes the selected field from the current tab, returning it to the
                // available list after the refresh below.
                var mtf = new MainTableField { MainTableFieldEnum = CurrentTabFieldSelected.MainTableFieldType };
                CurrentTab.RemoveSelectionBoxTabField(mtf);
                this.tabFields = null;
                this.RaisePropertiesChanged(nameof(TabFields), nameof(this.AvailableFieldList));


                this.ChangesMade = true;
                CurrentTab.SelectionBoxTabFields = GetTabFields(TabFields);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"{ex.Message}");
            }
        }
        public void MoveCurrentFieldUp()
        {
            try
            {
                if (CurrentTabFieldSelected != null)
                {
                    if (TabFields.IndexOf((FieldNameMapping)CurrentTabFieldSelected) != 0)
                    {
                        var currentFieldSelectionBoxViewPosition = TabFields.IndexOf((FieldNameMapping)CurrentTabFieldSelected);
                        // Example: with fields [A, B, C] and C selected at index 2, Move(2, 1)
                        // gives [A, C, B].
                        TabFields.Move(currentFieldSelectionBoxViewPosition, currentFieldSelectionBoxViewPosition - 1);
                        this.ChangesMade = true;
                    }
                    CurrentTab.SelectionBoxTabFields = GetTabFields(TabFields);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"{ex.Message}");
            }
        }
        public void MoveCurrentTabDown()
        {
            try
            {
                if (CurrentTab != null && SelectionBoxViewTabList.IndexOf(CurrentTab) != SelectionBoxViewTabList.Count - 1)
                {
                    var currentTabPosition = SelectionBoxViewTabList.IndexOf(CurrentTab);
                    // Only the local tab list is reordered here. The view's Tabs keep their old
                    // order until a tab is added or deleted, or SaveCurrentView renumbers from this list.
                    SelectionBoxViewTabList.Move(currentTabPosition, currentTabPosition + 1);
                    this.ChangesMade = true;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"{ex.Message}");
            }
        }
        public void MoveCurrentTabUp()
        {
            try
            {
                if (CurrentTab != null && SelectionBoxViewTabList.IndexOf(CurrentTab) != 0)
                {
                    var currentTabPosition = SelectionBoxViewTabList.IndexOf(CurrentTab);
                    // Example: with tabs [X, Y, Z] and Z selected at index 2, Move(2, 1) gives [X,
                    // Z, Y], but only in the local list.
                    SelectionBoxViewTabList.Move(currentTabPosition, currentTabPosition - 1);
                    this.ChangesMade = true;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"{ex.Message}");
            }
        }
        /// <summary>
        /// Leaves e.Cancel untouched, so closing is never blocked here.
        /// </summary>
        public void OnClose(CancelEventArgs e)
        {
        }
        public void OnDestroy()
        {
        }
        public void SaveCurrentView()
        {
            try
            {
                if (!this.IsDefaultView)
                {

                    // Only non-default views are rebuilt. A default view goes straight to the
                    // active name update below.
                    var newSelectionBoxView = new SelectionBoxView()
                    {
                        IsDefault = false,
                        Tabs = new List<SelectionBoxTab>(),
                        ViewName = this.CurrentSelectionBoxView.ViewName,
                        Visible = true
                    };

                    // VisibleIndex numbers tabs from 1 in local list order. Example: [X, Z, Y]
                    // becomes X=1, Z=2, Y=3.
                    var tabIndex = 1;
                    foreach (var viewTab in this.SelectionBoxViewTabList)
                    {
                        var selectionBoxTab = new SelectionBoxTab
                        {
                            TabName = viewTab.TabName,
                            VisibleIndex = tabIndex,
                            SelectionBoxTabFields = new List<MainTableField>()
                        };
                        // A tab with no field list is saved with an empty one. The field objects
                        // themselves are reused, not copied.
                        foreach (var viewField in viewTab.SelectionBoxTabFields ?? new List<MainTableField>())
                        {
                            selectionBoxTab.SelectionBoxTabFields.Add(viewField);
                        }
                        newSelectionBoxView.Tabs.Add(selectionBoxTab);
                        tabIndex++;
                    }


                    // Any existing view with the same name, ignoring case, is removed before the
                    // new one is appended, so the saved view ends up last in the manager's list.
                    var test = this.viewManagerViewModel.SelectionBoxViews.Where(x => x.ViewName.Equals(newSelectionBoxView.ViewName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                    if (test != null)
                    {
                        this.viewManagerViewModel.SelectionBoxViews.Remove(test);
                    }
                    this.viewManagerViewModel.SelectionBoxViews.Add(newSelectionBoxView);
                    this.viewManagerViewModel.CurrentSelectionBoxView = newSelectionBoxView;
                }
                // Runs for default views too, which is how choosing a default view is saved.
                this.viewManagerViewModel.ActiveSelectionBoxViewName = this.CurrentSelectionBoxView.ViewName;
                this.selectionBoxViewList = null;
                // The backup call runs only when the optional service was supplied.
                this.autoStrategyBackupService?.TriggerBackup("selection-box");
                // Close the Window
                this.DocumentOwner.Close(this, true);
            }
            catch (Exception ex)
            {
                // If any step fails, the error is logged and the window stays open with its
                // unsaved state.
                logger.LogError(ex, $"{ex.Message}");
            }
        }
        private List<MainTableField> GetTabFields(ObservableCollection<FieldNameMapping> tabFields)
        {
            // Turns the display mappings back into stored fields through each mapping's FieldName.
            // A null or empty input gives an empty list.
            if (tabFields != null && tabFields.Count > 0)
            {
                return tabFields.Select(x => new MainTableField(x.FieldName)).ToList();
            }

            return new List<MainTableField>();
        }
        private List<FieldNameMapping> UnUsedFields()
        {
            // Works on a copy of the master list and removes every field used on any tab of the
            // current view, not only the current tab. Example: with fields [A, B, C, D], where one
            // tab uses A and another uses C, the result is [B, D].
            var computedAllFields = this.allFieldList.ToList();
            if (this.SelectionBoxViewTabList != null)
            {
                foreach (var tab in this.SelectionBoxViewTabList)
                {
                    if (tab.SelectionBoxTabFields != null)
                    {
                        foreach (var field in tab.SelectionBoxTabFields)
                        {
                            var fieldMapping = fieldSettingsService.NameMapping(field.MainTableFieldEnum);
                            // The match goes through FieldNameMapping equality between
                            // NameMapping's result and the entries of allFieldList, so a field
                            // only drops out when the two compare equal.
                            if (computedAllFields.Contains(fieldMapping))
                            {
                                computedAllFields.Remove(fieldMapping);
                            }
                        }
                    }
                }
            }
            return computedAllFields;
        }
        #endregion Commands
    }
}
