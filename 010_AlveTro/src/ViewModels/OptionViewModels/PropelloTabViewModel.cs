/*
 * Edits, tests and saves the settings for a direct Propello connection, and brings saved
 * connections back from the cloud. LoadSettingsAsync copies the stored URL, user and password in
 * under the loading flag and recomputes whether the integration is allowed. When it is,
 * LoadSettingsAsync starts a background cloud count that may auto-fill an empty configuration.
 * SaveAndTestConnection normalises the URL, tests the connection, saves it, reports it to the
 * cloud and shows a report window; RestoreFromCloud fetches a chosen connection and saves it
 * unverified. Only a passing test sets IsVerified; edits, restores and loads clear it.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Constants;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DTO;
using AlveTro.Services;
using AlveTro.Services.Propello;
using AlveTro.ViewModels.OptionViewModels.Base;
using AlveTro.Views;

namespace AlveTro.ViewModels.OptionViewModels;

/// <summary>
/// "Propello" option tab — connection settings, Test, required rights and
/// Restore from Cloud.
/// </summary>
[POCOViewModel]
public class PropelloTabViewModel : OptionsTabViewModelBase, IOptionsTabSettings
{
    /// <summary>
    /// The fields are nullable-typed, but the constructor assigns every one of them, and the
    /// members read them with the null-forgiving operator.
    /// </summary>
    private readonly ILogger<PropelloTabViewModel>? _logger;
    private readonly IPropelloConnectionService? _propello;
    private readonly IPosCredentialService? _posCredentials;
    private readonly IPosConnectionRestoreCoordinator? _restoreCoordinator;

    public PropelloTabViewModel(
        ILogger<PropelloTabViewModel> logger,
        IPropelloConnectionService propello,
        IPosCredentialService posCredentials,
        IPosConnectionRestoreCoordinator restoreCoordinator)
    {
        _logger = logger;
        _propello = propello;
        _posCredentials = posCredentials;
        _restoreCoordinator = restoreCoordinator;
    }

    /// <summary>
    /// These defaults are shown when no field has focus, and ShowFieldHelp falls back to them for
    /// any field name it does not recognise.
    /// </summary>
    private const string DefaultHelpTitle = "About these settings";
    private const string DefaultHelpText =
        "Click into a field for details about it. Settings are saved after a successful Save & Test.";

    #region Binding Properties

    public virtual string? Url { get; set; }
    public virtual string? Username { get; set; }
    public virtual string? Password { get; set; }
    public virtual bool IsTesting { get; set; }
    /// <summary>
    /// True once a candidate connection has been verified against Propello
    /// during this session.
    /// </summary>
    public virtual bool IsVerified { get; set; }
    /// <summary>
    /// Progress text shown under the Save &amp; Test button while connecting.
    /// </summary>
    public virtual string? TestStepStatus { get; set; }

    /// <summary>Informational summary of the Propello rights the user needs.</summary>
    public string RequiredRightsText =>
        "The Propello user needs: Product access, \"save grid profiles\", Alert Overview, " +
        "Pricing / Price Review, and the Task Log viewer.";

    #region Help panel

    /// <summary>Title of the right-hand help panel (shows the focused field's name).</summary>
    public virtual string HelpTitle { get; set; } = DefaultHelpTitle;

    /// <summary>Body text of the right-hand help panel.</summary>
    public virtual string HelpText { get; set; } = DefaultHelpText;

    /// <summary>
    /// Fills the right-hand help panel for the given field.
    /// </summary>
    [Command]
    public void ShowFieldHelp(string field)
    {
        (HelpTitle, HelpText) = field switch
        {
            "Url" => ("Propello URL",
                "The web address you use to sign in to Propello. Every store's address has the form\n\n" +
                "    https://<yourstore>.epicorretailcloud.com\n\n" +
                "You can enter just the part before .epicorretailcloud.com (for example: yourstore) or paste the whole address from your browser - AlveTro tidies it up either way."),
            "Username" => ("Username",
                "The Propello user name AlveTro will sign in with. We recommend a dedicated Propello user " +
                "for AlveTro rather than a person's own login, so the connection keeps working when staff change.\n\n" +
                "Propello rights this user needs: " + RequiredRightsText),
            "Password" => ("Password",
                "The password for that Propello user. It is stored encrypted on this computer and backed up " +
                "to the LorraBex cloud so support can help you restore the connection.\n\n" +
                "If the password is changed in Propello, come back here, enter the new one and click Save & Test."),
            _ => (DefaultHelpTitle, DefaultHelpText)
        };
    }

    #endregion

    /// <summary>Changing any of the three fields makes the saved verification stale.</summary>
    protected void OnUrlChanged()
    {
        // DevExpress POCO calls this after Url changes. While LoadSettingsAsync copies stored
        // values in, the loading flag is set, so a load alone does not clear verification. Any
        // later write clears it, including a programmatic one.
        if (_isLoading) return;
        IsVerified = false;
    }
    protected void OnUsernameChanged()
    {
        // Follows the same rule as OnUrlChanged.
        if (_isLoading) return;
        IsVerified = false;
    }
    protected void OnPasswordChanged()
    {
        if (_isLoading) return;
        IsVerified = false;
    }

    /// <summary>
    /// True when the direct Propello integration is allowed.
    /// </summary>
    public virtual bool IsApiEnabled { get; set; }
    /// <summary>
    /// Always equals IsApiEnabled, because RefreshGateState sets the two together.
    /// </summary>
    public virtual bool CanEditConnection { get; set; }

    public string EnableButtonText => "Enable API";
    public string DisableButtonText => "Disable API";

    /// <summary>Persists the enable switch and refreshes the gated state.</summary>
    public async Task SetApiEnabledAsync(bool enabled)
    {
        // A failed save is logged and swallowed. The gate is then recomputed from the service's
        // reported availability, so IsApiEnabled shows what the service reports, not necessarily
        // the value that was requested.
        try
        {
            await _propello!.SetEnabledAsync(enabled);
        }
        catch (Exception ex)
        {
            _logger!.LogError(ex, "Could not save the Propello API switch");
        }
        RefreshGateState();

        // The cloud count is started fire-and-forget. It catches its own failures and records them
        // as a count of -1.
        if (IsApiEnabled)
        {
            _ = RefreshCloudConnectionCountAsync();
        }
    }

    private void RefreshGateState()
    {
        // Both flags come from the availability policy. The two CanExecute refreshes are needed
        // because the CanX methods read state such as service availability, which does not notify
        // the commands by itself.
        IsApiEnabled = PropelloDirectIntegrationPolicy.IsAllowed(_propello!.GetAvailability());
        CanEditConnection = IsApiEnabled;
        this.RaiseCanExecuteChanged(x => x.SaveAndTestConnection());
        this.RaiseCanExecuteChanged(x => x.RestoreFromCloud());
    }

    #endregion

    #region Commands

    /// <summary>
    /// Disabled mid-test and while the direct integration is not allowed.
    /// </summary>
    public bool CanSaveAndTestConnection() => !IsTesting && PropelloDirectIntegrationPolicy.IsAllowed(_propello!.GetAvailability());

    /// <summary>
    /// Normalizes the URL, tests the connection, saves the settings and
    /// reports the connection to the cloud.
    /// </summary>
    [Command]
    public async Task SaveAndTestConnection()
    {
        Uri baseUri;
        try
        {
            // Only ArgumentException is caught here. It is shown as a warning and the command ends
            // before IsTesting is touched; any other exception type from Normalize propagates.
            baseUri = PropelloUrlNormalizer.Normalize(Url);
        }
        catch (ArgumentException ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Propello Connection",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // A whitespace-only value counts as missing. The username is trimmed when the candidate is
        // built, but the password is used exactly as typed.
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(Password))
        {
            System.Windows.MessageBox.Show("Please enter the Propello username and password.", "Propello Connection",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        var candidate = new PropelloConnectionSettings(baseUri.ToString(), Username.Trim(), Password!);
        // These three carry the outcome out of the try block. The report window is therefore shown
        // only after the finally block has reset IsTesting and the progress line.
        PropelloTestResult? passed = null;
        PropelloUserError? failed = null;
        Exception? failure = null;

        try
        {
            // IsTesting is read by both CanX methods and by the cloud auto-restore check.
            // IsVerified stays off until this attempt passes.
            IsTesting = true;
            IsVerified = false;
            TestStepStatus = "Connecting to Propello...";
            // Each progress report is mapped to a status line and posted to the UI dispatcher
            // through OnUi.
            var progress = new Progress<PropelloProgressInfo>(p => OnUi(() => TestStepStatus = PropelloSplashProgress.Map(p).Status));
            // The test runs before the save, so if TestConnectionAsync throws, SaveSettingsAsync
            // is skipped and nothing is stored.
            passed = await _propello!.TestConnectionAsync(candidate, progress, CancellationToken.None);
            await _propello.SaveSettingsAsync(candidate);
            // Store the trimmed URL back so it shows what was saved.
            Url = baseUri.ToString();
            // This must come after the Url write-back above. Writing Url clears IsVerified through
            // OnUrlChanged, so swapping the two lines would leave a passing test shown as
            // unverified.
            IsVerified = true;

            // Keep a validated copy in the LorraBex cloud for support.
            await _posCredentials!.ReportConnectionAsync(
                PosCredentialDescriptor.ForPropello(candidate.Url, candidate.Username, candidate.Password));
            // Raises the count to at least 1 so that Restore is available: 0 becomes 1, -1 becomes
            // 1, and 3 stays 3. The change fires OnCloudConnectionCountChanged.
            CloudConnectionCount = Math.Max(1, CloudConnectionCount);

            _logger!.LogInformation(
                "Propello connection verified for {Host} as {User}: view {View} ({Columns} columns, created={Created})",
                passed.Host, passed.Username, passed.ViewName, passed.ColumnCount, passed.ViewCreated);
        }
        catch (Exception ex)
        {
            failure = ex;
            // If the cloud report above throws, this catch still runs after the settings were
            // saved and IsVerified was set. In that case both passed and failed are set, and the
            // FAIL branch below is shown.
            failed = _propello!.Describe(ex, CancellationToken.None);
            _logger!.LogWarning(ex, "Propello connection test failed: {Title}", failed.Title);
        }
        finally
        {
            // Runs on success and failure alike, so the busy state and the progress text never
            // stick.
            IsTesting = false;
            TestStepStatus = string.Empty;
        }

        // Success needs a passing test and no later exception. With passed non-null and failed
        // also set, control falls to the FAIL branch.
        if (passed is not null && failed is null)
        {
            ConnectionReportWindow.ShowReport("Propello Connection", $"OK  {passed.Headline}",
                $"{passed.Detail}\n\nSettings saved. Data > Get POS Data will now download directly from Propello.", false);
        }
        else if (failed is not null)
        {
            // The failure body ends with the full exception text. It shows the normalised URL and
            // the username as typed, not trimmed.
            ConnectionReportWindow.ShowReport("Propello Connection", $"FAIL  {failed.Title}",
                $"{failed.Message}\n\nURL: {baseUri}\nUser: {Username}\n\n{failure}", true);
        }
    }

    #region Cloud restore

    /// <summary>
    /// Number of Propello connections saved in the cloud for this store.
    /// -1 = the cloud could not be reached.
    /// </summary>
    public virtual int CloudConnectionCount { get; set; }
    /// <summary>Tooltip explaining state (nobody saved / one only / count).</summary>
    public virtual string? RestoreFromCloudToolTip { get; set; }

    /// <summary>
    /// Disabled mid-test, while the API is off, or when the cloud holds no
    /// connection for this store.
    /// </summary>
    public bool CanRestoreFromCloud() => !IsTesting && IsApiEnabled && CloudConnectionCount != 0;

    /// <summary>
    /// POCO calls this whenever CloudConnectionCount changes. For example, 3 gives the "3 Propello
    /// connections..." tooltip, and -1 falls to the generic text. The CanExecute refresh is needed
    /// because CanRestoreFromCloud reads the count. Since only 0 disables Restore, -1 leaves it
    /// enabled.
    /// </summary>
    protected void OnCloudConnectionCountChanged()
    {
        RestoreFromCloudToolTip = CloudConnectionCount switch
        {
            0 => "No Propello connection has been saved to the cloud for this store yet. " +
                 "One is saved automatically after a successful Save & Test.",
            1 => "1 Propello connection is saved in the cloud for this store - restore it here",
            > 1 => $"{CloudConnectionCount} Propello connections are saved in the cloud for this store - pick one to restore",
            _ => "Restore a previously validated Propello connection saved in the cloud"
        };
        this.RaiseCanExecuteChanged(x => x.RestoreFromCloud());
    }

    private async Task RefreshCloudConnectionCountAsync()
    {
        try
        {
            // Only connections of the "Propello" kind are listed, and the count is stored before
            // any auto-restore runs.
            var connections = await _posCredentials!.ListAsync(new[] { "Propello" });
            CloudConnectionCount = connections.Count;

            // With nothing saved on this computer yet, the store's most recently validated
            // connection is loaded automatically. IsVerified stays off, so the user still
            // clicks Save & Test once.
            if (connections.Count > 0 && IsApiEnabled && !_propello!.GetSettings().IsConfigured && !IsTesting)
            {
                // Picks the most recently validated connection. First cannot throw here, because
                // Count > 0 was checked just above.
                var latest = connections.OrderByDescending(x => x.LastValidatedUtc).First();
                var secret = await _posCredentials.GetSecretAsync(latest.Id);
                // A missing secret, or a blank server or username, skips the auto-fill. A blank
                // password is accepted.
                if (secret is not null && !string.IsNullOrWhiteSpace(secret.ServerName) && !string.IsNullOrWhiteSpace(secret.Username))
                {
                    Url = secret.ServerName;
                    Username = secret.Username;
                    Password = secret.Password;
                    // The restored values are saved at once, before any test. The explicit
                    // IsVerified = false also covers the case where the field assignments did not
                    // change any value.
                    await _propello.SaveSettingsAsync(new PropelloConnectionSettings(Url ?? string.Empty, Username ?? string.Empty, Password ?? string.Empty));
                    IsVerified = false;
                    HelpTitle = "Connection restored from the cloud";
                    HelpText = $"The Propello connection last validated on {latest.LastValidatedUtc.ToLocalTime():g} ({secret.Username} at {secret.ServerName}) " +
                               "was loaded automatically because nothing was saved on this computer yet.\n\n" +
                               "Click Save & Test to verify it.";
                    _logger!.LogInformation("Auto-restored Propello connection from cloud (Id={Id})", latest.Id);
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure here, including one during auto-restore after the count was already set,
            // overwrites the count with -1.
            _logger!.LogDebug(ex, "Could not list cloud Propello connections");
            CloudConnectionCount = -1;
        }
    }

    /// <summary>
    /// Pulls a previously validated Propello connection from the cloud into
    /// the form and saves it; the user verifies it with Save &amp; Test.
    /// </summary>
    [Command]
    public async Task RestoreFromCloud()
    {
        // Only a count of exactly 0 stops here. A count of -1, meaning the cloud was unreachable,
        // still lets the user try.
        if (CloudConnectionCount == 0)
        {
            System.Windows.MessageBox.Show(
                "No Propello connection has been saved to the cloud for this store yet.\n\n" +
                "A connection is saved automatically after a successful Save & Test.",
                "Restore Connection", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        // The coordinator does the picking and fetching. A null result ends the command with
        // nothing changed.
        var secret = await _restoreCoordinator!.PickAndFetchAsync("Propello", "Web");
        if (secret is null)
        {
            return;
        }

        Url = secret.ServerName;
        Username = secret.Username;
        Password = secret.Password;
        // Unlike Save & Test, this saves the connection before it has been tested, which is why
        // IsVerified is cleared afterwards.
        await _propello!.SaveSettingsAsync(new PropelloConnectionSettings(Url ?? string.Empty, Username ?? string.Empty, Password ?? string.Empty));
        IsVerified = false;
        _logger!.LogInformation("Restored Propello connection from cloud (Id={Id})", secret.Id);
        System.Windows.MessageBox.Show(
            "Propello connection restored from the cloud. Click Save & Test to verify.",
            "Restore Connection", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    #endregion

    /// <summary>
    /// Marshals an action to the UI thread.
    /// </summary>
    private static void OnUi(Action action) => System.Windows.Application.Current?.Dispatcher.BeginInvoke(action);

    #endregion

    #region IOptionsTabSettings Implementation

    /// <inheritdoc />
    public Task LoadSettingsAsync()
    {
        // The whole body is synchronous. The loading flag stops the OnXChanged handlers from
        // acting, and any load error is logged rather than thrown.
        IsBusy = true;
        _isLoading = true;
        try
        {
            var settings = _propello!.GetSettings();
            Url = settings.Url;
            Username = settings.Username;
            Password = settings.Password;
            // Every load resets verification, so a verified state lasts only until the tab is
            // loaded again.
            IsVerified = false;
            RefreshGateState();
        }
        catch (Exception ex)
        {
            _logger!.LogError(ex, "Error loading Propello settings");
        }
        finally
        {
            _isLoading = false;
            IsBusy = false;
        }

        // The cloud count runs after the flags are cleared, so its auto-fill does count as an
        // edit. It is not awaited, so the returned task completes before it finishes.
        if (IsApiEnabled)
        {
            _ = RefreshCloudConnectionCountAsync();
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task SaveSettingsAsync() => Task.CompletedTask;

    #endregion
}
