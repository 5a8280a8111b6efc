using System;
using System.Threading.Tasks;

namespace AlveTro.Services
{
    /// <summary>
    /// Performs a one-time per-session check of whether the configured store number still exists in
    /// the store table. Holds the findings; view models subscribe to <see cref="StateChanged"/>.
    /// </summary>
    public interface IStoreIdentityHealthService
    {
        /// <summary>
        /// Null until the session check has produced a finding.
        /// </summary>
        ClosedStoreFinding? Finding { get; }

        bool IsConfiguredStoreClosed { get; }

        /// <summary>
        /// True only when a replacement store is known for the closed configured store.
        /// </summary>
        bool CanMoveToReplacement { get; }

        string Tooltip { get; }

        event EventHandler? StateChanged;

        /// <summary>
        /// Re-runs the session check after a previous attempt could not reach the database.
        /// </summary>
        System.Threading.Tasks.Task RecheckAsync();

        /// <summary>
        /// Returns whether the user acted in the dialog.
        /// </summary>
        Task<bool> ShowDialogAsync();
    }
}
