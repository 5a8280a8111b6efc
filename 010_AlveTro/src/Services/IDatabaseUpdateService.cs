using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlveTro.Services
{
    public interface IDatabaseUpdateService
    {
        /// <summary>
        /// Database maintenance steps that each run as their own task.
        /// </summary>
        Task DropTablesFromOtherPOSs();

        Task CleanMMVendorData();

        Task ConfirmSkuAndGroupStrategyExist();

        Task UpdateSqlFunctionsAsync();

        /// <summary>
        /// Synchronizes the SYBEFEN zones.
        /// </summary>
        /// <param name="ShowSplashScreen">Displays the startup splash screen while syncing.</param>
        /// <param name="SetSplashScreenState">Updates the splash screen state text.</param>
        /// <param name="SetSplashScreenProgress">Updates the splash screen progress bar.</param>
        /// <param name="apiClientService">Sends the administrative API request.</param>
        Task<List<string>?> SyncSybefenGetZones(System.Action? ShowSplashScreen, System.Action<object?>? SetSplashScreenState, System.Action<AlveTro.Common.SetSplashScreenProgressEventArgs?>? SetSplashScreenProgress, IApiClientService apiClientService);

        /// <summary>
        /// Updates the Pridania POS store mappings using values stored in the AlveTro database.
        /// </summary>
        Task UpdatePridaniasPOSStoresAsync();

        /// <summary>
        /// Removes settings that the program no longer uses.
        /// </summary>
        Task RemoveObsoleteSettingsAsync();
    }
}
