namespace AlveTro.ViewModels
{
    /// <summary>
    /// Actions available from the Get Help window.
    /// </summary>
    public enum GetHelpAction
    {
        /// <summary>
        /// No action selected (maintained for backward compatibility).
        /// </summary>
        None,

        /// <summary>
        /// View documentation in the Help System.
        /// </summary>
        Documentation,

        /// <summary>
        /// Start AI Help (automated help).
        /// </summary>
        AutomatedHelp,

        /// <summary>
        /// Start live support.
        /// </summary>
        LiveSupport,

        /// <summary>
        /// Submit an issue.
        /// </summary>
        SubmitIssue,

        /// <summary>
        /// Request follow-up.
        /// </summary>
        RequestFollowUp,

        /// <summary>
        /// Review issue disposition and developer handling.
        /// </summary>
        ReviewIssues
    }
}
