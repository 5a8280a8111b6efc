using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Common.Models.DTO;
using System.Collections.ObjectModel;
using System.Linq;

namespace AlveTro.ViewModels
{
    /// <summary>
    /// The View Model for Selecting an Issue from the Open Items Option
    /// </summary>
    [POCOViewModel]
    public class SelectIssueToConfirmViewModel
    {
        #region Constructor

        public SelectIssueToConfirmViewModel()
        {
            Issues = new ObservableCollection<OpenIssueOption>();
        }

        #endregion Constructor

        #region Properties

        /// <summary>
        /// Resolved through the POCO service container, so this class must be created through the
        /// DevExpress view model source for services to be found.
        /// </summary>
        protected virtual ICurrentWindowService CurrentWindowService => this.GetService<ICurrentWindowService>();

        /// <summary>
        /// Gets the issues available in the selection list.
        /// </summary>
        public ObservableCollection<OpenIssueOption> Issues { get; }

        /// <summary>
        /// Gets or sets the currently selected issue option.
        /// </summary>
        public virtual OpenIssueOption? SelectedIssue { get; set; }

        /// <summary>
        /// Gets a value indicating whether an issue has been selected.
        /// </summary>
        public bool HasSelection => SelectedIssue != null;

        /// <summary>
        /// Gets the issue chosen by the user.
        /// </summary>
        public OpenIssueOption? ChosenIssue { get; private set; }

        #endregion Properties

        #region Command Handlers

        /// <summary>
        /// Determines whether the select command can execute.
        /// </summary>
        public bool CanSelectIssue() => SelectedIssue != null;

        /// <summary>
        /// Handles the select command.
        /// </summary>
        [Command]
        public void SelectIssue()
        {
            // ChosenIssue stays null unless a selection is confirmed, so the caller reads null as
            // cancel.
            ChosenIssue = SelectedIssue;
            CurrentWindowService.Close();
        }

        /// <summary>
        /// Handles the cancel command.
        /// </summary>
        [Command]
        public void Cancel()
        {
            ChosenIssue = null;
            CurrentWindowService.Close();
        }

        #endregion Command Handlers
    }
}
