using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Services.Background;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using Velopack;

namespace AlveTro.Services.Background;

/// <summary>
/// Gathers what the decision needs on the client, decides, and when the user agrees, installs and
/// starts the Background Service.
/// </summary>
public sealed class ServiceInstallOfferService
{
    private const string OfferUrl = "api/updates/service-install-offer";

    /// <summary>The schedule the installer uses when none was configured.</summary>
    private const string DefaultUpdatesTime = "04:00";

    private readonly ILogger<ServiceInstallOfferService> _logger;
    private readonly AlveTro.Common.Services.IApplicationSettingsService _applicationSettingsService;
    private readonly IApiClientService _apiClientService;
    private readonly BackgroundWindowsServiceController _serviceController;

    public ServiceInstallOfferService(
        ILogger<ServiceInstallOfferService> logger,
        AlveTro.Common.Services.IApplicationSettingsService applicationSettingsService,
        IApiClientService apiClientService,
        BackgroundWindowsServiceController serviceController)
    {
        _logger = logger;
        _applicationSettingsService = applicationSettingsService;
        _apiClientService = apiClientService;
        _serviceController = serviceController;
    }

    private static string StatePath => ServiceInstallOfferState.DefaultPath;

    private static string CurrentVersion => AlveTroVersionSettings.ProgramVersionSemVer;

    /// <summary>
    /// True when the user should be asked. Never throws and never blocks startup: any failure to
    /// evaluate it simply means the question is not shown this time.
    /// </summary>
    public async Task<bool> ShouldAskAsync(bool isUnattended, bool hasUpdateProblem)
    {
        try
        {
            // Every input is gathered inside the try, so a failing settings, service or database
            // probe counts as "do not ask" rather than breaking startup.
            ServiceInstallOfferInputs inputs = new(
                IsVelopackInstall: InstallDirectoryUnlocker.InstallRootOf(Environment.ProcessPath) is not null,
                IsUnattended: isUnattended,
                IsDemoLicense: _applicationSettingsService.GetDemoLicense(),
                ServiceInstalled: _serviceController.IsInstalled(),
                LocalSystemCanConnect: LocalSystemSqlReach.CanLocalSystemConnect(DatabaseConnections.LoadSettings().ActiveMM3ConnectionString),
                HasUpdateProblem: hasUpdateProblem,
                CurrentVersion: CurrentVersion,
                State: ServiceInstallOfferState.Load(StatePath));

            // The local policy runs before the server call, so a PC that would never ask makes no
            // network request.
            if (!ServiceInstallOfferPolicy.ShouldAsk(inputs))
            {
                _logger.LogDebug("Background Service install question not asked on this PC ({Inputs})", inputs);
                return false;
            }

            // The empty body is deliberate; the server decides the rollout on its own.
            OfferResponse? response = await _apiClientService
                .PostAndGetAsync<object, OfferResponse>(OfferUrl, new { })
                .ConfigureAwait(false);

            // A null response or a missing body is treated as "do not ask".
            bool offer = response?.Offer ?? false;

            _logger.LogInformation(
                "Background Service install question: Manager rollout says {Offer}", offer ? "ask" : "do not ask");

            return offer;
        }
        catch (Exception ex)
        {
            // Logged at debug only because a failure here just skips the question for this run.
            _logger.LogDebug(ex, "Could not decide whether to ask about the Background Service");
            return false;
        }
    }

    /// <summary>Records that the user answered for this version, so the question is not shown again.</summary>
    public void RecordAsked(bool dontAskAgain)
    {
        try
        {
            // Overwrites any earlier state, so answering again with false clears a previous "don't
            // ask again".
            new ServiceInstallOfferState(CurrentVersion, dontAskAgain).Save(StatePath);
        }
        catch (Exception ex)
        {
            // Swallowed so a failed write never disturbs the dialog flow; the cost is that the
            // question returns on the next start.
            _logger.LogWarning(ex, "Could not record the answer to the Background Service install question");
        }
    }

    /// <summary>
    /// Installs and starts the Background Service in the safe default posture: silent updates on,
    /// data updates left where they are.
    /// Runs the install on a thread-pool thread because it elevates.
    /// </summary>
    public async Task<bool> InstallForSilentUpdatesAsync()
    {
        // Install returning false covers both a cancelled elevation prompt and a failed install;
        // nothing after this runs in that case.
        bool installed = await Task.Run(() => _serviceController.Install())
            .ConfigureAwait(false);

        if (!installed)
        {
            _logger.LogWarning("Background Service was not installed from the first-run question (UAC cancelled or install failed)");
            return false;
        }

        // The whole point of asking is silent updates, so they are switched on.
        // Data updates are deliberately untouched.
        await _applicationSettingsService.SetValueAsync(ApplicationSettingKey.BackgroundSilentUpdates, true)
            .ConfigureAwait(false);

        // Updates are enabled only after a successful install, so settings never claim a service
        // that is not there.
        await _applicationSettingsService.SetValueAsync(ApplicationSettingKey.BackgroundUpdatesEnabled, true)
            .ConfigureAwait(false);

        // A schedule with no days would mean a pass that can never run, and a blank time makes the
        // service fall back silently; put both in a usable shape.
        if (BackgroundSchedule.ParseDays(
                _applicationSettingsService.GetValue(ApplicationSettingKey.BackgroundUpdateDays, string.Empty)).Count == 0)
        {
            // Fills in every day of the week, only when the stored value parses to no days; an
            // existing selection is kept.
            await _applicationSettingsService.SetValueAsync(
                    ApplicationSettingKey.BackgroundUpdateDays,
                    BackgroundSchedule.FormatDays((DayOfWeek[])Enum.GetValues(typeof(DayOfWeek))))
                .ConfigureAwait(false);
        }

        // An existing time is kept; only a blank or whitespace value is replaced with the default.
        if (string.IsNullOrWhiteSpace(_applicationSettingsService.GetValue(ApplicationSettingKey.BackgroundUpdateTime, string.Empty)))
        {
            await _applicationSettingsService.SetValueAsync(
                    ApplicationSettingKey.BackgroundUpdateTime, DefaultUpdatesTime)
                .ConfigureAwait(false);
        }

        // Runs last so database access for the service account is granted only once the service
        // exists and its settings are in place.
        await ServiceAccountDatabaseAccess.EnsureAsync(
            DatabaseConnections.LoadSettings().ActiveMM3ConnectionString,
            _logger).ConfigureAwait(false);

        _logger.LogInformation("Background Service installed from the first-run question; silent updates are on, data updates unchanged");

        return true;
    }

    private sealed record OfferResponse(bool Offer);
}
