/*
 * Dialog model for naming a saved selection, either updating the loaded one or saving a new one.
 * Initialize must run first. It chooses update or new mode, makes sure an active strategy name
 * exists, and loads the names already saved for that strategy from the database. Validation
 * happens in the SelectionNameIsValid getter. That getter also sets ErrorMessage, which in turn
 * sets ShowErrorMessage. UpdateNewSelectedIndex drives the mode: 0 means Update and 1 means Save
 * with an editable name.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.POCO;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using AlveTro.Services;

namespace AlveTro.ViewModels
{
    [POCOViewModel]
    public class SaveSelectionNameViewModel : ViewModelBase
    {
        #region Constructor

        public SaveSelectionNameViewModel(ILogger<SaveSelectionNameViewModel> logger, DatabaseService databaseService,
            IGlobalFileConfigService globalFileConfigService)
        {
            this.databaseService = databaseService;
            this.globalFileConfigService = globalFileConfigService;
        }

        #endregion Constructor

        #region Initialization
        /// <summary>
        /// With no loaded name, the update/new choice is hidden and new mode (index 1) is forced.
        /// With a loaded name, the name is prefilled and update mode (index 0) is chosen.
        /// </summary>
        public void Initialize(string loadedSavedSelectionName)
        {
            LoadedSavedSelectionName = loadedSavedSelectionName;

            if (string.IsNullOrEmpty(loadedSavedSelectionName))
            {
                ShowUpdateNew = false;
                UpdateNewSelectedIndex = 1;
            }
            else
            {
                SelectionName = LoadedSavedSelectionName;
                UpdateNewSelectedIndex = 0;
                ShowUpdateNew = true;
            }

            string activeStrategyName = globalFileConfigService.ActiveStrategyName;

            // With no active strategy, the name becomes "DEFAULT", is written back to the config
            // service, and ReloadStrategy is set for the caller to read.
            if (string.IsNullOrEmpty(activeStrategyName))
            {
                activeStrategyName = "DEFAULT";
                globalFileConfigService.ActiveStrategyName = activeStrategyName;
                ReloadStrategy = true;
            }

            StrategyName = activeStrategyName;

            // Reads the GlobalFileConfig rows in section STRATEGIES whose Name is the strategy
            // name. StrategyName is passed as a query parameter.
            var results = databaseService.Find<GlobalFileConfig>(x => x
                .Where($"Section='STRATEGIES' AND Name=@StrategyName ")
                .WithParameters(new { StrategyName = StrategyName }))
                .ToList();

            if (results != null && results.Count > 0)
            {
                // The rows' Key values are the saved selection names for the strategy. They are
                // sorted and then made distinct.
                existingStrategyNames = results.Select(x => x.Key).OrderBy(x => x).Distinct().ToList();
            }
            else
            {
                existingStrategyNames = new List<string>();
            }
        }
        #endregion Initialization

        #region Properties

        /// <summary>
        /// The name box can be edited only in new mode (index 1).
        /// </summary>
        public virtual bool AllowEditSelectionName => UpdateNewSelectedIndex == 1;

        public bool CreateNew => !UpdateExisting;

        /// <summary>
        /// Each set also switches ShowErrorMessage: an empty message hides it and any other text
        /// shows it.
        /// </summary>
        public virtual string ErrorMessage
        {
            get { return errorMessage; }
            set
            {
                errorMessage = value;

                if (string.IsNullOrEmpty(errorMessage))
                {
                    ShowErrorMessage = false;
                }
                else
                {
                    ShowErrorMessage = true;
                }

                RaisePropertyChanged("ErrorMessage");
            }
        }

        public virtual bool ReloadStrategy { get; set; }

        public virtual string SelectionName
        {
            get { return selectionName; }
            set
            {
                selectionName = value;
                // Also raises SelectionNameIsValid so bound validation runs again after every
                // edit.
                RaisePropertiesChanged("SelectionName", "SelectionNameIsValid");
            }
        }

        /// <summary>
        /// An empty name is invalid with no message. Keeping the loaded name in update mode is
        /// valid, ignoring case. Any other name is valid only if no saved name matches it, ignoring
        /// case. For example, with "Weekly" saved, typing "weekly" in new mode sets the error and
        /// returns false.
        /// </summary>
        public virtual bool SelectionNameIsValid
        {
            get
            {
                if (!string.IsNullOrEmpty(SelectionName))
                {
                    if (string.IsNullOrEmpty(LoadedSavedSelectionName))
                    {
                        // Replaces a null loaded name with empty before the comparison below.
                        LoadedSavedSelectionName = string.Empty;
                    }

                    if (selectionName.Equals(LoadedSavedSelectionName, StringComparison.CurrentCultureIgnoreCase) &&
                        UpdateNewSelectedIndex == 0)
                    {
                        // it's fine, they are the same, we are updating
                        ErrorMessage = string.Empty;
                        return true;
                    }

                    var stratName = existingStrategyNames
                        .Where(x => x.Equals(SelectionName, StringComparison.CurrentCultureIgnoreCase))
                        .FirstOrDefault();

                    if (stratName == null)
                    {
                        ErrorMessage = string.Empty;
                        return true;
                    }

                    ErrorMessage = "A saved selection already exists with that name!";
                }

                return false;
            }
        }

        public virtual bool ShowErrorMessage { get; set; }

        public virtual bool ShowUpdateNew { get; set; }

        public bool UpdateExisting { get; set; }

        /// <summary>
        /// Index 0 labels the button "Update" and any other value labels it "Save". Every set
        /// raises the dependent properties, including validity.
        /// </summary>
        public virtual int UpdateNewSelectedIndex
        {
            get { return updateNewSelectedIndex; }
            set
            {
                updateNewSelectedIndex = value;

                if (updateNewSelectedIndex == 0)
                {
                    SaveUpdateButtonText = "Update";
                }
                else
                {
                    SaveUpdateButtonText = "Save";
                }
                RaisePropertiesChanged("UpdateNewSelectedIndex", "AllowEditSelectionName", "SaveUpdateButtonText", "SelectionNameIsValid");
            }
        }

        public virtual string LoadedSavedSelectionName { get; set; } = string.Empty;

        public virtual string SaveUpdateButtonText { get; set; } = string.Empty;

        public virtual string StrategyName { get; set; } = string.Empty;
        #endregion Properties

        #region Private Variables

        private int updateNewSelectedIndex;
        private string errorMessage = string.Empty;
        #endregion Private Variables

        /// <summary>
        /// Filled by Initialize. Before that it is empty, so every non-empty name counts as free.
        /// </summary>
        private List<string> existingStrategyNames = new List<string>();
        private string selectionName = string.Empty;

        #region Services
        private readonly IGlobalFileConfigService globalFileConfigService;
        private readonly DatabaseService databaseService;
        #endregion Services
    }
}
