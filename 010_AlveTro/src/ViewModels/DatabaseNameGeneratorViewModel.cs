/*
 * Lets the user pick a point-of-sale system, vendor and RSC and type a store number, checks that
 * store against a web API, and writes the store number, name and RSC into the application
 * settings. The constructor prefills these fields from ApplicationSettingsService and the
 * known-list service. Each StoreNumber change restarts a one-second, one-shot timer, so
 * GetStoreFromWebAsync runs only once typing pauses; the vendor and RSC change handlers call the
 * same lookup directly. The lookup sets ValidStore, which CanSaveAsync requires before SaveAsync
 * may run, and OnDestroy stops and disposes the timer.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using Dapper;
using AlveTro.Common.Enums;
using AlveTro.Common.Models.DTO;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;
using AlveTro.Common.Services;

namespace AlveTro.ViewModels
{
    [POCOViewModel]
    public class DatabaseNameGeneratorViewModel : ViewModelBase, IDocumentContent
    {
        private readonly ApplicationSettingsService applicationSettingsService;
        private readonly ILogger<DatabaseNameGeneratorViewModel> logger;
        private readonly IApiClientService apiClientService;

        private PointOfSaleSystem pOSSelected;
        private string storeNumber = string.Empty;
        private RSCDTO rSCSelected;
        private VendorDTO vendorSelected;
        /// <summary>
        /// Full RSC list from the known-list service; each assignment to RSCs filters this list
        /// down to the selected vendor's entries.
        /// </summary>
        private List<RSCDTO> AllRscs { get; set; }
        private Timer _typingTimer;

        public DatabaseNameGeneratorViewModel(ILogger<DatabaseNameGeneratorViewModel> logger, IApiClientService apiClientService, ApplicationSettingsService applicationSettingsService, ILorraBexKnownListService knownListService)
        {
            this.logger = logger;
            this.applicationSettingsService = applicationSettingsService;
            this.apiClientService = apiClientService;
            Vendors = new ObservableCollection<VendorDTO>(knownListService.Vendors);

            
            AllRscs = knownListService.RSCs;

            // Point-of-sale systems are offered sorted by display name.
            POSs = new ObservableCollection<PointOfSaleSystem>(PointOfSale.SystemList.OrderBy(x => x.DisplayName));

            // Initialize timer
            _typingTimer = new Timer(1000); // 1000ms = 1 second delay
            // Elapsed is raised on a thread-pool thread, so the lookup and the property changes it
            // makes run off the UI thread.
            _typingTimer.Elapsed += async (sender, e) => await OnTypingTimerElapsedAsync(sender, e);
            // With AutoReset false the timer fires once per Start instead of every second.
            _typingTimer.AutoReset = false;

            // Restores the saved POS by type; FirstOrDefault leaves the selection null if that
            // type is not in the list.
            if (applicationSettingsService?.PointOfSaleSystem != null)
            {
                POSSelected = (POSs?.FirstOrDefault(x => x.PointOfSaleSystemType == applicationSettingsService.PointOfSaleSystem.PointOfSaleSystemType));
            }
            // Only a positive saved vendor id is restored; the VendorSelected setter then also
            // fills RSCs and the vendor icon.
            if (applicationSettingsService?.PrimaryVendor?.VendorId > 0)
            {
                VendorSelected = (Vendors?.FirstOrDefault(x => x.VendorID == applicationSettingsService.PrimaryVendor.VendorId));
            }
            // This assignment goes through the StoreNumber setter, so it also starts the timer and
            // a lookup runs about one second after construction.
            StoreNumber = applicationSettingsService?.PrimaryStore?.StoreNumber ?? string.Empty;
            StoreName = applicationSettingsService?.PrimaryStore?.Name ?? string.Empty;
            // RSCs are rebuilt and the saved code selected only when an RSC code was saved;
            // RSCSelected stays null if that code is not among the vendor's RSCs.
            if (!string.IsNullOrEmpty(applicationSettingsService?.RSC))
            {
                var foundedRscs = AllRscs.Where(x => x.VendorID == VendorSelected?.VendorID).ToList();
                RSCs = new ObservableCollection<RSCDTO>(foundedRscs);
                RSCSelected = (RSCs?.FirstOrDefault(x => x.Code == applicationSettingsService.RSC));
            }
        }
        /// <summary>
        /// Virtual auto-properties like this get change notification from the generated POCO view
        /// model, unlike the hand-written setters below.
        /// </summary>
        public virtual string StoreName {  get; set; } = string.Empty;
        public IDocumentOwner DocumentOwner { get; set; }

        public virtual object Title
        {
            get { return "Database Name Generator"; }
        }
        public virtual string StoreNumber
        {
            get
            {
                return storeNumber;
            }
            set
            {
                storeNumber = value;
                
                // CanEditVendor depends on StoreNumber, so its change is raised at the same time.
                RaisePropertiesChanged(nameof(StoreNumber), nameof(CanEditVendor));

                // Reset and start timer
                _typingTimer?.Stop();
                // Stop followed by Start restarts the countdown: typing "1", "12", "123" within a
                // second gives one lookup for "123", one second after the last key.
                _typingTimer?.Start();
            }
        }
        public virtual int StoreId { get; set; }
        public virtual ObservableCollection<VendorDTO> Vendors { get; set; } = new ObservableCollection<VendorDTO>();
        public virtual VendorDTO VendorSelected
        {
            get
            {
                return vendorSelected;
            }
            set
            {
                vendorSelected = value;
                // A null vendor keeps the previous RSCs list and icon; only the notifications
                // below are raised.
                if (vendorSelected != null)
                {
                    var foundedRscs = AllRscs.Where(x => x.VendorID == vendorSelected.VendorID).ToList();
                    RSCs = new ObservableCollection<RSCDTO>(foundedRscs);
                    this.VendorImagePath = vendorSelected.Icon80x80URL;
                }
                RaisePropertiesChanged(nameof(VendorSelected), nameof(CanEditRSC));
            }
        }
        public virtual string VendorImagePath {  get; set; } = string.Empty;
        public virtual ObservableCollection<RSCDTO> RSCs { get; set; }
        public virtual RSCDTO RSCSelected { 
            get
            {
                return rSCSelected;
            }
            set
            {
                rSCSelected = value;
                // Raised by hand because this property's setter has a body.
                RaisePropertyChanged("RSCSelected");                
            }
        }
        public virtual ObservableCollection<PointOfSaleSystem> POSs { get; set; }
        public virtual PointOfSaleSystem POSSelected
        {
            get

            {
                return pOSSelected;
            }
            set
            {
                pOSSelected = value;
                RaisePropertyChanged("POSSelected");
            }
        }
        public virtual int ProgressValue { get; set; }
        
        public virtual string ValidStoreMessage {  get; set; } = string.Empty;
        public virtual string ValidStatus {  get; set; } = string.Empty;
        public virtual bool ValidStore { get; set; } = false;
        
        /// <summary>
        /// True whenever StoreNumber is non-empty; nothing else controls vendor editing.
        /// </summary>
        public bool CanEditVendor
        {
            get
            {
                // Allow editing if store number is entered
                if (string.IsNullOrEmpty(StoreNumber)) return false;
                
                return true;
            }
        }
        /// <summary>
        /// Each read of this property rebuilds RSCs from AllRscs for the selected vendor and raises
        /// RSCs, returning false when that vendor has no RSCs.
        /// </summary>
        public bool CanEditRSC
        {
            get
            {
                // Can edit RSC if vendor editing is allowed and vendor is selected
                if (!CanEditVendor) return false;
                
                if (VendorSelected != null)
                {
                    // Vendor change will automatically trigger RSC update through VendorSelected setter
                    var foundedRscs = AllRscs.Where(x => x.VendorID == VendorSelected.VendorID).ToList();
                    if (foundedRscs.Count > 0)
                    {
                        RSCs = new ObservableCollection<RSCDTO>(foundedRscs);
                        RaisePropertyChanged(nameof(RSCs));
                        return true;
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// Follows the Can-prefix pattern that POCO view models use to enable the SaveAsync
        /// command; RSC is optional, and ValidStore is set only by a successful lookup.
        /// </summary>
        public bool CanSaveAsync()
        {
            // Validate store number and name are provided
            if (string.IsNullOrEmpty(StoreNumber)) return false;
            
            // Validate POS selection
            if (POSSelected == null || POSSelected.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Undefined)
                return false;

            // Validate vendor is selected
            if (VendorSelected == null)
                return false;
            
            // Validate store is found and valid (prevents saving invalid/nonexistent stores)
            if (!ValidStore)
                return false;

            return true;
        }
        public async Task SaveAsync()
        {
            try
            {
                // ProgressValue steps 5 then 10, and the finally block resets it to 0 whether
                // saving succeeds or fails.
                ProgressValue = 5;

                // Update application settings
                applicationSettingsService.StoreNumber = StoreNumber;
                // Vendor and StoreId are not written to the settings here.
                applicationSettingsService.StoreName = StoreName;
                applicationSettingsService.RSC = RSCSelected?.Code ?? string.Empty;
                
                // Note: POS selection is handled in menu selection, not here
                
                ProgressValue = 10;

                // Simulate some processing time
                await Task.Delay(100); // Shorter delay since we're just updating settings
                
                MessageService?.ShowMessage($"Configuration saved successfully.", "Success", MessageButton.OK, MessageIcon.Information);
                // Close is skipped when an exception is caught, so the window stays open after an
                // error.
                Close();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error saving configuration");
                MessageService?.ShowMessage($"Error saving configuration: {ex.Message}", "Error", MessageButton.OK, MessageIcon.Error);
            }
            finally
            {
                ProgressValue = 0;
            }
        }

        /// <summary>
        /// An async void method cannot be awaited by its caller, so failures are caught and logged
        /// here.
        /// </summary>
        public async void VendorChangedAsync()
        {
            try
            {
                await GetStoreFromWebAsync();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error changing vendor");
            }
        }

        public async void RSCChangedAsync()
        {
            try
            {
                await GetStoreFromWebAsync();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error changing RSC");
            }
        }
        private async Task OnTypingTimerElapsedAsync(object sender, ElapsedEventArgs e)
        {
            // Timer completed without new input, trigger search
            await GetStoreFromWebAsync();
        }

        private async Task GetStoreFromWebAsync()
        {
            
            // ValidStatus codes used in this method: "1" for missing input or no store found, "2"
            // for a failed lookup, "3" for a valid store.
            if (string.IsNullOrEmpty(StoreNumber) || VendorSelected == null)
            {
                ValidStore = false;
                ValidStoreMessage = "Please enter store number and select vendor";
                ValidStatus = "1";
                return;
            }

            try
            {
                ProgressValue = 3; // Show Searching
                // Store number then vendor ID form the path; for example, store "0421" with vendor
                // 7 requests api/DTO/OrganizationDetails/0421/7.
                var command = $"api/DTO/OrganizationDetails/{StoreNumber}/{VendorSelected.VendorID}";
                var orgDto = await apiClientService.GetObjectAsync<OrganizationDetailDTO>(command, 10);
                // Handle website errors or no data returned
            orgDto ??= new OrganizationDetailDTO()
                {
                    ContactDTOs = new List<ContactDTO>(),
                    POSDTO = new POSDTO(),
                    StoreDTOs = new List<StoreDTO>()
                };

                // Check if we have store data
                var organizationDTO = orgDto;
                // A null response has been replaced by an empty organization, so it ends in "Store
                // not found". Only exact StoreNumber matches count, and a primary entry is
                // preferred over a non-primary one with the same number.
                var storeDto = organizationDTO.StoreDTOs?
                    .OrderByDescending(x => x.Primary).ThenBy(X => X.StoreNumber)
                    .FirstOrDefault(x => x.StoreNumber == StoreNumber);
                // The store's RSC code is matched only within the current vendor's RSCs; if it is
                // absent there, RSCSelected becomes null.
                if (storeDto != null)
                {
                    StoreName = storeDto.Name;
                    StoreId = storeDto.StoreId;
                    ValidStore = true;
                    ValidStoreMessage = "Valid store found";
                    ValidStatus = "3";
                    // After store validation, try to match RSC with Vendor-assigned RSCs
                    if (!string.IsNullOrEmpty(storeDto.RSC) && RSCs != null)
                    {
                        // Match RSC with existing Vendor assignments to maintain consistency
                        RSCSelected = RSCs.FirstOrDefault(x => x.Code == storeDto.RSC);
                    }
                }
                else
                {
                    ValidStore = false;
                    ValidStoreMessage = "Store not found";
                    ValidStatus = "1";
                    // Clears the name of any store found by an earlier lookup.
                    StoreName = string.Empty;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error validating store from web");

                ValidStore = false;
                ValidStoreMessage = "Error validating store";
                ValidStatus = "2";
                
            }
            finally
            {
                ProgressValue = 0; // Clear progress
            }
        }

        public void Close()
        {
            CurrentWindowService?.Close();
        }

        public void OnClose(CancelEventArgs e)
        {
        }

        public void OnDestroy()
        {
            // Stopping and disposing the timer keeps a pending countdown from starting a lookup
            // after the view is destroyed.
            _typingTimer?.Stop();
            _typingTimer?.Dispose();
        }
        /// <summary>
        /// GetService can return null, which is why every use of these services goes through ?.
        /// </summary>
        protected ICurrentWindowService CurrentWindowService { get { return this.GetService<ICurrentWindowService>(); } }
        
        protected IMessageBoxService MessageService { get { return this.GetService<IMessageBoxService>(); } }
    }
}
