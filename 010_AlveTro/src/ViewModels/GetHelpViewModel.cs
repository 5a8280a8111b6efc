/*
 * Lets the user pick one help route and then closes its own window, leaving the choice in
 * SelectedAction for whoever opened it to read. Each [Command] method passes its GetHelpAction
 * value to SelectAction. Automated help is enabled only when the AutomatedHelpAvailable setting is
 * true, with false passed as the default, and reviewing issues only when HasAnyIssues is set.
 * HasOpenIssues switches the review label between open and prior issues.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Common.Enums;
using AlveTro.Common.Services;

namespace AlveTro.ViewModels
{
    [POCOViewModel]
    public class GetHelpViewModel
    {
        private readonly IApplicationSettingsService applicationSettingsService;

        public GetHelpViewModel(IApplicationSettingsService applicationSettingsService)
        {
            this.applicationSettingsService = applicationSettingsService;
        }

        /// <summary>
        /// Only SelectAction writes this, so it keeps the enum's default value if the window closes
        /// without a choice.
        /// </summary>
        public GetHelpAction SelectedAction { get; private set; }

        public virtual bool HasOpenIssues { get; set; }

        public virtual bool HasAnyIssues { get; set; }

        public string ReviewIssuesLabel => HasOpenIssues ? "Review Open Issues" : "Review Prior Issues";

        /// <summary>
        /// Read from the settings service on every access, not cached.
        /// </summary>
        public bool IsAutomatedHelpAvailable =>
            applicationSettingsService.GetValue(ApplicationSettingKey.AutomatedHelpAvailable, false);

        [Command]
        public void SelectDocumentation()
        {
            SelectAction(GetHelpAction.Documentation);
        }

        [Command]
        public void SelectAutomatedHelp()
        {
            SelectAction(GetHelpAction.AutomatedHelp);
        }

        [Command]
        public void SelectLiveSupport()
        {
            SelectAction(GetHelpAction.LiveSupport);
        }

        [Command]
        public void SelectSubmitIssue()
        {
            SelectAction(GetHelpAction.SubmitIssue);
        }

        [Command]
        public void SelectRequestFollowUp()
        {
            SelectAction(GetHelpAction.RequestFollowUp);
        }

        [Command]
        public void SelectReviewIssues()
        {
            SelectAction(GetHelpAction.ReviewIssues);
        }

        /// <summary>
        /// The POCO command generator pairs this with SelectAutomatedHelp by name, so it acts as
        /// that command's CanExecute.
        /// </summary>
        public bool CanSelectAutomatedHelp()
        {
            return IsAutomatedHelpAvailable;
        }

        public bool CanSelectReviewIssues()
        {
            return HasAnyIssues;
        }

        private void SelectAction(GetHelpAction action)
        {
            SelectedAction = action;
            // When no ICurrentWindowService is attached, the action is still recorded but no
            // window is closed.
            this.GetService<ICurrentWindowService>()?.Close();
        }
    }
}
