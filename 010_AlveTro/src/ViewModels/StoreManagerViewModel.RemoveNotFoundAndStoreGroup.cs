/*
 * Part of the store manager view model. It deletes stores flagged not found after the user
 * confirms, removing each store's group-detail row before the store record itself. It also lets a
 * store ask for a new store group through a naming dialog, and only enables Create for a name that
 * is non-empty, unused and not ambiguous against the store numbers. Smaller helpers load the RSCs
 * for the primary vendor, resolve named dialog services, detach store event handlers and delegate
 * mapping-write decisions.
 */
using DevExpress.Data.Filtering;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.ClassLibraries.ExcelImporter.ViewModels;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Views;
using Microsoft.Extensions.Logging;
using System.ComponentModel;

using System.Collections.ObjectModel;

using System.Linq;
using Microsoft.EntityFrameworkCore;
using Dapper;
using System.Data;
using AlveTro.Common.Constants;
using System.IO;
using System.Windows;
using super = DevExpress.Mvvm.ViewModelBase;

namespace AlveTro.ViewModels
{
#pragma warning disable CS8618 // Non-nullable field/property must contain a value when exiting constructor. Consider declaring as nullable.
    public partial class StoreManagerViewModel : ViewModelBase, IDocumentContent
    {
        #region Remove NotFound Stores 

        /// <summary>
        /// Removes all not found stores from the view models
        /// </summary>
        [Command]
        public async Task RemoveNotFoundStores()
        {
            if (Stores == null)
            {
                return;
            }
            // Candidates are not-found stores that are not already marked deleted; ToList takes a
            // snapshot so removing from Stores inside the loop does not disturb the enumeration.
            var deleteVms = Stores.Where(x => x.IsNotFound && !x.Deleted).ToList();
            if (deleteVms.Count == 0)
            {
                return;
            }
            // A count of 1 gets the singular wording; 3 gets "delete 3 selected stores".
            var selected = deleteVms.Count == 1 ? "Are you sure you want to permanently delete the selected store?": $"Are you sure you want to permanently delete {deleteVms.Count} selected stores?";
            if (MessageBoxService.ShowMessage(selected,"Delete Stores",MessageButton.OKCancel,MessageIcon.Question)!=MessageResult.OK)
            {
                return;
            }

            // Each store is deleted on its own; an exception is logged and the loop moves on,
            // leaving that store in Stores.
            foreach (var vm in deleteVms)
            {
                try
                {
                    // Detached first so a store being removed can no longer raise group creation.
                    vm.OnCreateStoreGroup -= OnCreateStoreGroup;

                    // Delete StoreGroupDetail first (FK child), then the store itself
                    if (vm.StoreGroupID is > 0)
                    {
                        // The case-sensitive collation makes "A1" and "a1" different stores; only
                        // the first matching detail row is fetched and deleted.
                        var groupDetail = await _databaseService.QueryFirstOrDefaultAsync<StoreGroupDetail>(
                            "SELECT * FROM StoreGroupDetail WHERE POSStoreNumber COLLATE Latin1_General_CS_AS = @PosStoreNumber",
                            new { PosStoreNumber = vm.PosStoreNumber }, commandTimeout: 600);
                        if (groupDetail != null)
                        {
                            await _databaseService.DeleteAsync(groupDetail);
                        }
                    }

                    // The store leaves the collection only after its database delete succeeds.
                    await _databaseService.DeleteAsync(vm.StoreManagerInfo);
                    Stores?.Remove(vm);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to delete StoreManagerInfo {Id}", vm.StoreManagerInfoId);
                }
            }

            // Raised once after the loop, even when some deletes failed.
            RaisePropertiesChanged(nameof(Stores), nameof(HasNotFoundStores), nameof(ActiveStoresSummary));
        }

        #endregion





        private void OnCreateStoreGroup(object sender, EventArgs e)
        {
            var vm = sender as StoreManagerInfoViewModel;
            if (vm is null) return;

            var nameVm = StoreGroupNameViewModel.Create(string.Empty);
            // Collects both the POS and the vendor number of every store for the ambiguity check;
            // a null Stores gives an empty list.
            var storeKeys = (Stores ?? new ObservableCollection<StoreManagerInfoViewModel>())
                .SelectMany(s => new[] { s.PosStoreNumber, s.VendorStoreNumber })
                .ToList();

            // The execute action does nothing, so the button is gated only by canExecute, and the
            // dialog reports which command was clicked. For example, an existing "dairy" disables
            // the name "Dairy" because the comparison ignores case.
            var main = new UICommand
            {
                Caption = "Create",
                IsCancel = false,
                IsDefault = true,
                Command = new DelegateCommand<CancelEventArgs>(_ => { }, canExecuteMethod: _ =>
                    !string.IsNullOrEmpty(nameVm.Name)
                    && !StoreGroups.Any(g => g.GroupName.Equals(nameVm.Name, StringComparison.CurrentCultureIgnoreCase))
                    && !SingleMainTablePolicy.IsAmbiguousGroupName(nameVm.Name, storeKeys))
            };
            var cancel = new UICommand(MessageBoxResult.Cancel, "Cancel", default(ICommand<CancelEventArgs>), false, true);

            var result = DialogService_StoreGroupNameView.ShowDialog(
                dialogCommands: new[] { cancel, main },
                title: "New Store Group",
                viewModel: nameVm);

            // Cancel or closing the dialog creates nothing and leaves the store's group unchanged.
            if (result != main)
            {
                return;
            }

            var group = new StoreGroup
            {
                GroupName = nameVm.Name,
                Active = true,
                LastUpdate = DateTime.Now,
                CreateDate = DateTime.Now
            };
            _databaseService.Insert(group);
            // Resets the storeGroups field and notifies, so that bindings re-read StoreGroups with
            // the new group.
            storeGroups = null;
            RaisePropertyChanged(nameof(StoreGroups));

            // The ID is populated by the DB on insert
            vm.StoreGroupID = group.ID;
        }

        /// <summary>
        /// Loads the distributor RSCs from the service.
        /// </summary>
        private List<RSCDTO> LoadRSCsForVendor()
        {
            try
            {
                // Keeps RSCs whose VendorID equals the numeric value of the primary vendor type; a
                // null list or any exception yields an empty list.
                return _knownListService.RSCs?
                    .Where(x => x.VendorID == (int)_applicationSettings.PrimaryVendorType)
                    .ToList() ?? [];
            }
            catch { return []; }
        }

        /// <summary>
        /// Each property looks up the dialog service registered under its key on every access.
        /// </summary>
        protected IDialogService DialogService_StoreGroupNameView { get { return GetService<IDialogService>("StoreGroupNameView"); } }

        protected IDialogService DialogService_StoreDeleteReasonView { get { return GetService<IDialogService>("StoreDeleteReasonView"); } }




        /// <summary>
        /// Removes an existing <see cref="StoreManagerInfoViewModel"/> instance from the subscription.
        /// </summary>
        private void UnSubscribe(StoreManagerInfoViewModel x)
        {
            // Removes the same three handlers that a subscribed store carries, so the view model
            // stops reacting to that store.
            x.OnCreateStoreGroup -= OnCreateStoreGroup;
            x.OnVendorStoreNumberChanged -= OnVendorStoreNumberChanged;
            x.PropertyChanged -= OnStorePropertyChanged;
        }



        #region Mapping Protection

        private static bool ShouldWriteMapping(Dictionary<string, string> existing, string key, string? value, ref StoreManagerSaveContext ctx)
        {
            // Passes the current mapping for the key (null when absent) and the context's
            // overwrite flag to the shared helper.
            return AlveTro.Services.StoreManagerRscHelper.ShouldWriteMapping(
                existing.TryGetValue(key, out var e) ? e : null, value, ctx.overwriteExisting);
        }



        #endregion
    }
}
