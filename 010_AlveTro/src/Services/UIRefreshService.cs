/*
 * Rebuilds the main window's bound state after the active database connection changes. The single
 * public entry point runs five private steps in a fixed order: menus, selection boxes, the future
 * price panel, other components, then clearing of the main grid data. Each step resolves its
 * services from the provider at call time. Data is fetched outside the dispatcher where possible,
 * and the view-model collections are then changed inside dispatcher callbacks. Every step logs and
 * rethrows, so a failure stops the remaining steps and reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Services;
using AlveTro.Helper;
using AlveTro.Helper.Views;
using AlveTro.Services.ConfigurationServices;
using AlveTro.ViewModels;

namespace AlveTro.Services;

/// <summary>
/// Service to handle UI refresh operations after connection changes
/// </summary>
public class UIRefreshService : IUIRefreshService
{
    private readonly ILogger<UIRefreshService> _logger;
    /// <summary>
    /// Services are resolved lazily with GetService on every refresh, so a missing registration
    /// yields null and the dependent part of a step is skipped rather than failing construction.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Captures the dispatcher of whichever thread constructs the service, creating one if that
    /// thread has none. The service must therefore be built on the UI thread for the InvokeAsync
    /// calls below to reach the collections the view is bound to.
    /// </summary>
    private readonly Dispatcher _dispatcher;

    public UIRefreshService(ILogger<UIRefreshService> logger, IServiceProvider serviceProvider)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
        _dispatcher = Dispatcher.CurrentDispatcher;
    }

    /// <summary>
    /// The steps are awaited one after another, so a later step never starts before an earlier one
    /// has finished. An exception from any step is logged by that step and logged again here before
    /// being rethrown.
    /// </summary>
    public async Task RefreshUIAfterConnectionChangeAsync(MainMMViewModel mainViewModel)
    {
        try
        {
            _logger.LogInformation("Starting UI refresh after connection change");
            
            // 1. Refresh menu items
            await RefreshMenuItemsAsync(mainViewModel);
            
            // 2. Refresh selection boxes
            await RefreshSelectionBoxesAsync(mainViewModel);
            
            // 3. Refresh FuturePricePanel
            await RefreshFuturePricePanelAsync(mainViewModel);
            
            // 4. Reinitialize other UI components
            await RefreshAdditionalUIComponentsAsync(mainViewModel);
            
            // 5. Clear and reload main data
            await ClearAndReloadMainDataAsync(mainViewModel);
            
            _logger.LogInformation("UI refresh completed successfully after connection change");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during UI refresh after connection change");
            // A bare throw keeps the original stack trace for the caller.
            throw;
        }
    }

    private async Task RefreshMenuItemsAsync(MainMMViewModel mainViewModel)
    {
        try
        {
            _logger.LogInformation("Refreshing menu items");
            
            // The concrete ApplicationSettingsService type is requested, so only a registration of
            // that class satisfies it. When it is null the menus are not rebuilt, but the
            // notifications further down still fire.
            var applicationSettingsService = _serviceProvider.GetService<ApplicationSettingsService>();
            var connectionStringProvider = _serviceProvider.GetService<IConnectionStringProvider>();
            
            if (applicationSettingsService != null)
            {
                // Settings must be loaded before the menu items and server list are read from
                // them.
                await applicationSettingsService.EnsureInitializedAsync();
                
                // Get current active connection
                var activeConnectionString = connectionStringProvider?.ActiveConnectionString ?? string.Empty;
                // The empty defaults mean that when there is no active connection, or parsing
                // fails, the isActive test below is false for every item and nothing is checked.
                var activeServer = string.Empty;
                var activeDatabase = string.Empty;
                
                if (!string.IsNullOrEmpty(activeConnectionString))
                {
                    try
                    {
                        // The builder throws on a malformed connection string. It is caught here
                        // so the menus still refresh, just with no active item.
                        var builder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(activeConnectionString);
                        activeServer = builder.DataSource;
                        activeDatabase = builder.InitialCatalog;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Error parsing active connection string");
                    }
                }
                
                // Refresh database menu items
                var newDatabaseMenuItems = applicationSettingsService.GetDatabaseMenuItems();
                // Collections bound to the view are changed only on the dispatcher thread. The
                // menu items are fetched first, outside the callback.
                await _dispatcher.InvokeAsync(() =>
                {
                    // If DatabaseMenuItems is null, the null-conditional operators skip both the
                    // clear and every add without error.
                    mainViewModel.DatabaseMenuItems?.Clear();
                    
                    if (newDatabaseMenuItems?.Any() == true)
                    {
                        foreach (var item in newDatabaseMenuItems)
                        {
                            // Example: an active connection with Data Source SRV1 and Initial
                            // Catalog Sales checks an item with server "srv1" and database
                            // "SALES", because the comparison ignores case. An item on SRV1 with a
                            // different database stays unchecked.
                            var isActive = !string.IsNullOrEmpty(activeServer) && 
                                         string.Equals(item.ServerName, activeServer, StringComparison.OrdinalIgnoreCase) &&
                                         string.Equals(item.DatabaseName, activeDatabase, StringComparison.OrdinalIgnoreCase);
                            
                            // IsChecked is set on the settings item itself before it is wrapped,
                            // so Create receives the computed state.
                            item.IsChecked = isActive;
                            
                            var viewModel = DatabaseMenuItemViewModel.Create(item);
                            mainViewModel.DatabaseMenuItems?.Add(viewModel);
                        }
                    }
                });
                
                // Refresh server menu items
                var sqlServers = await applicationSettingsService.GetSqlServersAsync();
                // Unlike the database menu, the server menu is only replaced when the fetch
                // returns items. A null or empty result leaves the previous server items in place.
                if (sqlServers?.Any() == true)
                {
                    await _dispatcher.InvokeAsync(() =>
                    {
                        mainViewModel.ServerMenuItems?.Clear();
                        
                        foreach (var server in sqlServers)
                        {
                            // Each server name becomes a fresh menu item built here; no
                            // active-server check is applied to it.
                            var viewModel = DatabaseMenuItemViewModel.Create(new Common.Models.DatabaseMenuItem(server, false, true));
                            mainViewModel.ServerMenuItems?.Add(viewModel);
                        }
                    });
                }
            }
            
            // Update menu visibility
            await _dispatcher.InvokeAsync(() =>
            {
                mainViewModel.RaisePropertyChanged(nameof(mainViewModel.ShowDatabaseMenuItems));
                mainViewModel.RaisePropertyChanged(nameof(mainViewModel.ShowServerMenuItems));
                mainViewModel.RaisePropertyChanged(nameof(mainViewModel.VendorDataMenuText));
                mainViewModel.RaisePropertyChanged(nameof(mainViewModel.VendorDataMenuGlyph));
                mainViewModel.RaisePropertyChanged(nameof(mainViewModel.HasAdditionalVendorCatalogs));
                mainViewModel.RaisePropertyChanged(nameof(mainViewModel.ShowSingleVendorDataMenu));
                mainViewModel.RaisePropertyChanged(nameof(mainViewModel.VendorCatalogMenuItems));
                mainViewModel.RaisePropertyChanged(nameof(mainViewModel.POSDataMenuText));
                mainViewModel.RaisePropertyChanged(nameof(mainViewModel.ResetVendorDataMenuText));
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error refreshing menu items");
            throw;
        }
    }

    private async Task RefreshSelectionBoxesAsync(MainMMViewModel mainViewModel)
    {
        try
        {
            _logger.LogInformation("Refreshing selection boxes");
            
            // Get vendor SKU types
            var databaseService = _serviceProvider.GetService<DatabaseService>();
            if (databaseService != null)
            {
                // The SKU types are fetched before switching to the dispatcher, so the database
                // call does not run inside the UI callback.
                var vendorSkuTypes = await databaseService.GetVendorSkuTypeItemsAsync();
                await _dispatcher.InvokeAsync(() =>
                {
                    mainViewModel.VendorSkuTypeItemList?.Clear();
                    
                    if (vendorSkuTypes?.Any() == true)
                    {
                        foreach (var skuItem in vendorSkuTypes)
                        {
                            mainViewModel.VendorSkuTypeItemList?.Add(skuItem);
                        }
                    }
                    
                    // The selection goes back to index 0 whatever the list now holds, including
                    // when the fetch returned nothing.
                    mainViewModel.VendorSkuTypeSelectedIndex = 0;
                    mainViewModel.RaisePropertyChanged(nameof(mainViewModel.VendorSkuTypeItemList));
                    mainViewModel.RaisePropertyChanged(nameof(mainViewModel.VendorSkuTypeSelectedIndex));
                });
            }
            
            // Refresh selection tabs
            var viewManager = _serviceProvider.GetService<ViewManagerViewModel>();
            if (viewManager != null)
            {
                // InvokeAsync with an async lambda returns an operation whose result is a Task.
                // The first await waits for the lambda to be run and hand back its Task, and the
                // second waits for that Task to finish. Without the second await, this step would
                // move on before the tabs refresh and would not see its exceptions.
                await await _dispatcher.InvokeAsync(async () =>
                {
                    await viewManager.RefreshSelectionTabsAsync();
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error refreshing selection boxes");
            throw;
        }
    }

    private async Task RefreshFuturePricePanelAsync(MainMMViewModel mainViewModel)
    {
        try
        {
            _logger.LogInformation("Refreshing FuturePricePanel");
            
            // Resolved outside the dispatcher. When it is null, the price level list is left
            // untouched.
            var priceLevelListService = _serviceProvider.GetService<IPriceLevelListService>();
            
            // An existing panel is reinitialized in place; only a null panel leads to creating a
            // new one through the factory.
            if (mainViewModel.FuturePricePanel != null)
            {
                // The same double await as above makes the whole panel refresh, including its
                // async initialization, finish before this step returns.
                await await _dispatcher.InvokeAsync(async () =>
                {
                    // Reinitialize the panel
                    await mainViewModel.FuturePricePanel.InitializeFuturePricePanelFullAsync();
                    
                    if (priceLevelListService != null)
                    {
                        // Update price level list
                        var priceLevels = priceLevelListService.GetFuturePriceSetToLevelList();
                        // The existing collection instance is cleared and refilled, so bindings
                        // keep the same reference. The creation path below replaces the collection
                        // instead.
                        mainViewModel.PriceLevelList?.Clear();
                        if (priceLevels?.Any() == true)
                        {
                            foreach (var level in priceLevels)
                            {
                                mainViewModel.PriceLevelList?.Add(level);
                            }
                        }
                    }
                    
                    // Reload cost breaks
                    mainViewModel.FuturePricePanel.LoadCostBreaks();
                    
                    // Reload strategy names
                    mainViewModel.FuturePricePanel.LoadMinMaxStrategyNames();
                    
                    // Reset selections
                    mainViewModel.FuturePricePanel.ResetSelections();
                    
                    // Notify UI of changes
                    mainViewModel.RaisePropertyChanged(nameof(mainViewModel.FuturePricePanel));
                    mainViewModel.RaisePropertyChanged(nameof(mainViewModel.PriceLevelList));
                });
            }
            else
            {
                // Create new panel if it doesn't exist
                await CreateFuturePricePanelAsync(mainViewModel);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error refreshing FuturePricePanel");
            throw;
        }
    }

    private async Task CreateFuturePricePanelAsync(MainMMViewModel mainViewModel)
    {
        try
        {
            // If the factory delegate is not registered, no panel is created and the method
            // returns without error, leaving FuturePricePanel null.
            var futurePricePanelFactory = _serviceProvider.GetService<FuturePricePanelViewModelFullFactoryAsyncDelegate>();
            var priceLevelListService = _serviceProvider.GetService<IPriceLevelListService>();
            
            if (futurePricePanelFactory != null)
            {
                await await _dispatcher.InvokeAsync(async () =>
                {
                    // The new panel is assigned before its initialization runs, so the property
                    // already holds an uninitialized panel while
                    // InitializeFuturePricePanelFullAsync is awaited.
                    mainViewModel.FuturePricePanel = await futurePricePanelFactory();
                    await mainViewModel.FuturePricePanel.InitializeFuturePricePanelFullAsync();
                    
                    if (priceLevelListService != null)
                    {
                        var priceLevels = priceLevelListService.GetFuturePriceSetToLevelList();
                        // A null level list gives an empty collection. Because a new instance is
                        // assigned, the notification below lets bindings pick up the new
                        // reference.
                        mainViewModel.PriceLevelList = new System.Collections.ObjectModel.ObservableCollection<FuturePriceSetToLevel>(priceLevels ?? new List<FuturePriceSetToLevel>());
                    }
                    
                    mainViewModel.RaisePropertyChanged(nameof(mainViewModel.FuturePricePanel));
                    mainViewModel.RaisePropertyChanged(nameof(mainViewModel.PriceLevelList));
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating FuturePricePanel");
            throw;
        }
    }

    private async Task RefreshAdditionalUIComponentsAsync(MainMMViewModel mainViewModel)
    {
        try
        {
            _logger.LogInformation("Refreshing additional UI components");
            
            var applicationSettingsService = _serviceProvider.GetService<ApplicationSettingsService>();
            var fieldSettingsService = _serviceProvider.GetService<IFieldSettingsService>();
            var connectionStringProvider = _serviceProvider.GetService<IConnectionStringProvider>();
            
            // The whole body runs as a dispatcher callback, so the code after each await inside it
            // continues on the UI thread. That allows the direct property sets and
            // UpdateWindowTitle call that follow.
            await await _dispatcher.InvokeAsync(async () =>
            {
                // Clear store change summaries
                mainViewModel.StoreChangeSummaries?.Clear();
                
                // Refresh field mappings if needed
                if (mainViewModel.MainTableColumns != null && fieldSettingsService != null)
                {
                    await fieldSettingsService.RefreshFieldMappingsAsync();
                }
                
                // Refresh summary options
                mainViewModel.RaisePropertyChanged(nameof(mainViewModel.SummaryOptions));
                
                // Update window title with new connection info
                UpdateWindowTitle(mainViewModel, connectionStringProvider);
                
                // Apply stored theme if set
                if (applicationSettingsService != null)
                {
                    // A missing or empty ApplicationTheme setting leaves the current theme
                    // unchanged; only a non-empty name is applied.
                    var themeName = await applicationSettingsService.GetStringAsync("ApplicationTheme", null);
                    if (!string.IsNullOrEmpty(themeName))
                    {
                        mainViewModel.ApplicationThemeName = themeName;
                    }
                }
                
                // Refresh any other UI elements that might depend on connection
                mainViewModel.RaisePropertyChanged(nameof(mainViewModel.CanShowDataAgingView));
                mainViewModel.RaisePropertyChanged(nameof(mainViewModel.ShowGroupSkuDetailInMenu));
                mainViewModel.RaisePropertyChanged(nameof(mainViewModel.EnhancementsMenuVisible));
                mainViewModel.RaisePropertyChanged(nameof(mainViewModel.DRAVEZAConversionMenuIsVisible));
                mainViewModel.RaisePropertyChanged(nameof(mainViewModel.ShowMigrateDRAVEZAMailboxes));
                mainViewModel.RaisePropertyChanged(nameof(mainViewModel.FtpFilesExportVisible));
                mainViewModel.RaisePropertyChanged(nameof(mainViewModel.FtpFilesImportVisible));
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error refreshing additional UI components");
            throw;
        }
    }

    private async Task ClearAndReloadMainDataAsync(MainMMViewModel mainViewModel)
    {
        try
        {
            _logger.LogInformation("Clearing and reloading main data");
            
            // Only resets state: the grid is emptied, focus and scroll position are reset, and the
            // saved selection labels are blanked. No data is fetched in this method.
            await _dispatcher.InvokeAsync(() =>
            {
                // Clear main parent selection grid
                mainViewModel.MainTableList?.Clear();
                mainViewModel.VisibleData = null;
                mainViewModel.FocusedRow = null;
                mainViewModel.CurrentMainTableItem = null;
                
                // Reset grid state
                mainViewModel.MainGridFocusedRowHandle = -1;
                mainViewModel.MainGridTopRowIndex = 0;
                
                // Clear saved selection info
                mainViewModel.LoadedSavedSelectionName = string.Empty;
                mainViewModel.LoadedSavedSelectionNumber = string.Empty;
                
                // Notify UI that data has been cleared
                mainViewModel.RaisePropertyChanged(nameof(mainViewModel.MainTableList));
                mainViewModel.RaisePropertyChanged(nameof(mainViewModel.VisibleData));
                mainViewModel.RaisePropertyChanged(nameof(mainViewModel.FocusedRow));
                mainViewModel.RaisePropertyChanged(nameof(mainViewModel.CurrentMainTableItem));
                mainViewModel.RaisePropertyChanged(nameof(mainViewModel.LoadedSavedSelectionName));
                // LoadedSavedSelectionNameVisible and RecordCountText are raised as well, so
                // bindings to these values re-evaluate after the underlying data is cleared.
                mainViewModel.RaisePropertyChanged(nameof(mainViewModel.LoadedSavedSelectionNameVisible));
                mainViewModel.RaisePropertyChanged(nameof(mainViewModel.RecordCountText));
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error clearing and reloading main data");
            throw;
        }
    }

    /// <summary>
    /// Called from inside the dispatcher callback in RefreshAdditionalUIComponentsAsync, so
    /// WindowTitle is set directly on the UI thread. Any exception falls back to the plain title
    /// instead of propagating, so a bad connection string never aborts that step.
    /// </summary>
    private void UpdateWindowTitle(MainMMViewModel mainViewModel, IConnectionStringProvider connectionStringProvider)
    {
        try
        {
            // Example title: a Data Source of "SRV1" and an Initial Catalog of "Sales" give
            // "AlveTro - SRV1 - Sales". With no active connection the title is just "Margin
            // Master".
            var connectionString = connectionStringProvider?.ActiveConnectionString;
            if (!string.IsNullOrEmpty(connectionString))
            {
                var builder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(connectionString);
                var serverName = builder.DataSource ?? "Unknown Server";
                var databaseName = builder.InitialCatalog ?? "Unknown Database";
                
                mainViewModel.WindowTitle = $"AlveTro - {serverName} - {databaseName}";
            }
            else
            {
                // With a null or empty connection string the title is the plain "AlveTro".
                mainViewModel.WindowTitle = "AlveTro";
            }
            
            mainViewModel.RaisePropertyChanged(nameof(mainViewModel.WindowTitle));
        }
        catch (Exception ex)
        {
            // A malformed connection string makes the builder throw and lands here, still leaving
            // a usable title and raising its change notification.
            _logger.LogError(ex, "Error updating window title");
            mainViewModel.WindowTitle = "AlveTro";
            mainViewModel.RaisePropertyChanged(nameof(mainViewModel.WindowTitle));
        }
    }
}
