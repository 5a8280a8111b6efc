using AlveTro.Startup.Services;
using System.Threading.Tasks;

namespace AlveTro.Services
{
    /// <summary>
    /// Abstraction over the runtime database-connection switching pipeline so
    /// View → ViewModel → Service layers don't reach into AlveTro.Startup
    /// directly. The two public steps (UpdateConnectionString, UpdateDbContextConnection)
    /// each own one cohesive piece of the switch.
    ///
    /// Steps must run in order; each expects the previous step to have applied its work.
    /// </summary>
    public interface IDatabaseSwitchService
    {
        /// <summary>
        /// Writes the picked connection string to the on-disk config file (SQLCRMDev5
        /// in the new model) and updates the in-memory ConnectionStrings cache via
        /// BaseFuncHelper.SetCurrentConnectionString.
        /// </summary>
        Task UpdateConnectionStringAsync(DatabaseConnectionResult result);

        /// <summary>
        /// Resets the per-context DbContext singleton cache and stamps the picked
        /// connection string onto each context's options instance — the next
        /// GetInstance() call earns a brand-new connection.
        /// </summary>
        Task UpdateDbContextConnectionAsync(DatabaseConnectionResult result);
    }
}
