/*
 * Loads application, vendor, point-of-sale and store-group settings into the tabs of an options
 * window, and writes them back through SaveAllTabsAsync when Done is pressed. Window_Loaded fills
 * the vendor, RSC, POS and store combos and then calls LoadSettings, which runs each tab's loader.
 * Each Save method mirrors its loader key by key through ApplicationSettingsService and
 * IGlobalFileConfigService. Some controls save as soon as they change instead: store-group
 * membership goes straight to the database, and the POS combo, future-price checkbox and
 * store-grouping checkbox write their settings at once. Handlers record follow-up work by name in
 * ApplyWhenClosed through PostProcess.
 */
#pragma warning disable CS1591

namespace AlveTro
{
    using Dapper.FastCrud;
    using DevExpress.Mvvm.DataAnnotations;
    using DevExpress.Xpf.Core;
    using DevExpress.Xpf.Editors;
    using DevExpress.Xpf.Editors.Helpers;
    using DevExpress.Xpf.Editors.Validation;
    using DevExpress.Xpf.Grid;
    using DevExpress.XtraEditors.DXErrorProvider;
    using AlveTro.Common;
    using AlveTro.Common.Enums;
    using AlveTro.Common.Helper;
    using AlveTro.Common.Models;
    using AlveTro.Common.Models.DapperModels;
    using AlveTro.Common.Models.DRAVEZA;
    using AlveTro.Common.Models.DTO;
    using AlveTro.Common.Services;
    using AlveTro.Extensions;
    using AlveTro.Models;
    using AlveTro.Services;
    using AlveTro.Services.ConfigurationServices;
    using AlveTro.ViewModels;
    using Microsoft.Data.SqlClient;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Data;
    using System.Data.Common;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;

    /// <summary>
    /// Interaction logic for frmOptions.xaml
    /// </summary>
    [POCOViewModel]
    public partial class frmOptions : ThemedWindow
    {
        /// <summary>
        /// Names of follow-up actions gathered by PostProcess while the window is open, such as
        /// "VendorChanged" or "StoreGroup"; each name appears once. Nothing in this class creates
        /// the list, so whoever opens the window must assign it before any handler that calls
        /// PostProcess runs, because Contains on a null list throws.
        /// </summary>
        public List<string> ApplyWhenClosed;
        /// <summary>
        /// One StoreGroupDetail per distinct store number, built by LoadStoreGroupSetup.
        /// StoreGroups_SelectedItemChanged maps database rows onto these same instances, so the add
        /// and remove buttons can move one object between the available and in-group collections by
        /// reference.
        /// </summary>
        private List<StoreGroupDetail> AllStoresGroupDetail;
        /// <summary>
        /// Per-mailbox credentials keyed "MailBox 1", "MailBox 2" and so on, each a two-item list
        /// holding the name, then the password. LoadTorlaTecTab fills it, the mailbox combo
        /// handlers swap the textboxes in and out of it, and SaveTorlaTecTabAsync writes every
        /// entry except the selected one from here.
        /// </summary>
        private readonly Dictionary<string, List<string>> mailboxKeeper = new Dictionary<string, List<string>>();
        /// <summary>
        /// Backing list for the primary vendor combo: "Unknown" followed by vendor names in name
        /// order, so an index found in this list is the combo's SelectedIndex.
        /// </summary>
        private List<string> vendorList;

        private readonly ILogger<frmOptions> logger;
        /// <summary>
        /// View model for the MySQL Compass tab. It is also read by
        /// MySqlConnectionDetail_PropertyChanged and ConfigureMySqlCompassTab, and
        /// SaveMiscellaneousTab saves its average-cost flag.
        /// </summary>
        private readonly MySqlConnectionDetailViewModel mySqlConnectionDetailViewModel;
        private readonly IGlobalFileConfigService globalFileConfigService;
        /// <summary>
        /// Runs the store-group SQL and the GlobalFileConfig queries, and holds the import-manager,
        /// store-grouping and import-exclusion values read by this window.
        /// </summary>
        private readonly DatabaseService databaseService;
        private readonly IDIBMailboxService dravezaMailboxService;
        private readonly IFieldSettingsService fieldSettingsService;
        /// <summary>
        /// Typed key/value settings store; the Load methods read it with a default for each key,
        /// and the matching Save methods write back under the same keys.
        /// </summary>
        private readonly ApplicationSettingsService applicationSettingsService;
        private readonly ILorraBexKnownListService knownListService;
        private readonly IDemoModeService _demoModeService;

        /// <summary>
        /// Set only by UseNewView_Click just before the window closes, so the code that opened the
        /// window can tell a request for the new view apart from Done.
        /// </summary>
        public bool SwitchToNewView { get; set; }

        /// <summary>
        /// Sets SwitchToNewView and closes without calling SaveAllTabsAsync, so tab edits that have
        /// not been saved yet are dropped; settings that write on change stay written.
        /// </summary>
        private void UseNewView_Click(object sender, RoutedEventArgs e)
        {
            this.SwitchToNewView = true;
            this.Close();
        }

        /// <summary>
        /// Only stores the services, builds the XAML and sets up the NCR tab; loading all other
        /// settings waits for Window_Loaded.
        /// </summary>
        public frmOptions(ILogger<frmOptions> logger, MySqlConnectionDetailViewModel mySqlConnectionDetailViewModel, IGlobalFileConfigService globalFileConfigService, DatabaseService databaseService, IConnectionStringProvider connectionStringProvider, IDIBMailboxService draveZaMailboxService, IFieldSettingsService fieldSettingsService, ApplicationSettingsService applicationSettingsService, ILorraBexKnownListService lorraBexKnownListService, IDemoModeService demoModeService)
        {
            this.knownListService = lorraBexKnownListService;
            this.logger = logger;
            this.mySqlConnectionDetailViewModel = mySqlConnectionDetailViewModel;
            this.globalFileConfigService = globalFileConfigService;
            this.databaseService = databaseService;
            this.dravezaMailboxService = draveZaMailboxService;
            this.fieldSettingsService = fieldSettingsService;
            this.applicationSettingsService = applicationSettingsService;
            _demoModeService = demoModeService;
            // Must run before the tab is touched below, because tabNCRCounterpoint is created by
            // InitializeComponent.
            InitializeComponent();

            if (this.applicationSettingsService != null)
            {
                // Setup the NCR Counterpoint UI
                if (this.applicationSettingsService.PointOfSaleSystem?.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.NCRCounterpoint)
                {
                    tabNCRCounterpoint.Visibility = Visibility.Visible;
                    // The NCR view model is resolved from the container here;
                    // UpdatePosTabVisibility resolves another one only when DataContext is still
                    // null, so this instance is kept.
                    tabNCRCounterpoint.DataContext = DI.Get<NCRViewModel>();
                }
            }
        }

        /// <summary>
        /// Locks every tab at once by disabling the tab control when demo mode is on and the
        /// machine is not a support machine. The Done button is a separate control and stays
        /// usable.
        /// </summary>
        public void ApplyDemoModeRestrictions(bool isSupportMachine)
        {
            if (_demoModeService.IsInDemoMode && !isSupportMachine)
            {
                OptionsTabControl.IsEnabled = false;
            }
        }

        /// <summary>
        /// Builds a new list on every read: 25,000 up to 500,000 in steps of 25,000 (20 entries),
        /// then "Unlimited" with Value -1, giving 21 entries in all. Labels use the current
        /// culture's group separator, so 25000 shows as "25,000" under an English culture.
        /// </summary>
        public List<MaxRecordOption> MaxRecordOptions
        {
            get
            {
                var options = new List<MaxRecordOption>();
                // i takes the values 25000, 50000, ..., 500000; the upper bound is included.
                for (int i = 25000; i <= 500000; i += 25000)
                {
                    options.Add(new MaxRecordOption { Label = i.ToString("N0"), Value = i });
                }
                // -1 stands for no limit and is written as "-1" by SaveMiscellaneousTab when
                // chosen.
                options.Add(new MaxRecordOption { Label = "Unlimited", Value = -1 });
                return options;
            }
        }

        /// <summary>
        /// Three fixed retail maximums with written-out labels; like MaxRecordOptions, each read
        /// returns a new list.
        /// </summary>
        public List<MaxRetailOption> MaxRetailOptions
        {
            get
            {
                return
                [
                    new MaxRetailOption { Value = 9999.99m, Label = "9,999.99" },
                    new MaxRetailOption { Value = 99999.99m, Label = "99,999.99" },
                    new MaxRetailOption { Value = 999999.99m, Label = "999,999.99" }
                ];
            }
        }

        /// <summary>
        /// Groups shown in the StoreGroups grid. LoadStoreGroups replaces the instance, so the
        /// grid's ItemsSource is set again after each replacement.
        /// </summary>
        public ObservableCollection<StoreGroup> StoreGroupsCollection { get; set; } = new();

        /// <summary>
        /// Stores of the selected group, rebuilt by StoreGroups_SelectedItemChanged and changed by
        /// the add and remove buttons.
        /// </summary>
        public ObservableCollection<StoreGroupDetail> StoreGroupStoresCollection { get; set; } = new();

        /// <summary>
        /// Stores that belong to no group at all, not just to the selected one. LoadStoreGroupSetup
        /// fills it.
        /// </summary>
        public ObservableCollection<StoreGroupDetail> StoresAvailableCollection { get; set; } = new();


        /// <summary>
        /// Store numbers found in import data and table names. LoadStoreGroupSetup reads those
        /// sources only while this list is empty, but it adds import-processing stores and removes
        /// excluded stores on every call.
        /// </summary>
        private List<string> StoreNumbers { get; set; } = new();

        /// <summary>
        /// Adds the store selected in the available grid to the selected group and creates database
        /// rows as needed. The group is looked up by name because a group typed into the grid may
        /// not be in StoreGroups yet; in that case it is inserted and its ID copied to the grid
        /// item. An existing detail row is reused, so adding the same store twice creates no
        /// duplicate. Finally the same object is moved between the two bound collections.
        /// </summary>
        private void btnAddToGroup_Click(object sender, RoutedEventArgs e)
        {
            // Queued before the selection checks, so the follow-up is requested even when the
            // click stops at a message.
            PostProcess("StoreGroup");
            if (this.StoreGroups.SelectedItem == null)
            {
                MessageBox.Show("No Group Selected");
                return;
            }

            if (this.StoresAvailable.SelectedItem == null)
            {
                MessageBox.Show("No Store Selected");
                return;
            }

            var group = (StoreGroup)this.StoreGroups.SelectedItem;
            var storenumber = (StoreGroupDetail)this.StoresAvailable.SelectedItem;

            // Looked up by GroupName rather than by ID, because a group row newly added to the
            // grid has no ID yet.
            var storedGroup = databaseService.QueryFirstOrDefault<StoreGroup>("SELECT * FROM StoreGroups WHERE GroupName = @GroupName", new { GroupName = group.GroupName });

            if (storedGroup == null)
            {
                storedGroup = new StoreGroup() { CreateDate = DateTime.Now, GroupName = group.GroupName };
                databaseService.Insert(storedGroup);
                // Copied back so btnRemoveFromGroup_Click and StoreGroups_SelectedItemChanged,
                // which filter by group.ID, find the rows created for this group.
                group.ID = storedGroup.ID;
            }

            var groupDetail = databaseService.QueryFirstOrDefault<StoreGroupDetail>("SELECT * FROM StoreGroupDetail WHERE StoreGroups_ID=@ID AND StoreNumber=@StoreNumber", new { ID = storedGroup.ID, StoreNumber = storenumber.StoreNumber });

            if (groupDetail == null)
            {
                // POSStoreNumber starts out equal to StoreNumber, e.g. store "12" gets
                // POSStoreNumber "12".
                groupDetail = new StoreGroupDetail() { StoreGroups_ID = storedGroup.ID, StoreNumber = storenumber.StoreNumber, POSStoreNumber = storenumber.StoreNumber };
                databaseService.Insert(groupDetail);
            }

            // Back-fills rows created elsewhere without a POS store number; a row inserted just
            // above already has one and skips the update.
            if (groupDetail.POSStoreNumber == null)
            {
                groupDetail.POSStoreNumber = groupDetail.StoreNumber;
                databaseService.Update(groupDetail);
            }

            // The item is moved rather than copied, so each store appears in only one of the two
            // grids.
            this.StoresAvailableCollection.Remove(storenumber);
            this.StoreGroupStoresCollection.Add(storenumber);

        }

        private void btnCreateNow_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Saves every tab and then closes. If anything throws, the empty catch keeps the window
        /// open and shows nothing; SaveAllTabsAsync logs its own errors.
        /// </summary>
        private async void btnDone_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await SaveAllTabsAsync();
                this.Close();
            }
            catch { }
        }

        /// <summary>
        /// Asks the mailbox service to refresh TorlaTec costs; a failure is logged only, with no
        /// message shown to the user.
        /// </summary>
        private async void btnGetCosts_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await dravezaMailboxService.UpdateTorlaTecCostsAsync();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }

        /// <summary>
        /// Moves the selected label from the available fields to the end of lstTabs, the ordered
        /// export list that SaveExportMappingTabAsync writes.
        /// </summary>
        private void btnMoveLeft_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (lstAvailableFields.SelectedItem is not null)
                {
                    var selectedItem = lstAvailableFields.SelectedItem;

                    // The item is added to the target before it is removed from the source.
                    lstTabs.Items.Add(selectedItem);
                    lstAvailableFields.Items.Remove(selectedItem);

                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }

        /// <summary>
        /// Moves the selected export field back to the top of the available list, not to the
        /// position it had before.
        /// </summary>
        private void btnMoveRight_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (lstTabs.SelectedItem is not null)
                {
                    var selectedItem = lstTabs.SelectedItem;

                    lstAvailableFields.Items.Insert(0, selectedItem);
                    lstTabs.Items.Remove(selectedItem);

                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }

        /// <summary>
        /// Disables the tab control and Done and shows the busy text. HideWaitIndicator undoes all
        /// three, so each call needs a matching HideWaitIndicator, as the finally block in
        /// btnMySqlCompassSaveAndTest_Click provides.
        /// </summary>
        private void ShowWaitIndicator(string message)
        {
            OptionsTabControl.IsEnabled = false;
            btnDone.IsEnabled = false;
            WaitIndicator.Visibility = Visibility.Visible;
            WaitIndicator.Content = message;
        }

        private void HideWaitIndicator()
        {
            OptionsTabControl.IsEnabled = true;
            btnDone.IsEnabled = true;
            WaitIndicator.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Saves and tests the MySQL Compass details through the view model. Once they are
        /// verified, the Epicor connection group is disabled and the verified image is shown. Any
        /// exception leaves quietly, but the finally block still hides the wait indicator, because
        /// a return inside catch still runs finally.
        /// </summary>
        private async void btnMySqlCompassSaveAndTest_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.ShowWaitIndicator("Testing MySql Connection");
                await mySqlConnectionDetailViewModel.SaveAndTest();
                // Verified Compass details take the place of the manual Epicor connection fields,
                // which is why the flag is inverted.
                this.grpEpicorInfo.IsEnabled = !this.mySqlConnectionDetailViewModel.IsVerified;
                this.MySqlCompassVerifiedImage.Visibility = this.mySqlConnectionDetailViewModel.IsVerified ? Visibility.Visible : Visibility.Collapsed;
            }
            catch
            {
                return;
            }
            finally
            {
                this.HideWaitIndicator();
            }
        }

        /// <summary>
        /// Removes the selected store from the selected group in the database and moves it back to
        /// the available grid. When the group is left with no stores, the user is asked whether to
        /// delete the group as well.
        /// </summary>
        private void btnRemoveFromGroup_Click(object sender, RoutedEventArgs e)
        {
            // Queued before the selection checks, as in btnAddToGroup_Click.
            PostProcess("StoreGroup");
            if (this.StoreGroups.SelectedItem == null)
            {
                MessageBox.Show("No Group Selected");
                return;
            }

            if (this.StoresInGroup.SelectedItem == null)
            {
                MessageBox.Show("No Store Selected");
                return;
            }


            var group = (StoreGroup)this.StoreGroups.SelectedItem;
            var storenumber = (StoreGroupDetail)this.StoresInGroup.SelectedItem;

            // Unlike the add handler, this filters by group.ID, which is set for loaded groups and
            // for groups created by btnAddToGroup_Click.
            var groupDetail = databaseService.QueryFirstOrDefault<StoreGroupDetail>("SELECT * FROM StoreGroupDetail WHERE StoreGroups_ID=@ID AND StoreNumber=@StoreNumber", new { ID = group.ID, StoreNumber = storenumber.StoreNumber });

            if (groupDetail != null)
            {
                databaseService.Delete(groupDetail);
            }

            var chk = databaseService.Query<StoreGroupDetail>("SELECT * FROM StoreGroupDetail WHERE StoreGroups_ID=@ID", new { ID = group.ID });

            // A null query result counts as no rows, so the group is then treated as empty and
            // offered for deletion.
            var remainingDetails = (chk ?? new List<StoreGroupDetail>()).ToList();

            if (remainingDetails.Count == 0)
            {
                var result = MessageBox.Show("There are no stores left in this group.  Do you want to DELETE the GROUP?", "Delete Group?", MessageBoxButton.YesNo, MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    // The group is found by name again, so the delete acts on the database row
                    // rather than on the grid item.
                    var storedGroup = databaseService.QueryFirstOrDefault<StoreGroup>("SELECT * FROM StoreGroups WHERE GroupName = @GroupName", new { GroupName = group.GroupName });

                    if (storedGroup != null)
                    {
                        this.StoreGroupsCollection.Remove(group);

                        databaseService.Delete(storedGroup);

                        // ItemsSource is assigned again after the removal; the collection instance
                        // itself is unchanged.
                        this.StoreGroups.ItemsSource = this.StoreGroupsCollection;
                    }
                }

            }


            // Runs whether or not the group was deleted; the store returns to the available grid
            // either way.
            this.StoreGroupStoresCollection.Remove(storenumber);
            this.StoresAvailableCollection.Add(storenumber);


        }

        private void btnResetAll_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Queues "DRAVEZAMigration" and closes. SaveAllTabsAsync is not called, so other tab edits
        /// are not saved.
        /// </summary>
        private void BtnSwitchMailboxHost_Click(object sender, RoutedEventArgs e)
        {
            //Save and Close
            PostProcess("DRAVEZAMigration");
            this.Close();
        }

        /// <summary>
        /// Moves the selected export field one place down; the last item stays where it is.
        /// Example: [A, B, C] with B at index 1: removing gives [A, C], and inserting at 2 gives
        /// [A, C, B].
        /// </summary>
        private void btnTabDown_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (lstTabs.SelectedItem is not null)
                {
                    if (lstTabs.SelectedIndex != lstTabs.Items.Count - 1)
                    {
                        var selectedItem = lstTabs.SelectedItem;
                        var index = lstTabs.SelectedIndex;

                        //Remove and Insert
                        lstTabs.Items.Remove(selectedItem);
                        lstTabs.Items.Insert(index + 1, selectedItem);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }

        /// <summary>
        /// Moves the selected field one place up; index 0 is guarded. Example: [A, B, C] with B at
        /// index 1: removing gives [A, C], and inserting at 0 gives [B, A, C].
        /// </summary>
        private void btnTabUp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (lstTabs.SelectedItem is not null)
                {
                    if (lstTabs.SelectedIndex != 0)
                    {
                        var selectedItem = lstTabs.SelectedItem;
                        var index = lstTabs.SelectedIndex;

                        //Remove and Insert
                        lstTabs.Items.Remove(selectedItem);
                        lstTabs.Items.Insert(index - 1, selectedItem);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }

        /// <summary>
        /// Runs only when TorlaTec is the primary vendor. It saves the TorlaTec tab first so the
        /// test uses what is on screen; if the cost code fails validation, nothing is saved and the
        /// stored values are tested instead. It then reads every DRAVEZA mailbox, tries each
        /// connection and shows one summary. Example: three mailboxes with two valid give three
        /// status lines, "There are 3 DRAVEZA Mailboxes" and "2 Connections were validated." with
        /// the error icon.
        /// </summary>
        private async void btnTestMailboxHost_Click(object sender, RoutedEventArgs e)
        {
            if (applicationSettingsService?.PrimaryVendorType == VendorTypeEnum.TorlaTec)
            {
                try
                {
                    //First save on the UI
                    await SaveTorlaTecTabAsync();

                    var icon = MessageBoxImage.Information;
                    var result = new StringBuilder();

                    var connections = await dravezaMailboxService.GetDRAVEZAMailboxesAsync();

                    if (connections == null || connections.Count == 0)
                    {
                        result.AppendLine("No Mailboxes Found");
                        icon = MessageBoxImage.Error;
                    }
                    else
                    {
                        int successCount = 0;

                        foreach (var connection in connections)
                        {
                            // Each mailbox is validated in turn, awaiting one before the next, so
                            // the message box appears only after every connection has answered;
                            // the last two arguments are passed as null.
                            var mailboxConnectionResult = await dravezaMailboxService.ValidateMailboxConnectionAsync(connection.UserName, connection.Password, connection.Host, connection.Port, null, null);

                            if (mailboxConnectionResult.IsSuccess)
                            {
                                successCount++;
                            }


                            result.AppendLine($"Mailbox {connection.MailboxName} Connection is {(mailboxConnectionResult.IsSuccess ? "Valid" : "INVALID")}");
                        }

                        // Chooses the verb only: "is" for exactly one mailbox and "are" otherwise,
                        // including zero.
                        var verb = connections.Count == 1 ? "is" : "are";

                        result.AppendLine($"There {verb} {connections.Count} DRAVEZA Mailboxes");

                        // Full success gets different wording for one mailbox and for several; any
                        // failure switches to the error icon.
                        if (successCount == connections.Count && connections.Count == 1)
                        {
                            result.AppendLine("  The connection was validated");
                        }

                        else if (successCount == connections.Count && connections.Count > 1)
                        {
                            result.AppendLine($"ALL Connections were validated");
                        }
                        else
                        {
                            if (connections.Count == 1)
                            {
                                result.AppendLine("  The mailbox connection failed.\n");
                                icon = MessageBoxImage.Error;
                            }
                            else
                            {
                                result.AppendLine($"  {successCount} Connections were validated.\n");
                                icon = MessageBoxImage.Error;
                            }

                        }
                    }

                    MessageBox.Show(result.ToString(), "Validate Mailbox", MessageBoxButton.OK, icon);
                }

                catch (Exception ee)
                {
                    MessageBox.Show(ee.Message, "Validate Mailbox", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Adds a blank connection tab and selects it.
        /// </summary>
        private void Button_SpruceIxvaTecModelAddNewClicked(object sender, RoutedEventArgs e)
        {
            SpruceIxvaTecModelAddNew(focus: true);
        }

        /// <summary>
        /// Writes the future-price-edit flag as soon as the checkbox changes, but only when the new
        /// state differs from the stored value. That comparison keeps LoadMiscellaneousTab, which
        /// sets the box from the stored value, from queueing "AllowFuturePriceEditing" during
        /// loading.
        /// </summary>
        private void chkAllowGridFuturePriceEdit_EditValueChanged(object sender, EditValueChangedEventArgs e)
        {
            var value = applicationSettingsService.GetValue(ApplicationSettingKey.AllowFuturePriceEditing, false);

            if (value != this.chkAllowGridFuturePriceEdit.IsChecked)
            {
                PostProcess("AllowFuturePriceEditing");
                // A checkbox in its null state is stored as false.
                applicationSettingsService.SetValue(ApplicationSettingKey.AllowFuturePriceEditing, this.chkAllowGridFuturePriceEdit.IsChecked ?? false);
            }
        }

        /// <summary>
        /// Runs when the mailbox list opens, before the user picks a new entry, and copies the
        /// textboxes into mailboxKeeper under the key that is still selected.
        /// cmbMailboxNumber_SelectionChanged then fills the boxes from the newly chosen key, so
        /// edits to each mailbox survive switching between them. A blank name leaves the stored
        /// pair unchanged. A key missing from mailboxKeeper or a null selection throws, and the
        /// error is only logged.
        /// </summary>
        private void cmbMailboxNumber_DropDownOpened(object sender, EventArgs e)
        {
            try
            {
                var cmb = (ComboBox)sender;
                if (!string.IsNullOrEmpty(cmb.SelectedItem.ToString()))
                {
                    var key = cmb.SelectedItem.ToString();
                    if (!string.IsNullOrEmpty(txtMailboxName.Text))
                    {
                        // An empty list gets two Adds; otherwise slots 0 and 1 are overwritten, so
                        // the name-then-password layout is kept.
                        if (mailboxKeeper[key].Count == 0)
                        {
                            mailboxKeeper[key].Add(txtMailboxName.Text);
                            mailboxKeeper[key].Add(txtMailboxPass.Text);
                        }
                        else
                        {
                            mailboxKeeper[key][0] = txtMailboxName.Text;
                            mailboxKeeper[key][1] = txtMailboxPass.Text;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }

        /// <summary>
        /// Clears both boxes first, so a failed lookup leaves them empty, then loads the name and
        /// password for the new key from mailboxKeeper.
        /// </summary>
        private void cmbMailboxNumber_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                txtMailboxName.Text = string.Empty;
                txtMailboxPass.Text = string.Empty;
                var cmb = (ComboBox)sender;
                if (!string.IsNullOrEmpty(cmb.SelectedItem.ToString()))
                {
                    var key = cmb.SelectedItem.ToString();
                    txtMailboxName.Text = mailboxKeeper[key][0];
                    txtMailboxPass.Text = mailboxKeeper[key][1];
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }

        /// <summary>
        /// Switches the point-of-sale system when the combo changes, then reconfigures the
        /// POS-specific tabs. The match is by display name; "Unknown" is not in SystemList, so
        /// choosing it changes nothing. The new system is set on the settings service at once, not
        /// when Done is pressed.
        /// </summary>
        private async void cmbPOS_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                var pos = AlveTro.Common.Enums.PointOfSale.SystemList.Where(x => x.DisplayName == this.cmbPOS.SelectedValue.ToString()).FirstOrDefault();

                if (pos != null)
                {
                    // A new PointOfSaleSystem is created only for a different type, so choosing
                    // the current system again keeps the existing object.
                    if (pos.PointOfSaleSystemType != this.applicationSettingsService.PointOfSaleSystemType)
                    {
                        this.applicationSettingsService.PointOfSaleSystem = new(pos.PointOfSaleSystemType);
                    }

                    ConfigureMySqlCompassTab(pos);
                    // Runs after the assignment above, because the loaders it calls read the POS
                    // type from applicationSettingsService rather than from pos.
                    UpdatePosTabVisibility(pos);
                }
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "Error in cmbPOS_SelectionChanged");
            }
        }

        /// <summary>
        /// Shows the Spruce/Ixvatec, NCR and BisTrack tabs only for their own systems and hides
        /// them otherwise. The Connections tab is reloaded on every call, because LoadConnectionTab
        /// decides the Epicor-only controls from the current POS type.
        /// </summary>
        private void UpdatePosTabVisibility(PointOfSaleSystem pos)
        {
            var systemType = pos.PointOfSaleSystemType;
            LoadConnectionTab();

            if (systemType == PointOfSaleSystemTypeEnum.SpruceIxvaTec || systemType == PointOfSaleSystemTypeEnum.Spruce)
            {
                // Shows the tab and reloads the connection list; this can also run the one-time
                // legacy migration.
                LoadSpruceNetIxvatecMaxConnections();
            }
            else
            {
                this.tabSpruceNetIxvatecMax.Visibility = Visibility.Collapsed;
            }

            if (systemType == PointOfSaleSystemTypeEnum.NCRCounterpoint)
            {
                this.tabNCRCounterpoint.Visibility = Visibility.Visible;
                if (tabNCRCounterpoint.DataContext is null)
                {
                    // Resolved only once, so switching to another POS and back keeps the same NCR
                    // view model.
                    tabNCRCounterpoint.DataContext = DI.Get<NCRViewModel>();
                }
            }
            else
            {
                this.tabNCRCounterpoint.Visibility = Visibility.Collapsed;
            }

            if (systemType == PointOfSaleSystemTypeEnum.BisTrack)
            {
                // LoadBistrackTab shows the tab and assigns a newly resolved view model on each
                // call.
                LoadBistrackTab();
            }
            else
            {
                this.tabBistrack.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// A new primary vendor can change which POS and RSC entries apply, so both combos are
        /// rebuilt before "VendorChanged" is queued.
        /// </summary>
        private void cmbPrimaryVendor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            PopulatePOSCombo();
            PopulateRSCCombo();
            PostProcess("VendorChanged");

        }

        /// <summary>
        /// One-time move from the legacy MAINSPRUCE connection string to the CLOUDCONNECTION-1 JSON
        /// format. The migrated flag is written first. The first legacy row is converted and then
        /// deleted; every later row is deleted without conversion. An error on one row is logged
        /// and the loop goes on, so the method returns true unless reading the rows fails;
        /// LoadSpruceNetIxvatecMaxConnections does not use the result.
        /// </summary>
        private bool ConvertSpruceIxvatecConnection()
        {
            try
            {
                this.applicationSettingsService.SetValue(ApplicationSettingKey.SpruceIxvaTec_MigratedFromOldSetting, true);

                // The filter is a fixed SQL fragment with no parameters.
                var gfcList = Enumerable.ToList(this.databaseService.Find<GlobalFileConfig>(x => x.Where($"Section = 'SETTINGS' AND Name = 'CONNECTIONSTRINGS' AND [Key]='MAINSPRUCE'")));
                var migratedSetting = false;
                foreach (var gfc in gfcList)
                {
                    try
                    {
                        // Once one row has been handled, the remaining rows are removed without
                        // being read.
                        if (migratedSetting)
                        {
                            // Delete each old setting since we only need one
                            this.databaseService.Delete(gfc);
                        }
                        else
                        {
                            // The group-section flag comes from a separate SPRUCE setting and is
                            // true when that setting is absent.
                            var clp = new SpruceIxvatecConnectionPOCO()
                            {
                                UseGroupSection = this.globalFileConfigService.GetValue("SETTINGS", "SPRUCE", "USEGROUPSECTION", true)
                            };

                            var connection = RSConnectionStringSetting.FromJSONString(gfc.Value);
                            // Set before the null check, so an empty first row still counts as the
                            // migrated one: its exception is logged, that row is kept, and every
                            // later row is deleted.
                            migratedSetting = true;

                            if (connection == null)
                            {
                                throw new InvalidOperationException("The old Spruce connection setting is empty.");
                            }

                            // Parsed with SqlConnectionStringBuilder so the server, database and
                            // credentials fill separate fields.
                            var connectionStringBuilder = new SqlConnectionStringBuilder(connection.ConnectionString);

                            // A data source that parses as an IPv4 or IPv6 address goes to
                            // IPAddress; anything else, such as a host name or a server with an
                            // instance name or a ",port" suffix, goes to Domain.
                            if (IPAddress.TryParse(connectionStringBuilder.DataSource, out var ipAddress))
                            {
                                clp.UseIPAddress = true;
                                clp.IPAddress = connectionStringBuilder.DataSource;
                            }
                            else
                            {
                                clp.UseIPAddress = false;
                                clp.Domain = connectionStringBuilder.DataSource;
                            }

                            clp.DatabaseName = connectionStringBuilder.InitialCatalog;
                            clp.Username = connectionStringBuilder.UserID;
                            clp.Password = connectionStringBuilder.Password;
                            // Migrated connections are marked active, unlike the blank ones made
                            // by SpruceIxvaTecModelAddNew.
                            clp.Active = true;

                            var newJsonStringToSave = JsonConvert.SerializeObject(clp, Formatting.None);

                            // The migrated connection always becomes CLOUDCONNECTION-1. This is
                            // the first key the load and save methods look for under
                            // SPRUCEIXVATEC.
                            this.globalFileConfigService.SetValue("SETTINGS", "SPRUCEIXVATEC", "CLOUDCONNECTION-1", newJsonStringToSave);

                            ///delete legacy setting now that we migrated
                            this.databaseService.Delete(gfc);

                        }
                    }
                    catch (Exception ex)
                    {
                        this.logger.LogError(ex, ex.Message);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, ex.Message);
            }

            return false;
        }

        /// <summary>
        /// True only when the text names an existing directory; Directory.Exists returns false for
        /// null, empty or malformed paths and for paths the process cannot check.
        /// </summary>
        private bool isValidPath(string text)
        {
            if (Directory.Exists(text))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Fills the two VelleRex checkboxes; LoadSettings calls this only when VelleRex is the
        /// primary vendor. chkConvertSybefenDirectSkus is read from the
        /// DoNotConvertSybefenDirectSkus key, so the box is checked when that setting is true.
        /// </summary>
        private void LoadVelleRexTab()
        {
            try

            {
                chkConvertSybefenDirectSkus.IsChecked = this.applicationSettingsService.GetValue(ApplicationSettingKey.DoNotConvertSybefenDirectSkus, false);
                chkUseLegacySync.IsChecked = this.applicationSettingsService.GetValue(ApplicationSettingKey.SybefenCollectLegacyFacility, false);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the available-fields list from the field mapping list, one Label per field,
        /// with the display text as Content. SaveExportMappingTabAsync and SetExportMappingTab map
        /// that Content text back to long names.
        /// </summary>
        private void LoadAvailableFields()
        {
            try
            {
                lstAvailableFields.Items.Clear();

                foreach (var fn in fieldSettingsService.FieldNameMappingList)
                {
                    var lbl = new Label() { Name = fn.FieldName, Content = fn.DisplayText };
                    lstAvailableFields.Items.Add(lbl);
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }

        /// <summary>
        /// Shows the BisTrack tab and assigns a newly resolved view model only when the stored POS
        /// is BisTrack. This method never hides the tab; UpdatePosTabVisibility does that.
        /// </summary>
        private void LoadBistrackTab()
        {
            try
            {
                if (this.applicationSettingsService?.PointOfSaleSystem?.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.BisTrack)
                {
                    this.tabBistrack.Visibility = Visibility.Visible;
                    var optionsVm = DI.Get<BistrackOptionsViewModel>();
                    this.tabBistrack.DataContext = optionsVm;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }

        /// <summary>
        /// Loads the Epicor FTP details and path type into the Connections tab and, for Epicor,
        /// shows the Epicor-only controls. An empty stored value leaves its textbox as it is rather
        /// than blanking it.
        /// </summary>
        private void LoadConnectionTab()
        {
            try
            {
                var secureFTPSetting = this.applicationSettingsService.GetValue(ApplicationSettingKey.EpicorUseSecureFtp, true);
                this.chkUseSecureFTP.IsChecked = secureFTPSetting;

                var epicorIpSetting = this.applicationSettingsService.GetValue(ApplicationSettingKey.EPICORIP, string.Empty);
                var epicorUsernameSetting = this.applicationSettingsService.GetValue(ApplicationSettingKey.EPICORUSERNAME, string.Empty);
                var epicorPasswordSetting = this.applicationSettingsService.GetValue(ApplicationSettingKey.EPICORPASSWORD, string.Empty);
                var epicorPortSetting = this.applicationSettingsService.GetValue(ApplicationSettingKey.EPICORPORT, string.Empty);

                var epicorPathType = this.applicationSettingsService.GetValue(ApplicationSettingKey.EPICORPATHTYPE, string.Empty);

                if (!string.IsNullOrEmpty(epicorIpSetting))
                {
                    this.txtEpicorIP.Text = epicorIpSetting;
                }

                if (!string.IsNullOrEmpty(epicorUsernameSetting))
                {
                    this.txtEpicorUsername.Text = epicorUsernameSetting;
                }

                if (!string.IsNullOrEmpty(epicorPasswordSetting))
                {
                    this.txtEpicorPassword.Text = epicorPasswordSetting;
                }

                if (!string.IsNullOrEmpty(epicorPortSetting))
                {
                    this.txtEpicorPort.Text = epicorPortSetting;
                }


                // Normalises the path type: an empty value, or one that starts with neither L nor
                // S in any case, becomes "L" and is written back. Examples: "Linux" is kept and
                // selects index 0, "sco" selects index 1, and "X" is rewritten as "L".
                if (string.IsNullOrEmpty(epicorPathType) || (!epicorPathType.StartsWith("L", StringComparison.OrdinalIgnoreCase) && !epicorPathType.StartsWith("S", StringComparison.OrdinalIgnoreCase)))
                {
                    epicorPathType = "L";
                    this.applicationSettingsService.SetValue(ApplicationSettingKey.EPICORPATHTYPE, epicorPathType);
                }

                // Index 0 is the L entry and index 1 the S entry; SaveConnectionTab writes "L" or
                // "S" from the same indexes.
                if (epicorPathType.ToUpper(CultureInfo.InvariantCulture).StartsWith("L", StringComparison.OrdinalIgnoreCase))
                {
                    this.listboxLinuxOrSCO.SelectedIndex = 0;
                }
                else
                {
                    this.listboxLinuxOrSCO.SelectedIndex = 1;
                }

                // This only appears using Epicor
                if (this.applicationSettingsService?.PointOfSaleSystem?.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Epicor)
                {
                    this.chkEpicorUseStoreMapping.Visibility = Visibility.Visible;
                    this.chkEpicorUseStoreMapping.IsChecked = this.applicationSettingsService.GetValue(ApplicationSettingKey.EpicorStoreMapping, false);

                    this.chkEpicorUseBcpFiles.IsChecked = this.applicationSettingsService.GetValue(ApplicationSettingKey.EpicorUseBcpForStoreStockPrice, false);
                    this.chkEpicorUseBcpFiles.Visibility = Visibility.Visible;

                    var epicorUsingMySqlImportManager = this.applicationSettingsService.GetValue(ApplicationSettingKey.EpicorUseMySqlImportManager, false);

                    // With the import manager on, the manual Epicor connection group is disabled
                    // and the Connections tab is hidden.
                    this.grpEpicorInfo.IsEnabled = !epicorUsingMySqlImportManager;

                    // We do not use connections tab when using epicor import manager
                    if (epicorUsingMySqlImportManager)
                    {
                        this.tabConnections.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        this.tabConnections.Visibility = Visibility.Visible;
                    }

                    this.chkImportEpicorDataUsingMySqlImportManager.IsEnabled = epicorUsingMySqlImportManager;
                }
                else
                {
                    // Hidden rather than Collapsed, so these elements still take up their layout
                    // space.
                    this.tabConnections.Visibility = Visibility.Hidden;
                    this.chkEpicorUseStoreMapping.Visibility = Visibility.Hidden;
                    this.chkEpicorUseBcpFiles.Visibility = Visibility.Hidden;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }

        private void LoadDatabaseTab()
        {

        }

        /// <summary>
        /// For TorlaTec as primary vendor, shows the tab and loads the mailbox credentials, host,
        /// cost code and flags. Each mailbox from 1 to NumberOfMailBox gets a mailboxKeeper entry
        /// and a combo item. Stored values have the form "name|password", and the name is
        /// left-padded with zeros to four characters: "12|abc" gives name "0012" and password
        /// "abc". A value with no '|' keeps the whole text as the name and uses "pwd" as the
        /// password.
        /// </summary>
        private void LoadTorlaTecTab()
        {
            try
            {
                if (this.applicationSettingsService?.PrimaryVendorType == VendorTypeEnum.TorlaTec)
                {
                    tabTorlaTec.Visibility = Visibility.Visible;
                    var mCount = applicationSettingsService.GetValue(ApplicationSettingKey.NumberOfMailBox, 1);
                    for (int i = 1; i <= mCount; i++)
                    {
                        // Default used when a mailbox has no setting: the store number padded to
                        // four characters plus "|pwd", e.g. store "7" gives "0007|pwd".
                        var defaultMailboxName = this.applicationSettingsService.StoreNumber.PadLeft(4, '0') + "|pwd";
                        var key = $"MailBox {i}";
                        // Add throws on a key that is already present, so this loader relies on
                        // running once per window; LoadSettings, its only caller, is called only
                        // from Window_Loaded.
                        mailboxKeeper.Add(key, new List<string>());
                        var mailboxName = globalFileConfigService.GetValue("SETTINGS", "MAILBOXES", key, defaultMailboxName);

                        if (!string.IsNullOrEmpty(mailboxName) && mailboxName.Contains('|'))
                        {
                            // Only the first two parts are used; any text after a second '|' is
                            // ignored.
                            var parts = mailboxName.Split('|');

                            mailboxKeeper[key].Add(parts[0].PadLeft(4, '0'));
                            mailboxKeeper[key].Add(parts[1]);
                        }
                        else
                        {
                            mailboxKeeper[key].Add(mailboxName);
                            mailboxKeeper[key].Add("pwd");
                        }

                        this.cmbMailboxNumber.Items.Add(key);
                    }

                    this.cmbMailboxNumber.SelectedIndex = 0;

                    var defaultValue = "ftp.edi.torlateccorp.com";

                    var hostValue = this.applicationSettingsService.GetValue(ApplicationSettingKey.DRAVEZAHost, defaultValue);
                    var portValue = this.applicationSettingsService.GetValue(ApplicationSettingKey.DRAVEZAPort, "10021");

                    //Clear out old value if it was moved to SQL
                    if (hostValue == "Moved to SQL" || string.IsNullOrEmpty(hostValue))
                    {

                        // "Moved to SQL" is a marker value. It, or an empty value, is replaced by
                        // the default host, which is also written back so later reads get a real
                        // host.
                        this.applicationSettingsService.SetValue(ApplicationSettingKey.DRAVEZAHost, defaultValue);
                        hostValue = defaultValue;
                    }

                    //Clear out old value if it was moved to SQL
                    if (portValue == "Moved to SQL" || string.IsNullOrEmpty(portValue))
                    {
                        // The port is repaired the same way, but it is only read and fixed here;
                        // this window neither shows nor saves it.
                        this.applicationSettingsService.SetValue(ApplicationSettingKey.DRAVEZAPort, "10021");
                        portValue = "10021";
                    }

                    this.txtMailboxHost.Text = hostValue;

                    var costCode = this.applicationSettingsService.GetValue(ApplicationSettingKey.CostCode, String.Empty);

                    chkAskMailbox.IsChecked = this.applicationSettingsService.GetValue(ApplicationSettingKey.AskForMailbox, false);

                    chkUseLegacySyncDRAVEZA.IsChecked = this.applicationSettingsService.GetValue(ApplicationSettingKey.SybefenCollectLegacyFacility, false);

                    // An empty cost code shows the default code, which SaveTorlaTecTabAsync also
                    // uses when the box is left empty.
                    if (!string.IsNullOrEmpty(costCode))
                    {
                        this.txtCostCode.Text = costCode;
                    }
                    else
                    {
                        this.txtCostCode.Text = "BLACKHORSE";
                    }

                    var costSetting = this.applicationSettingsService.GetValue(ApplicationSettingKey.DRAVEZACostSetting, string.Empty);
                    if (!string.IsNullOrEmpty(costSetting))
                    {
                        this.cmbCost.Text = costSetting;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }

        /// <summary>
        /// Fills the available fields, restores the header, delimiter and format settings, and then
        /// moves the saved export fields across. The order matters: SetExportMappingTab can move
        /// only labels that LoadAvailableFields has already created.
        /// </summary>
        private void LoadExportMappingTab()
        {
            try
            {
                LoadAvailableFields();

                var UseHeaders = this.applicationSettingsService.GetValue(ApplicationSettingKey.ExportUseHeaderSettings, false);

                this.chkExportUseHeaders.IsChecked = UseHeaders;

                var delimiter = this.applicationSettingsService.GetValue(ApplicationSettingKey.ExportDelimiter, string.Empty);

                if (!string.IsNullOrEmpty(delimiter))
                {
                    this.cmbDelimiter.Text = delimiter;
                }
                else
                {
                    this.cmbDelimiter.SelectedIndex = 0;
                }

                var format = this.applicationSettingsService.GetValue(ApplicationSettingKey.ExportFileFormat, string.Empty);

                // Empty or exactly "TXT" selects TXT; any other stored text, such as "CSV" or
                // "txt", selects CSV.
                if (string.IsNullOrEmpty(format) || format == "TXT")
                {
                    this.rdbUseTxt.IsChecked = true;
                    this.rdbUseCSV.IsChecked = false;
                }
                else
                {
                    this.rdbUseCSV.IsChecked = true;
                    this.rdbUseTxt.IsChecked = false;
                }

                SetExportMappingTab();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }

        /// <summary>
        /// Only a case-insensitive "TRUE" checks the box; SaveFenteBexTab writes "True" or "False",
        /// which read back correctly.
        /// </summary>
        private void LoadFenteBexTab()
        {
            try
            {
                var exportStep = this.applicationSettingsService.GetValue(ApplicationSettingKey.ExportFilesStep, string.Empty);

                if (string.Equals(exportStep, "TRUE", StringComparison.OrdinalIgnoreCase))
                {
                    this.chkExportStep.IsChecked = true;
                }
                else
                {
                    this.chkExportStep.IsChecked = false;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }

        /// <summary>
        /// Loads update checks, future-price editing, uniform cost, the record limit, backups, the
        /// required import file count, default paths and aging values.
        /// </summary>
        private void LoadMiscellaneousTab()
        {
            try
            {
                var usesUniformCost = this.applicationSettingsService.GetValue(ApplicationSettingKey.UseUniformCost, false);

                this.chkUseAutoUpdateRefreshCheck.IsChecked = this.applicationSettingsService.GetValue(ApplicationSettingKey.AutoUpdateRefreshCheck, true);
                this.chkRequireUpdateApproval.IsChecked = this.applicationSettingsService.GetValue(ApplicationSettingKey.RequireSoftwareUpdateApproval, false);

                var allowFuturePriceEdit = this.applicationSettingsService.GetValue(ApplicationSettingKey.AllowFuturePriceEditing, false);

                // Sets the box only when the flag is true; otherwise the box keeps the state it
                // has from the XAML.
                if (allowFuturePriceEdit)
                {
                    this.chkAllowGridFuturePriceEdit.IsChecked = true;
                }

                if (usesUniformCost)
                {
                    this.chkUseUniformCost.IsChecked = true;
                    // The stored value is a combo caption such as "Store 12 Cost" or "Vendor
                    // Cost", because SaveMiscellaneousTab writes cmbCostToUse.Text. The items come
                    // from PopulateStoreCombo, which Window_Loaded runs before LoadSettings.
                    var useAvgType = this.applicationSettingsService.GetValue(ApplicationSettingKey.UniformCostStoreNumber, string.Empty);

                    if (!String.IsNullOrEmpty(useAvgType))
                    {
                        var found = false;

                        // The cast to string holds because PopulateStoreCombo adds only strings. A
                        // caption that is no longer listed, e.g. for a store that was removed,
                        // falls back to index 0.
                        foreach (string s in this.cmbCostToUse.Items)
                        {
                            if (s == useAvgType)
                            {
                                found = true;
                                this.cmbCostToUse.SelectedItem = useAvgType;
                            }
                        }

                        if (!found)
                        {
                            this.cmbCostToUse.SelectedIndex = 0;
                        }

                    }
                    else
                    {
                        this.cmbCostToUse.SelectedIndex = 0;
                    }

                }
                else
                {
                    this.chkUseUniformCost.IsChecked = false;
                }

                // Read once so that ItemsSource and the selected item come from the same list;
                // every read of MaxRecordOptions builds new objects.
                var options = MaxRecordOptions;
                this.cboMaxRecords.ItemsSource = options;

                var maxRecords = applicationSettingsService.GetValue(ApplicationSettingKey.MaximumNumberOfRecords, 100000);

                // A stored value that is not on the list, e.g. 30000, leaves nothing selected, and
                // SaveMiscellaneousTab then keeps the stored value.
                var seletedRecord = options.Where(x => x.Value == maxRecords).FirstOrDefault();
                this.cboMaxRecords.SelectedItem = seletedRecord;

                chkAutoBackup.IsChecked = this.applicationSettingsService.GetValue(ApplicationSettingKey.AutoBackup, true);
                chkAutoBackupLocal.IsChecked = this.applicationSettingsService.GetValue(ApplicationSettingKey.AutoBackupLocal, true);
                chkAutoBackupCloud.IsChecked = this.applicationSettingsService.GetValue(ApplicationSettingKey.AutoBackupToCloud, true);

                // Always disabled here.
                chkEnableSqlLogging.IsEnabled = false;

                chkSetFuturePriceOnClick.IsChecked = this.applicationSettingsService.GetValue(ApplicationSettingKey.SetFuturePriceFromPrompt, false);

                // Read with a plain string key rather than an ApplicationSettingKey;
                // SaveMiscellaneousTab uses the same string.
                var numFiles = this.applicationSettingsService.GetValue("IMPORTFILESREQUIRED", 1);
                this.spnImportFiles.Value = numFiles;

                this.txtExportPath.Text = this.applicationSettingsService.GetDefaultExportPath();
                this.txtImportPath.Text = this.applicationSettingsService.GetDefaultImportPath();

                // The stored integer is cast to decimal for the numeric editor; the defaults are 1
                // for vendor and 5 for POS.
                var avgV = (decimal)this.applicationSettingsService.GetValue(ApplicationSettingKey.AgingVendor, 1);
                this.txtAgingVendor.Value = avgV;

                var avgP = (decimal)this.applicationSettingsService.GetValue(ApplicationSettingKey.AgingPOS, 5);
                this.txtAgingPOS.Value = avgP;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }

        }

        private void LoadMMScreenTab()
        {

        }

        /// <summary>
        /// Shows the MySQL Compass tab only for Epicor and binds it to the shared view model. When
        /// Compass is used, the manual Epicor group is disabled and the import-manager checkbox is
        /// enabled.
        /// </summary>
        private void ConfigureMySqlCompassTab(PointOfSaleSystem pos)
        {
            if (pos.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Epicor)
            {
                this.MySqlCompassTab.Visibility = Visibility.Visible;
                this.MySqlCompassTab.DataContext = this.mySqlConnectionDetailViewModel;

                this.grpEpicorInfo.IsEnabled = !this.mySqlConnectionDetailViewModel.UseMySqlCompass;

                this.chkImportEpicorDataUsingMySqlImportManager.IsEnabled = this.mySqlConnectionDetailViewModel.UseMySqlCompass;
            }
            else
            {
                this.MySqlCompassTab.Visibility = Visibility.Collapsed;
            }
        }

        private void LoadPricingStrategyTab()
        {

        }

        /// <summary>
        /// Runs every tab loader once, from Window_Loaded. Loaders with their own try block log and
        /// carry on; SetLicenseSummaryText has none, so if it throws, the catch here skips every
        /// loader after it.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                this.SetLicenseSummaryText();
                this.LoadTorlaTecTab();
                this.LoadMMScreenTab();
                this.LoadPricingStrategyTab();

                this.LoadMiscellaneousTab();

                this.LoadConnectionTab();
                // VelleRex settings are loaded only for that primary vendor, which matches
                // SaveAllTabsAsync.
                if (this.applicationSettingsService?.PrimaryVendorType == VendorTypeEnum.VelleRex)
                {
                    this.LoadVelleRexTab();
                }
                LoadFenteBexTab();
                // Also builds AllStoresGroupDetail and fills the store-group grids.
                LoadStoreInformationTab();
                LoadExportMappingTab();
                LoadSystemTab();
                LoadDatabaseTab();
                LoadSpruceNetIxvatecMaxConnections();
                LoadBistrackTab();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }


        /// <summary>
        /// For a Spruce or Ixvatec POS, shows the tab titled with the POS name, runs the legacy
        /// migration if it is still pending, and builds one connection view model for each stored
        /// CLOUDCONNECTION row, numbered 1 to n in the order the rows come back. With no rows, a
        /// blank connection is added so the tab always has at least one entry.
        /// </summary>
        private void LoadSpruceNetIxvatecMaxConnections()
        {
            try
            {
                if (this.applicationSettingsService?.PointOfSaleSystem?.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Spruce ||
                    this.applicationSettingsService?.PointOfSaleSystem?.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.SpruceIxvaTec)
                {
                    // Show main tab since we aren't hiding ANY other settings now
                    this.tabSpruceNetIxvatecMax.Visibility = Visibility.Visible;

                    this.tabSpruceNetIxvatecMax.Header = this.applicationSettingsService.PointOfSaleSystem.DisplayName;

                    this.grpSpruceNetIxvatecMax.Header = $"{this.applicationSettingsService.PointOfSaleSystem.DisplayName} Network Connections";


                    // The one-time migration from the single legacy MAINSPRUCE setting runs only
                    // until the migrated flag is set. ConvertSpruceIxvatecConnection sets that
                    // flag first, so a failed conversion is not retried on the next open.
                    if (!this.applicationSettingsService.GetValue(ApplicationSettingKey.SpruceIxvaTec_MigratedFromOldSetting, false))
                    {
                        ConvertSpruceIxvatecConnection();
                    }

                    // LIKE 'CLOUDCONNECTION%' matches every numbered key; a null result counts as
                    // no rows.
                    var connectionRows = this.databaseService.Query<GlobalFileConfig>("SELECT * FROM GlobalFileConfig Where Section='SETTINGS' AND Name='SPRUCEIXVATEC' AND [Key] LIKE 'CLOUDCONNECTION%'")
                        ?? new List<GlobalFileConfig>();

                    var spruceSettings = connectionRows.ToList();

                    // Cleared first, so reloading after a POS change does not add the tabs a
                    // second time.
                    this.SpruceIxvaTecConnections.Items.Clear();

                    foreach (var setting in spruceSettings)
                    {
                        // Numbered by position, the same way SaveSpruceNetIxvatecMax builds its
                        // keys.
                        var spruceIxvaTecConnectionViewModel = SpruceIxvatecConnectionViewModel.Create(setting.Value, this.SpruceIxvaTecConnections.Items.Count + 1);
                        spruceIxvaTecConnectionViewModel.OnTestButtonClicked += this.SpruceIxvaTecModel_OnTestButtonClicked;
                        spruceIxvaTecConnectionViewModel.OnDeleteButtonClicked += this.SpruceIxvaTecModel_OnDeleteButtonClicked;
                        this.SpruceIxvaTecConnections.Items.Add(spruceIxvaTecConnectionViewModel);
                    }

                    if (this.SpruceIxvaTecConnections.Items.Count == 0)
                    {
                        // Called without focus, so the selection is left as the tab control has
                        // it.
                        this.SpruceIxvaTecModelAddNew();
                    }
                    else
                    {
                        this.SpruceIxvaTecConnections.SelectedIndex = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }

        /// <summary>
        /// Loads all store groups into the grid unless the MySQL import manager is in use, in which
        /// case the grid is left unbound. For NCR Counterpoint it first copies StoreNumber into
        /// POSStoreNumber on every row where that is null.
        /// </summary>
        private void LoadStoreGroups()
        {
            if (databaseService.PointOfSaleSystem?.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.NCRCounterpoint)
            {
                // The same back-fill as in LoadStoreGroupSetup; it touches only null rows, so
                // running it again changes nothing.
                var updateQuery = @"UPDATE StoreGroupDetail SET POSStoreNumber = StoreNumber, LastUpdate = GetDate() WHERE POSStoreNumber IS NULL;";
                databaseService.Execute(updateQuery);
            }

            if (databaseService.UseMySqlImportManager)
            {

                return;

            }
            else
            {
                var storedGroups = this.databaseService.Query<StoreGroup>("SELECT * FROM StoreGroups");

                var groupList = storedGroups ?? new List<StoreGroup>();

                // A new collection replaces the old one, so the grid is pointed at it on the next
                // line.
                this.StoreGroupsCollection = new ObservableCollection<StoreGroup>(groupList.ToList());

                this.StoreGroups.ItemsSource = this.StoreGroupsCollection;
            }


        }

        /// <summary>
        /// Builds the candidate store list and the available-stores grid. The sources, in order,
        /// are: for NCR, the distinct stores in SyrelinJDAImportData; store names taken from main
        /// table names other than "mainTable" and names starting with "StoreGroup"; and the POS
        /// store numbers in ImportProcessing. Excluded stores are then removed, one
        /// StoreGroupDetail is made per distinct number, and stores that belong to any group are
        /// left out of the available grid.
        /// </summary>
        private void LoadStoreGroupSetup()
        {
            if (databaseService.PointOfSaleSystem?.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.NCRCounterpoint)
            {
                var updateQuery = @"UPDATE StoreGroupDetail SET POSStoreNumber = StoreNumber, LastUpdate = GetDate() WHERE POSStoreNumber IS NULL;";
                databaseService.Execute(updateQuery);
            }

            // The first two sources are read only while StoreNumbers is empty; ImportProcessing
            // and the exclusions are applied on every call.
            if (this.StoreNumbers == null || this.StoreNumbers.Count == 0)
            {
                this.StoreNumbers = new List<string>();

                if (databaseService.PointOfSaleSystem?.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.NCRCounterpoint)
                {
                    ///Just stores from this file
                    var lstSyrelin = databaseService.Query<string>("SELECT [Store] FROM [SyrelinJDAImportData] GROUP BY [Store] ORDER BY [Store];") ?? new List<string>();

                    foreach (var store in lstSyrelin.ToList())
                    {
                        // Comparisons are ordinal and case-sensitive, so "a1" and "A1" are kept as
                        // two stores.
                        if (!StoreNumbers.Contains(store, StringComparer.Ordinal))
                        {
                            this.StoreNumbers.Add(store);
                        }
                    }
                }


                // All Imported Stores on the infor screen

                var mainViewNames = databaseService.MainTableNameList();
                foreach (var tableName in mainViewNames.Where(x => !x.Equals("mainTable") && !x.StartsWith("StoreGroup")))
                {
                    // if created by the chain - will have the prefix removed
                    var storeNumber = this.databaseService.GetStoreOrGroupNameFromTableName(tableName);

                    if (!this.StoreNumbers.Contains(storeNumber, StringComparer.Ordinal))
                    {
                        this.StoreNumbers.Add(storeNumber);
                    }
                }
            }


            var importRows = databaseService.Find<ImportProcessing>();
            var imports = importRows.ToList();
            if (imports != null && imports.Count > 0)
            {
                foreach (var i in imports)
                {
                    if (!this.StoreNumbers.Contains(i.POSStoreNumber, StringComparer.Ordinal))
                    {
                        this.StoreNumbers.Add(i.POSStoreNumber);
                    }
                }
            }

            // Removes each excluded store; an excluded value that is not in the list is skipped.
            foreach (var s in databaseService.StoresToExclude)
            {
                if (this.StoreNumbers.Contains(s, StringComparer.Ordinal))
                {
                    var ss = this.StoreNumbers.Where(x => x.Equals(s)).FirstOrDefault();

                    if (ss != null)
                    {
                        this.StoreNumbers.Remove(ss);
                    }
                }
            }


            this.AllStoresGroupDetail = new List<StoreGroupDetail>();

            foreach (var s in this.StoreNumbers)
            {
                // Keeps one detail per store number, so duplicates never reach the grid.
                if (!this.AllStoresGroupDetail.Any(x => x.StoreNumber == s))
                {
                    this.AllStoresGroupDetail.Add(new StoreGroupDetail() { StoreNumber = s });
                }
            }

            this.StoresAvailableCollection = new ObservableCollection<StoreGroupDetail>();

            var groupDetails = databaseService.Query<StoreGroupDetail>("SELECT * FROM StoreGroupDetail");

            var groups = groupDetails ?? new List<StoreGroupDetail>();

            foreach (var sg in AllStoresGroupDetail)
            {
                // A store in any group is left out, not only one in the selected group, so this
                // screen offers only stores without a group for adding.
                if (groups.Where(x => x.StoreNumber == sg.StoreNumber).FirstOrDefault() == null)
                {
                    this.StoresAvailableCollection.Add(sg);
                }
            }

            var sortedStores = this.StoresAvailableCollection.ToList().SortByPropertyAsNumber("StoreNumber", true);

            // The grid is bound to the sorted StoresAvailableCollection, so items moved by the
            // add and remove buttons show in it.
            this.StoresAvailableCollection = new ObservableCollection<StoreGroupDetail>(sortedStores);
            this.StoresAvailable.ItemsSource = this.StoresAvailableCollection;
        }
        /// <summary>
        /// Fills the contact, primary store and store-grouping controls and decides which grouping
        /// and per-store boxes are visible for the POS. Email and name come from the first primary
        /// contact that has a value, fall back to the single contact fields, and end up as "" when
        /// both are missing.
        /// </summary>
        private void LoadStoreInformationTab()
        {
            try
            {
                string email = applicationSettingsService?.Contacts?.Where(x => x.Primary).OrderByDescending(x => x.Primary)?.FirstOrDefault(x => !string.IsNullOrEmpty(x.Email))?.Email ?? "";
                if (string.IsNullOrEmpty(email))
                {
                    email = applicationSettingsService?.ContactEmail ?? "";
                }

                this.txtEmail.Text = email;

                string fullName = applicationSettingsService?.Contacts?.Where(x => x.Primary).OrderByDescending(x => x.Primary)?.FirstOrDefault(x => !string.IsNullOrEmpty(x.FullName))?.FullName ?? "";
                if (string.IsNullOrEmpty(fullName))
                {
                    fullName = applicationSettingsService?.ContactName ?? "";
                }

                this.txtContactName.Text = fullName;
                this.txtPrimaryStoreNumber.Text = applicationSettingsService?.StoreNumber ?? "";

                // With the import manager, the checkbox shows the stored flag, but the grouping
                // box is disabled and LoadStoreGroupSetup is skipped.
                if (databaseService.UseMySqlImportManager)
                {
                    UseStoreGrouping.IsChecked = databaseService.UseStoreGrouping;
                    grpStoreGrouping.IsEnabled = false;// we don't use this grouping anymore
                }
                else
                {
                    LoadStoreGroupSetup();
                    UseStoreGrouping.IsChecked = databaseService.UseStoreGrouping;

                    // With no candidate stores, grouping cannot be used, so the box is unchecked
                    // on screen; this method does not change the stored flag itself.
                    if (StoreNumbers.Count == 0)
                    {
                        UseStoreGrouping.IsChecked = false;
                    }
                }

                this.grpEpicorUseThreeDigitStoreNumbers.Visibility = Visibility.Collapsed;

                // Turn off Per Store
                if (this.applicationSettingsService?.PointOfSaleSystem?.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Epicor)
                {
                    // With BCP files on, the per-store and grouping boxes are hidden and the
                    // three-digit store number box is shown in their place.
                    if (this.applicationSettingsService.GetValue(ApplicationSettingKey.EpicorUseBcpForStoreStockPrice, false))
                    {
                        this.grpPerStore.Visibility = Visibility.Hidden;
                        this.grpStoreGrouping.Visibility = Visibility.Hidden;

                        this.grpEpicorUseThreeDigitStoreNumbers.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        this.grpPerStore.Visibility = Visibility.Visible;
                        this.grpStoreGrouping.Visibility = Visibility.Visible;

                        this.grpEpicorUseThreeDigitStoreNumbers.Visibility = Visibility.Collapsed; // Visible when using BCP files
                    }



                    // With the import manager on, the exclusion list cannot be edited here;
                    // UpdateImportExcludeDescription reads IsEnabled and says where the list is
                    // set.
                    if (databaseService.UseMySqlImportManager)
                    {
                        this.txtImportExclude.IsEnabled = false;
                    }
                    else
                    {
                        this.txtImportExclude.IsEnabled = true;
                    }
                }

                if (this.applicationSettingsService?.PointOfSaleSystem?.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.NCRCounterpoint ||
                    this.applicationSettingsService?.PointOfSaleSystem?.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.BisTrack)
                {
                    // Store grouping is hidden for NCR Counterpoint and BisTrack; this runs after
                    // the Epicor branch and is not undone by it.
                    this.grpStoreGrouping.Visibility = Visibility.Hidden;
                }

                LoadStoreGroups();

                // Set after the enabled state above, so the description is built from the final
                // state.
                this.txtImportExclude.Text = databaseService.ImportExclude;
                UpdateImportExcludeDescription();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }

        private void LoadSystemTab()
        {

        }

        /// <summary>
        /// Reacts to any property change on the MySQL view model: the import-manager checkbox
        /// follows UseMySqlCompass, and the exclusion box is disabled while importing through the
        /// import manager is on. Task.Delay(0) returns a completed task, so the rest of the body
        /// runs synchronously on the calling thread.
        /// </summary>
        private async Task MySqlConnectionDetail_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            await Task.Delay(0);
            this.chkImportEpicorDataUsingMySqlImportManager.IsEnabled = this.mySqlConnectionDetailViewModel.UseMySqlCompass;
            this.txtImportExclude.IsEnabled = !this.mySqlConnectionDetailViewModel.ImportEpicorDataUsingMySqlImportManager;
            // Called after IsEnabled is set, because the description depends on it.
            this.UpdateImportExcludeDescription();
        }

        /// <summary>
        /// Fills the POS combo with "Unknown" followed by the display names in alphabetical order,
        /// then selects the stored system. With no stored system, the enum's default value is
        /// looked up; if it has no entry in the list, index 0 selects "Unknown".
        /// </summary>
        private void PopulatePOSCombo()
        {
            try
            {
                var pp = Common.Enums.PointOfSale.SystemList;

                var pos = new List<string>
                {
                    "Unknown"
                };

                foreach (var p in pp.OrderBy(x=>x.DisplayName).ToList())
                {
                    pos.Add(p.DisplayName);
                }

                this.cmbPOS.ItemsSource = pos;

                var current = applicationSettingsService?.PointOfSaleSystem?.PointOfSaleSystemType;

                var posName = AlveTro.Common.Enums.PointOfSale.SystemType(current.GetValueOrDefault());

                var apos = pp.Where(x => x.PointOfSaleSystemType == posName.PointOfSaleSystemType).FirstOrDefault();

                if (apos != null)
                {
                    // The index is taken from pos, which matches the combo's items because
                    // ItemsSource was just set to that list.
                    this.cmbPOS.SelectedIndex = pos.IndexOf(apos.DisplayName);
                }
                else
                {
                    this.cmbPOS.SelectedIndex = 0; // Unknown
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }

        /// <summary>
        /// Fills the RSC combo with the display names of the RSCs belonging to the vendor named in
        /// cmbPrimaryVendor, in alphabetical order, and selects the stored RSC code. When no code
        /// matches, index 0 selects the first RSC in the sorted list, since this list has no
        /// "Unknown" entry. A vendor with no RSCs, or an unmatched name such as "Unknown", clears
        /// the selection and disables the combo. A null vendor selection throws inside the try and
        /// is only logged.
        /// </summary>
        private void PopulateRSCCombo()
        {
            try
            {
                var rscs = new List<string>();

                var vendor = knownListService.Vendors.Where(x => x.Name == this.cmbPrimaryVendor.SelectedValue.ToString())
                    .FirstOrDefault();

                if (vendor != null)
                {

                    var rsc = knownListService.RSCs.Where(x => x.VendorID == vendor.VendorID)
                        .OrderBy(x => x.DisplayName)
                        .ToList();

                    if (rsc != null && rsc.Count > 0)
                    {
                        this.cmbRSC.IsEnabled = true;

                        foreach (var s in rsc)
                        {
                            rscs.Add(s.DisplayName);
                        }
                        this.cmbRSC.ItemsSource = rscs;

                        // RSCs are matched by Code, while the combo shows DisplayName.
                        var selected = rsc.Where(x => x.Code == this.applicationSettingsService?.RSC).FirstOrDefault();

                        if (selected == null)
                        {
                            //Find Match for Unknown
                            if (this.applicationSettingsService?.RSC != null)
                            {
                                selected = rsc.Where(x => x.Code == this.applicationSettingsService.RSC).FirstOrDefault();
                            }
                        }

                        if (selected != null)
                        {
                            this.cmbRSC.SelectedIndex = rscs.IndexOf(selected.DisplayName);
                        }

                        else
                        {
                            this.cmbRSC.SelectedIndex = 0; // Unknown
                        }
                    }
                    else
                    {
                        this.cmbRSC.SelectedIndex = -1;
                        this.cmbRSC.IsEnabled = false;
                    }

                }
                else
                {
                    this.cmbRSC.SelectedIndex = -1;
                    this.cmbRSC.IsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }

        /// <summary>
        /// Fills the cost combo with "Vendor Cost" and then one "Store {n} Cost" caption per store,
        /// e.g. store 12 gives "Store 12 Cost". These captions are what UniformCostStoreNumber
        /// stores, so LoadMiscellaneousTab matches by text. With no stores, only "Vendor Cost" is
        /// offered.
        /// </summary>
        private void PopulateStoreCombo()
        {
            try
            {

                this.cmbCostToUse.Items.Clear();

                this.cmbCostToUse.Items.Add("Vendor Cost");


                var stores = this.applicationSettingsService?.Stores?.Select(X => X.StoreNumber).ToList() ?? [];

                foreach (var s in stores)
                {
                    this.cmbCostToUse.Items.Add("Store " + s + " Cost");
                }

                this.cmbCostToUse.SelectedIndex = 0;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }

        /// <summary>
        /// Fills the vendor combo with "Unknown" and the vendor names sorted by name, then selects
        /// the vendor whose VendorID equals the stored primary vendor ID, or "Unknown" when none
        /// does.
        /// </summary>
        private void PopulateVendorCombo()
        {
            try
            {
                vendorList = new List<string>();
                // Items is cleared before ItemsSource is set, because WPF does not allow
                // ItemsSource while Items still holds entries.
                this.cmbPrimaryVendor.Items.Clear();

                // Add Unknown to list first
                vendorList.Add("Unknown");

                var vendors = knownListService.Vendors;

                foreach (var v in vendors.OrderBy(x => x.Name).ToList())
                {
                    vendorList.Add(v.Name);
                }

                this.cmbPrimaryVendor.ItemsSource = vendorList;

                var vendor = vendors.Where(x => x.VendorID == applicationSettingsService.PrimaryVendorId).FirstOrDefault();

                if (vendor != null)
                {
                    this.cmbPrimaryVendor.SelectedIndex = vendorList.IndexOf(vendor.Name);

                }
                else
                {
                    this.cmbPrimaryVendor.SelectedIndex = 0; // Unknown
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }

        /// <summary>
        /// Queues a follow-up name in ApplyWhenClosed once; later calls with the same name add
        /// nothing. Example: two store-group edits still leave a single "StoreGroup".
        /// </summary>
        private void PostProcess(string name)
        {
            if (!ApplyWhenClosed.Contains(name))
            {
                ApplyWhenClosed.Add(name);
            }
        }

        /// <summary>
        /// Saves what LoadExportMappingTab and SetExportMappingTab read back: the header flag, the
        /// delimiter, the file format (TXT or CSV) and the selected fields as '|'-separated long
        /// names, in the order of the selected list.
        /// </summary>
        private async Task SaveExportMappingTabAsync()
        {
            try
            {
                await this.applicationSettingsService.SetValueAsync(ApplicationSettingKey.ExportUseHeaderSettings, this.chkExportUseHeaders.IsChecked == true);
                await this.applicationSettingsService.SetValueAsync(ApplicationSettingKey.ExportDelimiter, this.cmbDelimiter.Text ?? string.Empty);
                await this.applicationSettingsService.SetValueAsync(ApplicationSettingKey.ExportFileFormat, this.rdbUseCSV.IsChecked == true ? "CSV" : "TXT");

                // Only Label items count. Each label's text is trimmed and mapped to its long
                // name, so two labels give "LongA|LongB", and an empty list stores "", which
                // SetExportMappingTab then skips.
                var names = this.lstTabs.Items.OfType<Label>()
                    .Select(label => this.fieldSettingsService.GetReverseMappingLongName((label.Content?.ToString() ?? string.Empty).Trim()));
                await this.applicationSettingsService.SetValueAsync(ApplicationSettingKey.ExportFileList, string.Join("|", names));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }

        /// <summary>
        /// Writes the two VelleRex flags as text: "True" or "False", or "" when a checkbox is in
        /// its null state.
        /// </summary>
        private async Task SaveVelleRexTabAsync()
        {
            try
            {
                await this.applicationSettingsService.SetValueAsync(ApplicationSettingKey.DoNotConvertSybefenDirectSkus, this.chkConvertSybefenDirectSkus.IsChecked.ToString());
                await this.applicationSettingsService.SetValueAsync(ApplicationSettingKey.SybefenCollectLegacyFacility, this.chkUseLegacySync.IsChecked.ToString());
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }

        /// <summary>
        /// Saves each tab in a fixed order; the TorlaTec and VelleRex tabs are saved only for their
        /// primary vendor, matching LoadSettings. Most savers catch and log their own errors.
        /// SaveSpruceNetIxvatecMax has no try block, so its errors land in the catch here; because
        /// it runs last, no other saver is skipped.
        /// </summary>
        private async Task SaveAllTabsAsync()
        {
            try
            {
                await SaveExportMappingTabAsync();

                if (this.applicationSettingsService?.PrimaryVendorType == VendorTypeEnum.TorlaTec)
                {
                    await SaveTorlaTecTabAsync();
                }

                SaveMMScreenTab();
                SavePricingStrategyTab();
                SaveMiscellaneousTab();

                //Connection tab
                SaveConnectionTab();

                if (this.applicationSettingsService?.PrimaryVendorType == VendorTypeEnum.VelleRex)
                {
                    await SaveVelleRexTabAsync();
                }

                SaveFenteBexTab();
                SaveSystemTab();
                SaveDatabaseTab();
                SaveSpruceNetIxvatecMax();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }

        /// <summary>
        /// Writes the Epicor connection fields and the path type whatever the POS is. For Epicor it
        /// also writes the store mapping and BCP flags; for other systems it forces those flags
        /// off, and writes only when a flag is currently on.
        /// </summary>
        private void SaveConnectionTab()
        {
            try
            {
                this.applicationSettingsService.SetValue(ApplicationSettingKey.EpicorUseSecureFtp, this.chkUseSecureFTP.IsChecked.GetValueOrDefault());
                this.applicationSettingsService.SetValue(ApplicationSettingKey.EPICORIP, this.txtEpicorIP.Text);
                this.applicationSettingsService.SetValue(ApplicationSettingKey.EPICORUSERNAME, this.txtEpicorUsername.Text);
                this.applicationSettingsService.SetValue(ApplicationSettingKey.EPICORPASSWORD, this.txtEpicorPassword.Text);
                this.applicationSettingsService.SetValue(ApplicationSettingKey.EPICORPORT, this.txtEpicorPort.Text);

                if (this.listboxLinuxOrSCO.SelectedIndex == 0)
                {
                    this.applicationSettingsService.SetValue(ApplicationSettingKey.EPICORPATHTYPE, "L");
                }
                else
                {
                    this.applicationSettingsService.SetValue(ApplicationSettingKey.EPICORPATHTYPE, "S");
                }

                if (this.applicationSettingsService?.PointOfSaleSystem?.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Epicor)
                {
                    this.applicationSettingsService.SetValue(ApplicationSettingKey.EpicorStoreMapping, this.chkEpicorUseStoreMapping.IsChecked.GetValueOrDefault());
                    this.applicationSettingsService.SetValue(ApplicationSettingKey.EpicorUseBcpForStoreStockPrice, this.chkEpicorUseBcpFiles.IsChecked.GetValueOrDefault());
                }
                else
                {
                    if (this.applicationSettingsService.GetValue(ApplicationSettingKey.EpicorStoreMapping, false))
                    {
                        this.applicationSettingsService.SetValue(ApplicationSettingKey.EpicorStoreMapping, false);
                    }

                    if (this.applicationSettingsService.GetValue(ApplicationSettingKey.EpicorUseBcpForStoreStockPrice, false))
                    {
                        this.applicationSettingsService.SetValue(ApplicationSettingKey.EpicorUseBcpForStoreStockPrice, false);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }

        private void SaveDatabaseTab()
        {

        }

        /// <summary>
        /// Validates and saves the TorlaTec tab. The cost code, which defaults to the built-in code
        /// when empty, must be exactly ten characters with no character repeated; a failure shows a
        /// warning and returns false before anything is written. The host is saved only when it is
        /// not empty. The selected mailbox is saved from the textboxes and every other mailbox from
        /// mailboxKeeper, each as "name|password".
        /// </summary>
        private async Task<bool> SaveTorlaTecTabAsync()
        {
            try
            {
                if (this.applicationSettingsService?.PrimaryVendorType == VendorTypeEnum.TorlaTec)
                {
                    var costCode = this.txtCostCode.Text.Trim();

                    if (string.IsNullOrEmpty(costCode))
                    {
                        costCode = "BLACKHORSE";
                    }

                    // Example: "ABCDEFGHIJ" passes, while "ABCDEFGHI" (nine characters) and
                    // "AABCDEFGHI" (A repeated) are rejected. The check runs after the default is
                    // applied, so an empty box is saved as the default.
                    if (costCode.Length != 10)
                    {
                        MessageBox.Show("Cost Code must be 10 characters!", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return false;
                    }

                    // Counts how often each character occurs in the whole code; the character
                    // always matches itself once, so a count above one means it is repeated. The
                    // comparison is case-sensitive, so "a" and "A" are different characters.
                    foreach (var character in costCode)
                    {
                        var cnt = 0;

                        foreach (var other in costCode)
                        {
                            if (character == other)
                            {
                                cnt += 1;
                            }
                        }

                        if (cnt > 1)
                        {
                            MessageBox.Show("Cost Code can not contain two of the same character!", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            return false;
                        }
                    }



                    var mailBoxMailboxServer = this.txtMailboxHost.Text.Trim();

                    if (!string.IsNullOrEmpty(mailBoxMailboxServer))
                    {
                        await this.applicationSettingsService.SetValueAsync(ApplicationSettingKey.DRAVEZAHost, mailBoxMailboxServer);
                    }

                    await this.applicationSettingsService.SetValueAsync(ApplicationSettingKey.CostCode, costCode);
                    await this.applicationSettingsService.SetValueAsync(ApplicationSettingKey.AskForMailbox, this.chkAskMailbox.IsChecked.GetValueOrDefault().ToString());
                    await this.applicationSettingsService.SetValueAsync(ApplicationSettingKey.SybefenCollectLegacyFacility, this.chkUseLegacySyncDRAVEZA.IsChecked.GetValueOrDefault().ToString());
                    await this.applicationSettingsService.SetValueAsync(ApplicationSettingKey.DRAVEZACostSetting, this.cmbCost.Text);

                    //Always Save and update to selected values
                    if (this.cmbMailboxNumber.SelectedItem != null && !string.IsNullOrEmpty(this.cmbMailboxNumber.SelectedItem.ToString()) &&
                        !string.IsNullOrEmpty(this.txtMailboxName.Text) &&
                        !string.IsNullOrEmpty(this.txtMailboxPass.Text))
                    {
                        // Written only when a mailbox is selected and both the name and the
                        // password are filled in.
                        await globalFileConfigService.SetValueAsync("SETTINGS", "MAILBOXES", this.cmbMailboxNumber.SelectedItem.ToString(), this.txtMailboxName.Text + "|" + this.txtMailboxPass.Text);
                    }

                    foreach (var key in this.mailboxKeeper.Keys)
                    {
                        // The selected key is skipped because it was just written from the
                        // textboxes, which may hold edits not yet copied into mailboxKeeper. A
                        // null selection throws here; the error is logged and the method returns
                        // false.
                        if (key != this.cmbMailboxNumber.SelectedItem.ToString())
                        {
                            await globalFileConfigService.SetValueAsync("SETTINGS", "MAILBOXES", key, this.mailboxKeeper[key][0] + "|" + this.mailboxKeeper[key][1]);
                        }
                    }

                }

                return true;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Stores the export-step flag as "True" or "False"; LoadFenteBexTab compares without
        /// regard to case.
        /// </summary>
        private void SaveFenteBexTab()
        {
            try
            {
                if (this.chkExportStep.IsChecked.GetValueOrDefault())
                {
                    this.applicationSettingsService.SetValue(ApplicationSettingKey.ExportFilesStep, "True");
                }
                else
                {
                    this.applicationSettingsService.SetValue(ApplicationSettingKey.ExportFilesStep, "False");
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }

        /// <summary>
        /// Uniform cost is stored as "TRUE" or "FALSE". The store caption is written only while
        /// uniform cost is on, so turning it off keeps the previous caption. The aging values, the
        /// record limit and the import file count are written only when they differ from the stored
        /// value.
        /// </summary>
        private void SaveMiscellaneousTab()
        {
            try
            {
                this.applicationSettingsService.SetValue(ApplicationSettingKey.AutoUpdateRefreshCheck, this.chkUseAutoUpdateRefreshCheck.IsChecked.ToString());
                this.applicationSettingsService.SetValue(ApplicationSettingKey.RequireSoftwareUpdateApproval, this.chkRequireUpdateApproval.IsChecked ?? false);

                if (this.chkUseUniformCost.IsChecked ?? false)
                {
                    this.applicationSettingsService.SetValue(ApplicationSettingKey.UseUniformCost, "TRUE");
                    // Saves the caption itself, e.g. "Store 12 Cost", which LoadMiscellaneousTab
                    // matches against the combo items.
                    this.applicationSettingsService.SetValue(ApplicationSettingKey.UniformCostStoreNumber, this.cmbCostToUse.Text.ToString());
                }
                else
                {
                    this.applicationSettingsService.SetValue(ApplicationSettingKey.UseUniformCost, "FALSE");
                }

                this.applicationSettingsService.SetValue(ApplicationSettingKey.ViewDIFromPriceRequestScreen, this.chkUseAutoUpdateRefreshCheck.IsChecked.ToString());

                this.applicationSettingsService.SetDefaultExportPath(this.txtExportPath.Text);
                this.applicationSettingsService.SetDefaultImportPath(this.txtImportPath.Text);

                var currentaV = (decimal)this.applicationSettingsService.GetValue(ApplicationSettingKey.AgingVendor, 1);
                if (currentaV != this.txtAgingVendor.Value)
                {
                    this.applicationSettingsService.SetValue(ApplicationSettingKey.AgingVendor, this.txtAgingVendor.Value.ToString());
                }

                var currentP = (decimal)this.applicationSettingsService.GetValue(ApplicationSettingKey.AgingPOS, 5);

                if (currentP != this.txtAgingPOS.Value)
                {
                    this.applicationSettingsService.SetValue(ApplicationSettingKey.AgingPOS, this.txtAgingPOS.Value.ToString());
                }

                this.applicationSettingsService.SetValue(ApplicationSettingKey.AutoBackup, this.chkAutoBackup.IsChecked ?? true);
                this.applicationSettingsService.SetValue(ApplicationSettingKey.AutoBackupLocal, this.chkAutoBackupLocal.IsChecked ?? true);
                this.applicationSettingsService.SetValue(ApplicationSettingKey.AutoBackupToCloud, this.chkAutoBackupCloud.IsChecked ?? true);

                if (this.mySqlConnectionDetailViewModel != null)
                {
                    // Saved only when the view model is present.
                    this.applicationSettingsService.SetValue(ApplicationSettingKey.MySqlUseAverageCost, this.mySqlConnectionDetailViewModel.UseAverageCost);
                }

                // Skipped when nothing is selected, e.g. when the stored limit was not on the
                // list. Example: with 100000 stored and "Unlimited" chosen, "-1" is written.
                if (cboMaxRecords.SelectedItem is MaxRecordOption selected)
                {
                    var maxRecords = applicationSettingsService.GetValue(ApplicationSettingKey.MaximumNumberOfRecords, 100000);
                    if (maxRecords != selected.Value)
                    {
                        applicationSettingsService.SetValue(ApplicationSettingKey.MaximumNumberOfRecords, selected.Value.ToString());
                    }
                }

                this.applicationSettingsService.SetValue(ApplicationSettingKey.SetFuturePriceFromPrompt, this.chkSetFuturePriceOnClick.IsChecked ?? false);

                var numFilesRequired = this.applicationSettingsService.GetValue("IMPORTFILESREQUIRED", 1);
                if (this.spnImportFiles.Value != numFilesRequired)
                {
                    this.applicationSettingsService.SetValue("IMPORTFILESREQUIRED", this.spnImportFiles.Value.ToString());
                }


            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }

        private void SaveMMScreenTab()
        {

        }



        private void SavePricingStrategyTab()
        {

        }

        /// <summary>
        /// For a Spruce or Ixvatec POS, writes each connection tab as CLOUDCONNECTION-n in tab
        /// order and deletes any stored key beyond those. For other systems, stored connections are
        /// left alone.
        /// </summary>
        private void SaveSpruceNetIxvatecMax()
        {
            if (this.applicationSettingsService?.PointOfSaleSystem?.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Spruce ||
                    this.applicationSettingsService?.PointOfSaleSystem?.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.SpruceIxvaTec)
            {
                var connectionRows = this.databaseService.Find<GlobalFileConfig>(x => x.Where($"Section='SETTINGS' AND Name='SPRUCEIXVATEC' AND [Key] LIKE 'CLOUDCONNECTION%'"));

                // Keys that exist before this save; each key written below is taken out of this
                // list, so only stale keys remain at the end.
                var ixvaTecSettings = connectionRows.ToList().Select(x => x.Key).ToList();

                foreach (var item in this.SpruceIxvaTecConnections.Items)
                {
                    var spruceIxvaTecConnectionViewModel = (SpruceIxvatecConnectionViewModel)item;
                    var cloudConnection = spruceIxvaTecConnectionViewModel.asJSON();

                    // The key is built from the tab's position, not from the connection's original
                    // number. After a deletion the remaining connections are renumbered 1..n on
                    // save. Any key left over in ixvaTecSettings is then deleted below. Example:
                    // with three saved connections, deleting the second saves CLOUDCONNECTION-1
                    // and -2 and deletes CLOUDCONNECTION-3.
                    var connectionIndex = this.SpruceIxvaTecConnections.Items.IndexOf(item) + 1;

                    var connectionKey = $"CLOUDCONNECTION-{connectionIndex}";

                    ixvaTecSettings.Remove(connectionKey);

                    this.globalFileConfigService.SetValue("SETTINGS", "SPRUCEIXVATEC", connectionKey, cloudConnection);

                    // Handlers are unhooked here because the dialog is about to close. When this
                    // method runs from the Test button, that handler hooks them up again.
                    spruceIxvaTecConnectionViewModel.OnTestButtonClicked -= this.SpruceIxvaTecModel_OnTestButtonClicked;
                    spruceIxvaTecConnectionViewModel.OnDeleteButtonClicked -= this.SpruceIxvaTecModel_OnDeleteButtonClicked;

                }

                foreach (var item in ixvaTecSettings)
                {
                    this.globalFileConfigService.DeleteKey("SETTINGS", "SPRUCEIXVATEC", item);
                }
            }
        }

        private void SaveSystemTab()
        {

        }

        /// <summary>
        /// Moves the saved export fields from the available list into lstTabs in their saved order.
        /// Each '|'-separated name is compared with the long name of every available label, and the
        /// first match is moved. Saved names with no matching label are skipped.
        /// </summary>
        private void SetExportMappingTab()
        {
            try
            {
                var exportFileList = this.applicationSettingsService.GetValue(ApplicationSettingKey.ExportFileList, string.Empty);

                if (!string.IsNullOrEmpty(exportFileList))
                {
                    var _names = exportFileList.Split('|');

                    foreach (var name in _names)
                    {

                        foreach (Label label in this.lstAvailableFields.Items)
                        {
                            if (name.Trim() == this.fieldSettingsService.GetReverseMappingLongName((label.Content?.ToString() ?? string.Empty).Trim()))
                            {
                                this.lstTabs.Items.Add(label);
                                this.lstAvailableFields.Items.Remove(label);
                                // Stopping after the move is required, because changing the Items
                                // collection while a foreach is walking it throws.
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }

        /// <summary>
        /// Builds the license line: "Store" only for a count of exactly one; "0 Stores" and "na"
        /// when there is no license; and "na" when the expiry date is DateTime.MinValue. The date
        /// uses the current culture's short date format.
        /// </summary>
        private void SetLicenseSummaryText()
        {
            var license = this.applicationSettingsService.ApplicationLicense;
            var storeLabel = license?.StoreCount == 1 ? "Store" : "Stores";
            var expirationDateLabel = license != null && license.ExpirationDate != DateTime.MinValue ? license.ExpirationDate.ToString("d") :
                "na";

            string licenseSummaryText = $"The Application License includes {license?.StoreCount ?? 0} {storeLabel} and will expire on {expirationDateLabel}.";

            LicenseSummaryText.Text = licenseSummaryText;
        }

        /// <summary>
        /// Hides the three vendor tabs, then shows the one that matches the vendor type;
        /// DCGuarantee shows the FenteBex tab, and any other type leaves all three hidden. This
        /// reads LorraBexVendor.VendorType, while LoadTorlaTecTab, which runs later from
        /// LoadSettings, can still show the TorlaTec tab based on PrimaryVendorType.
        /// </summary>
        private void ShowVendorTab()
        {
            try
            {
                this.tabFenteBex.Visibility = Visibility.Collapsed;
                this.tabVelleRex.Visibility = Visibility.Collapsed;
                this.tabTorlaTec.Visibility = Visibility.Collapsed;

                if (this.applicationSettingsService.LorraBexVendor.VendorType == VendorTypeEnum.DCGuarantee)
                {
                    this.tabFenteBex.Visibility = Visibility.Visible;
                    this.tabVelleRex.Visibility = Visibility.Collapsed;
                    this.tabTorlaTec.Visibility = Visibility.Collapsed;
                }

                else if (this.applicationSettingsService.LorraBexVendor.VendorType == VendorTypeEnum.VelleRex)
                {
                    this.tabVelleRex.Visibility = Visibility.Visible;
                    this.tabFenteBex.Visibility = Visibility.Collapsed;
                    this.tabTorlaTec.Visibility = Visibility.Collapsed;
                }

                else if (this.applicationSettingsService.LorraBexVendor.VendorType == VendorTypeEnum.TorlaTec)
                {
                    this.tabTorlaTec.Visibility = Visibility.Visible;
                    this.tabFenteBex.Visibility = Visibility.Collapsed;
                    this.tabVelleRex.Visibility = Visibility.Collapsed;
                }

            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }

        /// <summary>
        /// Removes the connection tab from the window only; its stored key is deleted on the next
        /// SaveSpruceNetIxvatecMax, which also renumbers the remaining connections. If the last tab
        /// is removed, a blank one is added and selected.
        /// </summary>
        private void SpruceIxvaTecModel_OnDeleteButtonClicked(object sender, SpruceIxvatecConnectionViewModel e)
        {
            // The tab is found by its current position, since removing an earlier tab shifts the
            // later ones without renumbering them.
            var itemIndex = this.SpruceIxvaTecConnections.Items.IndexOf(e);
            var item = this.SpruceIxvaTecConnections.Items[itemIndex];

            this.SpruceIxvaTecConnections.Items.Remove(item);

            if (this.SpruceIxvaTecConnections.Items.Count == 0)
            {
                this.SpruceIxvaTecModelAddNew(focus: true);
            }
            else
            {
                // After a removal, the first tab is selected.
                this.SpruceIxvaTecConnections.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Tests one connection: builds a SQL Server connection string from its fields, requires
        /// the server, database, user and password, and tries to open it through SqlTransientRetry.
        /// On success every connection is saved and the handlers are hooked up again; on failure
        /// the error is shown and nothing is saved.
        /// </summary>
        private void SpruceIxvaTecModel_OnTestButtonClicked(object sender, SpruceIxvatecConnectionViewModel e)
        {
            var allSettingsAreSet = true;
            logger.LogInformation($"Beginning {this.applicationSettingsService.PointOfSaleSystem.DisplayName} Connection Test");

            var sqlConnectionString = new SqlConnectionStringBuilder();

            // The data source is either the IP address or the domain, whichever the connection is
            // set to use; only that field is required.
            if (e.UseIPAddress)
            {
                logger.LogInformation($"\tUse Ip Address is True.  Value is: {e.IPAddress}");
                sqlConnectionString.DataSource = e.IPAddress;

                if (string.IsNullOrEmpty(e.IPAddress))
                {
                    allSettingsAreSet = false;
                }
            }
            else
            {
                sqlConnectionString.DataSource = e.Domain;
                logger.LogInformation($"\tUse Ip Address is False.  Domain Value is: {e.Domain}");

                if (string.IsNullOrEmpty(e.Domain))
                {
                    allSettingsAreSet = false;
                }
            }
            sqlConnectionString.InitialCatalog = e.DatabaseName;
            // Lets the connection open without validating the server certificate.
            sqlConnectionString.TrustServerCertificate = true; // Turn this on to allow connection wtihout encrypt/certificate
            logger.LogInformation($"\tDatabase Name is: {e.DatabaseName}");

            if (string.IsNullOrEmpty(e.DatabaseName))
            {
                allSettingsAreSet = false;
            }
            sqlConnectionString.UserID = e.Username;
            logger.LogInformation($"\tUsername is: {e.Username}");

            if (string.IsNullOrEmpty(e.Username))
            {
                allSettingsAreSet = false;
            }
            sqlConnectionString.Password = e.Password;
            // Only whether a password is set is logged, not its value.
            logger.LogInformation($"\tPassword is set: {!string.IsNullOrEmpty(e.Password)}");

            if (string.IsNullOrEmpty(e.Password))
            {
                allSettingsAreSet = false;
            }

            if (allSettingsAreSet)
            {
                logger.LogInformation("\n\tAll Settings are set - able to attempt connection");

                var SpruceSQLConnectionIsValid = false;
                using (SqlConnection connection = new SqlConnection(sqlConnectionString.ConnectionString))
                {
                    try
                    {
                        this.Cursor = Cursors.Wait;
                        // A copy with the password masked is logged, never the real connection
                        // string.
                        var loggedConnectionString = new SqlConnectionStringBuilder(sqlConnectionString.ConnectionString) { Password = "*****" };
                        logger.LogInformation($"\n\tAttempting to connect using Connection String: {loggedConnectionString.ConnectionString}");
                        AlveTro.Common.Services.SqlTransientRetry.Run(() =>
                        {
                            connection.Open();
                            return true;
                        }, this.logger, "Spruce/Ixvatec connection test");

                        SpruceSQLConnectionIsValid = true;
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, $"\n\tError establishing Connection");
                        // The cursor is reset before the message box so the box does not appear
                        // with a wait cursor; the finally block resets it again.
                        this.Cursor = Cursors.Arrow;
                        MessageBox.Show(ex.Message, "Exception", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    finally
                    {
                        this.Cursor = Cursors.Arrow;
                        // Close is tried only when the connection is not already closed, and any
                        // error it raises is ignored.
                        if (connection.State != ConnectionState.Closed)
                        {
                            try
                            {
                                connection.Close();
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }

                if (SpruceSQLConnectionIsValid)
                {
                    logger.LogInformation($"\n\tConnection was Successful");
                    MessageBox.Show("Successfully Connected to Remote Server", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Saving here unhooks the handlers, as SaveSpruceNetIxvatecMax does for each
                    // connection.
                    SaveSpruceNetIxvatecMax();
                    foreach (SpruceIxvatecConnectionViewModel connectionViewModel in this.SpruceIxvaTecConnections.Items)
                    {
                        // Removing each handler before adding it leaves exactly one subscription
                        // per handler, whether or not the save above unhooked them.
                        connectionViewModel.OnTestButtonClicked -= this.SpruceIxvaTecModel_OnTestButtonClicked;
                        connectionViewModel.OnDeleteButtonClicked -= this.SpruceIxvaTecModel_OnDeleteButtonClicked;
                        connectionViewModel.OnTestButtonClicked += this.SpruceIxvaTecModel_OnTestButtonClicked;
                        connectionViewModel.OnDeleteButtonClicked += this.SpruceIxvaTecModel_OnDeleteButtonClicked;
                    }
                }
                else
                {
                    logger.LogWarning($"\n\tConnection was NOT Successful");
                }
            }
            else
            {
                logger.LogWarning($"\n\tAll Settings are NOT set - able to attempt connection");
                MessageBox.Show("Please enter ALL conection settings!", "Error", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Adds a blank, inactive connection numbered one past the current tab count and hooks its
        /// test and delete handlers; with focus it also selects the new last tab.
        /// </summary>
        private void SpruceIxvaTecModelAddNew(bool focus = false)
        {
            var connectionPOCO = new SpruceIxvatecConnectionPOCO()
            {
                //Default all values!
                Active = false,
                DatabaseName = string.Empty,
                Domain = string.Empty,
                Password = string.Empty,
                IPAddress = string.Empty,
                POSStoreNumber = string.Empty,
                UseGroupSection = false,
                UseIPAddress = false,
                Username = string.Empty,
                ExcludeStores = string.Empty,
            };

            var spruceIxvaTecConnectionViewModel = SpruceIxvatecConnectionViewModel.Create(connectionPOCO, this.SpruceIxvaTecConnections.Items.Count + 1);
            spruceIxvaTecConnectionViewModel.OnTestButtonClicked += this.SpruceIxvaTecModel_OnTestButtonClicked;
            spruceIxvaTecConnectionViewModel.OnDeleteButtonClicked += this.SpruceIxvaTecModel_OnDeleteButtonClicked;
            this.SpruceIxvaTecConnections.Items.Add(spruceIxvaTecConnectionViewModel);

            if (focus)
            {
                this.SpruceIxvaTecConnections.SelectedIndex = this.SpruceIxvaTecConnections.Items.Count - 1;
            }
        }

        /// <summary>
        /// Shows the stores of the selected group. Every detail row is loaded and filtered by the
        /// group's ID, then mapped onto the AllStoresGroupDetail instances, so add and remove move
        /// the same objects between the grids. A row whose store is not in AllStoresGroupDetail,
        /// such as an excluded store, is not shown. Both selections are cleared and both buttons
        /// disabled until a store is picked; with no group selected, both grids are disabled.
        /// </summary>
        private void StoreGroups_SelectedItemChanged(object sender, SelectedItemChangedEventArgs e)
        {

            var selected = e.NewItem as StoreGroup;

            if (selected != null)
            {
                try
                {
                    var queriedDetails = this.databaseService.Query<StoreGroupDetail>("SELECT * FROM StoreGroupDetail");

                    var groupDetails = queriedDetails ?? new List<StoreGroupDetail>();

                    var storeGroups = new List<StoreGroupDetail>();

                    foreach (var sg in groupDetails.ToList().Where(x => x.StoreGroups_ID == selected.ID))
                    {
                        var found = this.AllStoresGroupDetail.Where(x => x.StoreNumber == sg.StoreNumber).FirstOrDefault();
                        if (found != null)
                        {
                            storeGroups.Add(found);
                        }
                    }

                    this.StoreGroupStoresCollection = new ObservableCollection<StoreGroupDetail>(storeGroups.ToList().SortByPropertyAsNumber("StoreNumber", true));

                    this.StoresInGroup.ItemsSource = this.StoreGroupStoresCollection;

                    if (this.StoresInGroup.SelectedItem != null)
                    {
                        this.StoresInGroup.SelectedItem = null;
                    }

                    if (this.StoresAvailable.SelectedItem != null)
                    {
                        this.StoresAvailable.SelectedItem = null;
                    }

                    this.StoresInGroup.IsEnabled = true;
                    this.StoresAvailable.IsEnabled = true;
                    this.btnAddToGroup.IsEnabled = false;
                    this.btnRemoveFromGroup.IsEnabled = false;


                }
                catch (Exception ex)
                {
                    logger.LogError(ex, ex.Message);
                }
            }
            else
            {
                this.StoresInGroup.IsEnabled = false;
                this.StoresAvailable.IsEnabled = false;
                this.btnAddToGroup.IsEnabled = false;
                this.btnRemoveFromGroup.IsEnabled = false;
            }

        }

        /// <summary>
        /// Keeps only one grid selected at a time: picking an available store clears the in-group
        /// selection. Add is enabled only when groups exist and a store is selected.
        /// </summary>
        private void StoresAvailable_SelectedItemChanged(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.NewItem != null)
            {
                this.StoresInGroup.SelectedItem = null;
            }

            // With no groups there is nothing to add to, so both buttons stay disabled.
            if (this.StoreGroupsCollection == null || this.StoreGroupsCollection.Count == 0)
            {
                this.btnAddToGroup.IsEnabled = false;
                this.btnRemoveFromGroup.IsEnabled = false;
                return;
            }

            if (e.NewItem is StoreGroupDetail)
            {
                this.btnAddToGroup.IsEnabled = true;
                this.btnRemoveFromGroup.IsEnabled = false;
            }
            else
            {
                this.btnAddToGroup.IsEnabled = false;
                this.btnRemoveFromGroup.IsEnabled = false;
            }
        }

        /// <summary>
        /// Mirrors StoresAvailable_SelectedItemChanged: picking a store in the group clears the
        /// available selection and enables only Remove.
        /// </summary>
        private void StoresInGroup_SelectedItemChanged(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.NewItem != null)
            {
                this.StoresAvailable.SelectedItem = null;
            }
            if (e.NewItem is StoreGroupDetail)
            {
                this.btnAddToGroup.IsEnabled = false;
                this.btnRemoveFromGroup.IsEnabled = true;
            }
            else
            {
                this.btnAddToGroup.IsEnabled = false;
                this.btnRemoveFromGroup.IsEnabled = false;
            }
        }

        private void txtExportPath_EditValueChanged(object sender, EditValueChangedEventArgs e)
        {
        }

        /// <summary>
        /// An empty path is allowed; any other text must name an existing directory, or the editor
        /// shows a critical "Invalid Path!" error. Passing null clears an earlier error.
        /// </summary>
        private void txtExportPath_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(txtExportPath.Text) && !isValidPath(txtExportPath.Text))
            {
                BaseEditHelper.SetValidationError(txtExportPath, new BaseValidationError("Invalid Path!", null, ErrorType.Critical));
            }
            else
            {
                BaseEditHelper.SetValidationError(txtExportPath, null);
            }
        }

        /// <summary>
        /// Accepts every value; UpdateImportExcludeDescription only describes the text and does not
        /// reject anything.
        /// </summary>
        private void txtImportExclude_Validate(object sender, ValidationEventArgs e)
        {
            e.IsValid = true;
        }

        /// <summary>
        /// Refreshes the description and queues "ImportExclude" on every edit.
        /// </summary>
        private void txtImportExclude_EditValueChanged(object sender, EditValueChangedEventArgs e)
        {
            UpdateImportExcludeDescription();
            PostProcess("ImportExclude");
        }

        /// <summary>
        /// Shows the excluded store entries as readable labels, or a hint when none are entered.
        /// </summary>
        private void UpdateImportExcludeDescription()
        {
            if (!this.txtImportExclude.IsEnabled)
            {
                this.txtImportExcludeDescription.Text = "Excluded stores are set in Epicor Import Manager";
                return;
            }
            var value = this.txtImportExclude.Text ?? string.Empty;
            if (string.IsNullOrWhiteSpace(value))
            {
                this.txtImportExcludeDescription.Text = "No stores excluded. Enter store chars or vendor store numbers separated by |";
                return;
            }
            // Empty entries are dropped, so "A||12" gives ["A", "12"]. Text made only of
            // whitespace stops above, but "|" or "||" reaches this line and yields no entries.
            var entries = value.Split('|').Where(s => s.Length > 0).ToList();
            if (entries.Count == 0)
            {
                this.txtImportExcludeDescription.Text = "No stores excluded.";
                return;
            }
            // One-character entries are store characters and are shown through
            // PosStoreCharHelper.ToDisplayLabel; longer entries are vendor store numbers and are
            // shown as typed. Example: "A|12" gives "Excluding: ", then the label for 'A', then ",
            // 12".
            var labels = entries.Select(e =>
                e.Length == 1 ? PosStoreCharHelper.ToDisplayLabel(e[0]) : e);
            this.txtImportExcludeDescription.Text = "Excluding: " + string.Join(", ", labels);
        }

        private void txtImportPath_EditValueChanged(object sender, EditValueChangedEventArgs e)
        {
        }

        /// <summary>
        /// Same rule as txtExportPath_LostFocus, applied to the import path.
        /// </summary>
        private void txtImportPath_LostFocus(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(txtImportPath.Text) && !isValidPath(txtImportPath.Text))
            {
                BaseEditHelper.SetValidationError(txtImportPath, new BaseValidationError("Invalid Path!", null, ErrorType.Critical));
            }
            else
            {
                BaseEditHelper.SetValidationError(txtImportPath, null);
            }
        }

        /// <summary>
        /// Writes the grouping flag to DatabaseService at once and queues "RebuildSelectionLists".
        /// When checked, it loads the groups; when not, it unbinds both group grids. The handler
        /// reads IsChecked rather than the event, so it gives the right result for either state.
        /// </summary>
        private void UseStoreGrouping_Checked(object sender, RoutedEventArgs e)
        {
            PostProcess("RebuildSelectionLists");

            if (this.UseStoreGrouping.IsChecked == true)
            {
                databaseService.UseStoreGrouping = true;
                LoadStoreGroups();
            }
            else
            {
                databaseService.UseStoreGrouping = false;
                this.StoreGroups.ItemsSource = null;
                this.StoresInGroup.ItemsSource = null;
            }

        }

        /// <summary>
        /// The setup order matters: the vendor combo is filled before the RSC combo, which reads
        /// the vendor selection; the store combo is filled before LoadSettings so the uniform-cost
        /// caption can be matched; and ShowVendorTab runs before LoadSettings so LoadTorlaTecTab
        /// can still show the TorlaTec tab.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            PopulateVendorCombo();
            PopulateRSCCombo();
            PopulatePOSCombo();
            PopulateStoreCombo();
            ShowVendorTab();

            LoadSettings();

            // Subscribed only after the tabs are loaded; from then on, every property change
            // re-runs MySqlConnectionDetail_PropertyChanged through an async lambda that behaves
            // like an async void handler.
            this.mySqlConnectionDetailViewModel.PropertyChanged += async (s, args) => await this.MySqlConnectionDetail_PropertyChanged(s, args);
        }
    }
}
#pragma warning restore CS1591
