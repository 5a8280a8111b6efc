/*
 * Edits a list of point-of-sale database connections and one average-cost flag for an options tab.
 * LoadSettingsAsync reads numbered connection entries from the global file into Connections.
 * SaveSettingsAsync writes them back by position and deletes leftover higher numbers, using
 * loadedConnectionCount as the count last read or written. Each connection view model is wired
 * through SubscribeToConnection, so its edits and its delete and test clicks flow back here, and a
 * delete renumbers the rest to stay 1..N. RestoreFromCloud and the test handler both end by
 * calling SaveSettingsAsync, which writes only when IsDirty is set.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Services;
using AlveTro.Services;
using AlveTro.ViewModels.OptionViewModels.Base;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.Common;
using System.Windows;

namespace AlveTro.ViewModels.OptionViewModels;

/// <summary>
/// Backs the SpruceNet/IxvatecMax option tab. One tab holds the POS database
/// connections plus the average cost toggle; each connection is edited through its
/// own <see cref="SpruceIxvatecConnectionViewModel"/>.
/// </summary>
[POCOViewModel]
public class SpruceIxvatecTabViewModel : OptionsTabViewModelBase, IOptionsTabSettings
{
    private readonly ILogger<SpruceIxvatecTabViewModel> logger;
    private readonly IGlobalFileConfigService globalFileConfigService;
    private readonly IPosCredentialService posCredentialService;
    private readonly IPosConnectionRestoreCoordinator restoreCoordinator;
    private readonly IApplicationSettingsService applicationSettingsService;
    /// <summary>
    /// Number of stored CLOUDCONNECTION keys as of the last load or save; SaveSettingsAsync deletes
    /// the keys above the current count up to this value.
    /// </summary>
    private int loadedConnectionCount;

    public virtual ObservableCollection<SpruceIxvatecConnectionViewModel> Connections { get; set; } = new();

    public SpruceIxvatecTabViewModel(
        ILogger<SpruceIxvatecTabViewModel> logger,
        IGlobalFileConfigService globalFileConfigService,
        IPosCredentialService posCredentialService,
        IPosConnectionRestoreCoordinator restoreCoordinator,
        IApplicationSettingsService applicationSettingsService)
    {
        this.logger = logger;
        this.globalFileConfigService = globalFileConfigService;
        this.posCredentialService = posCredentialService;
        this.restoreCoordinator = restoreCoordinator;
        this.applicationSettingsService = applicationSettingsService;
    }

    public virtual bool UseAverageCost { get; set; }

    // Average Cost only applies to Ixvatec environments.
    public virtual bool ShowItemCost { get; set; }

    /// <summary>
    /// DevExpress POCO view models call On&lt;Property&gt;Changed after a virtual property changes,
    /// so toggling UseAverageCost marks the tab dirty.
    /// </summary>
    protected void OnUseAverageCostChanged() => IsDirty = true;

    #region IOptionsTabSettings
    public async Task LoadSettingsAsync()
    {
        IsBusy = true;

        try
        {
            // The average cost toggle is shown, and saved, only when the point-of-sale system is
            // Ixvatec.
            ShowItemCost = applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.IxvaTec;
            // This assignment fires OnUseAverageCostChanged and sets IsDirty, which is why load
            // clears IsDirty only after all reads are done.
            UseAverageCost = applicationSettingsService.GetValue<bool>(ApplicationSettingKey.SpruceIxvatecAverageCost, false);

            // Replacing the collection rather than clearing it raises a change notification for
            // Connections itself, so bindings pick up the new list.
            Connections = new ObservableCollection<SpruceIxvatecConnectionViewModel>();

            // Connections are stored one per global-file key (CLOUDCONNECTION-1..N); read
            // until the first missing number.
            int connectionNumber = 1;
            while (true)
            {
                var key = $"CLOUDCONNECTION-{connectionNumber}";
                var json = await globalFileConfigService.GetValueAsync<string>(
                    "SETTINGS",
                    "SPRUCEIXVATEC",
                    key,
                    string.Empty);

                // An empty or missing value ends the scan, so a gap stops it: with keys 1, 2 and 4
                // stored, only 1 and 2 are loaded.
                if (string.IsNullOrEmpty(json))
                    break;

                var conn = SpruceIxvatecConnectionViewModel.Create(json, connectionNumber);
                SubscribeToConnection(conn);
                Connections.Add(conn);
                connectionNumber++;
            }

            // An empty store still yields one blank, active connection that uses an IP address; it
            // counts in loadedConnectionCount and is written on the next dirty save.
            if (Connections.Count == 0)
                AddNewConnection();

            loadedConnectionCount = Connections.Count;

            IsDirty = false;
            logger.LogDebug("SpruceNet/IxvatecMax settings loaded with {Count} connections", Connections.Count);
        }
        catch (Exception ex)
        {
            // Load failures are only logged; Connections keeps whatever entries were added before
            // the error.
            logger.LogError(ex, "Error loading SpruceNet/IxvatecMax settings");
        }
        finally
        {
            IsBusy = false;
        }
    }

    public async Task SaveSettingsAsync()
    {
        // Nothing is written unless something has marked the tab dirty, so callers that must
        // persist set IsDirty first.
        if (!IsDirty)
            return;

        try
        {
            // Only Ixvatec environments use the tab-level average cost toggle.
            if (ShowItemCost)
                applicationSettingsService.SetValue(ApplicationSettingKey.SpruceIxvatecAverageCost, UseAverageCost);

            // Keys are written by list position, not by each connection's ConnectionNumber; the
            // delete handler keeps the two equal.
            for (int i = 0; i < Connections.Count; i++)
            {
                var key = $"CLOUDCONNECTION-{i + 1}";
                var json = Connections[i].asJSON();
                await globalFileConfigService.SetValueAsync(
                    "SETTINGS",
                    "SPRUCEIXVATEC",
                    key,
                    json);
            }

            // Sync deletions: remove stored entries that are no longer in the list.
            for (int i = Connections.Count + 1; i <= loadedConnectionCount; i++)
                await globalFileConfigService.DeleteKeyAsync(
                    "SETTINGS",
                    "SPRUCEIXVATEC",
                    $"CLOUDCONNECTION-{i}");

            // Example: three keys were loaded and one connection was deleted, so key 3 was removed
            // above; recording 2 here means the next save deletes nothing more.
            loadedConnectionCount = Connections.Count;

            IsDirty = false;
            logger.LogInformation("SpruceNet/IxvatecMax settings saved with {Count} connections", Connections.Count);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error saving SpruceNet/IxvatecMax settings");
            // Unlike load, save errors are rethrown after logging, so they reach callers such as
            // RestoreFromCloud and the test handler.
            throw;
        }
    }
    #endregion

    [Command]
    public void AddConnection()
    {
        AddNewConnection();
        IsDirty = true;
    }

    [Command]
    public async Task RestoreFromCloud()
    {
        var secret = await restoreCoordinator.PickAndFetchAsync(
            applicationSettingsService.PointOfSaleSystemType.ToString(), null);
        // A null secret from PickAndFetchAsync ends the restore with the tab unchanged.
        if (secret is null) return;

        // The UseIPAddress flag comes from the secret's extras JSON and defaults to true; it
        // decides whether ServerName fills IPAddress or Domain, and the other is left empty.
        var useIp = PosCredentialDescriptor.GetExtraBool(
            secret.ExtrasJson,
            nameof(SpruceIxvatecConnectionPOCO.UseIPAddress),
            true);

        var dto = new SpruceIxvatecConnectionPOCO
        {
            Active           = true,
            UseIPAddress     = useIp,
            IPAddress        = useIp ? (secret.ServerName ?? string.Empty) : string.Empty,
            Domain           = useIp ? string.Empty : (secret.ServerName ?? string.Empty),
            DatabaseName     = secret.DatabaseName ?? string.Empty,
            Username         = secret.Username     ?? string.Empty,
            Password         = secret.Password     ?? string.Empty
        };

        // The restored entry takes the next number and is marked dirty so that the save below
        // writes it, together with any other pending edits.
        var conn = SpruceIxvatecConnectionViewModel.Create(dto, Connections.Count + 1);
        SubscribeToConnection(conn);
        Connections.Add(conn);
        IsDirty = true;
        await SaveSettingsAsync();

        logger.LogInformation("Restored Spruce/Ixvatec connection from cloud (Id={Id})", secret.Id);
        MessageBox.Show(
            $"Connection restored from the cloud as Connection {conn.ConnectionNumber}. " +
            "Use Test to verify.",
            "Restore Connection",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// The new number follows Connections.Count, which stays correct because the list is kept
    /// numbered 1..N.
    /// </summary>
    private void AddNewConnection()
    {
        var number = Connections.Count + 1;
        var newConn = SpruceIxvatecConnectionViewModel.Create(new SpruceIxvatecConnectionPOCO { Active = true, UseIPAddress = true }, number);
        SubscribeToConnection(newConn);
        Connections.Add(newConn);
    }

    private void SubscribeToConnection(SpruceIxvatecConnectionViewModel conn)
    {
        // Every connection put into Connections goes through here, so that its edits mark the tab
        // dirty and its button events reach this view model.
        conn.OnDeleteButtonClicked += Connection_OnDeleteButtonClicked;
        conn.OnTestButtonClicked += Connection_OnTestButtonClicked;
        conn.PropertyChanged += Connection_PropertyChanged;
    }

    private void UnsubscribeFromConnection(SpruceIxvatecConnectionViewModel conn)
    {
        conn.OnDeleteButtonClicked -= Connection_OnDeleteButtonClicked;
        conn.OnTestButtonClicked -= Connection_OnTestButtonClicked;
        conn.PropertyChanged -= Connection_PropertyChanged;
    }

    /// <summary>
    /// Any property change on any connection, whatever its name, marks the tab dirty.
    /// </summary>
    private void Connection_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        IsDirty = true;
    }

    private void Connection_OnDeleteButtonClicked(object? sender, SpruceIxvatecConnectionViewModel conn)
    {
        // Ignores events for connections that are no longer in the list.
        if (conn is null || !Connections.Contains(conn))
            return;

        UnsubscribeFromConnection(conn);
        Connections.Remove(conn);
        // Example: deleting connection 2 of 3 leaves numbers [1, 3]. Index 1 expects 2, so that
        // entry is rebuilt from its JSON as number 2 and its handlers move to the new instance,
        // while entries already in place are kept.
        for (int i = 0; i < Connections.Count; i++)
        {
            var existing = Connections[i];
            if (existing.ConnectionNumber == i + 1)
                continue;
            var renumbered = SpruceIxvatecConnectionViewModel.Create(existing.asJSON(), i + 1);
            UnsubscribeFromConnection(existing);
            SubscribeToConnection(renumbered);
            Connections[i] = renumbered;
        }
        IsDirty = true;
    }

    /// <summary>
    /// As an async void event handler, it must catch every failure itself, because an exception
    /// cannot reach whoever raised the event.
    /// </summary>
    private async void Connection_OnTestButtonClicked(object? sender, SpruceIxvatecConnectionViewModel conn)
    {
        if (conn is null)
            return;

        // Only the server field chosen by UseIPAddress is checked; the other one may be blank.
        var serverField = conn.UseIPAddress ? conn.IPAddress : conn.Domain;
        if (string.IsNullOrWhiteSpace(serverField) ||
            string.IsNullOrWhiteSpace(conn.DatabaseName) ||
            string.IsNullOrWhiteSpace(conn.Username) ||
            string.IsNullOrWhiteSpace(conn.Password))
        {
            MessageBox.Show("Please fill in all connection fields (Server/IP, Database, Username, Password).",
                "Test Connection", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // The connection string comes from the connection view model, and the SqlConnection is
            // disposed when execution leaves the try block.
            var rs = conn.ToRSConnectionStringSetting;
            await using var sqlConn = new SqlConnection(rs.ConnectionString);
            // SqlTransientRetry runs the open with the logger and a label; if it finally throws,
            // the catch below shows the error and nothing is saved or reported.
            await SqlTransientRetry.RunAsync(async () =>
            {
                await sqlConn.OpenAsync();
                return true;
            }, logger, $"Spruce/Ixvatec connection {conn.ConnectionNumber} test");

            // Valid: persist the settings file, then send credentials to the cloud.
            await SaveSettingsAsync();
            // The preceding save writes only if the tab is dirty. The credentials are reported
            // with both IPAddress and Domain plus the UseIPAddress flag.
            posCredentialService.ReportConnectionAsync(
                PosCredentialDescriptor.ForSpruceIxvaTec(
                    applicationSettingsService.PointOfSaleSystemType.ToString(),
                    conn.IPAddress, conn.Domain, conn.UseIPAddress,
                    conn.DatabaseName, conn.Username, conn.Password,
                    conn.ConnectionNumber));

            MessageBox.Show($"Connection {conn.ConnectionNumber} is valid.", "Test Connection",
                MessageBoxButton.OK, MessageBoxImage.Information);
            logger.LogInformation("Spruce/Ixvatec connection {Number} test succeeded", conn.ConnectionNumber);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Spruce/Ixvatec connection {Number} test failed", conn.ConnectionNumber);
            // The message shown comes from whichever step failed, whether the open or the save.
            MessageBox.Show($"Connection {conn.ConnectionNumber} failed:\n{ex.Message}", "Test Connection",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
