namespace AlveTro.ViewModels
{
    /// <summary>
    /// Window result for UpdateProblemWindow. InitialLaunchScreen's major,
    /// likely-load-bearing updater actions (RepairInstall for an install/run
    /// failure) are window results rather than metadata fields on update.json -
    /// an "execute this script" field would be silently wrong if the JSON file
    /// is ever served incorrectly (business logic 1.7.38.6).
    /// </summary>
    public enum UpdateProblemResult
    {
        /// <summary>
        /// Dismissed means the user closed the window without choosing an action.
        /// </summary>
        Dismissed,
        RepairInstall,
        ContactSupport
    }
}
