/*
 * Declares one vendor sync that returns Sybefen zone details and drives a splash screen through
 * show, state and progress callbacks.
 */
using System;
using System.Threading.Tasks;
using AlveTro.Common;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.EntitiesOld;

namespace AlveTro.Services
{
    public interface IVendorSyncService
    {
        Task<SybefenSyncDetail> SyncSybefenGetZones(Action showSplashScreen, Action<string> SetSplashScreenState, Action<SetSplashScreenProgressEventArgs> SetSplashScreenProgress);
    }
}
