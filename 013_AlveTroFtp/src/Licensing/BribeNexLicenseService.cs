/*
 * Reads the runtime license keys for the BribeNex and RaldaRix components from the
 * NSoftwareLicenses configuration section and exposes them as trimmed strings. The constructor
 * loads them once, and InitializeAsync reloads them and logs whether the BribeNex key is present.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace AlveTro.Ftp.Licensing;

public class BribeNexLicenseService : IBribeNexLicenseService
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<BribeNexLicenseService> _logger;

    public string BribeNex { get; private set; } = "";
    public string RaldaRix { get; private set; } = "";

    public BribeNexLicenseService(IConfiguration configuration, ILogger<BribeNexLicenseService> logger)
    {
        _configuration = configuration;
        _logger = logger;
        LoadFromConfiguration();
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. Only the BribeNex key decides which message
    /// is logged.
    /// </summary>
    public Task InitializeAsync()
    {
        LoadFromConfiguration();

        if (!string.IsNullOrEmpty(BribeNex))
            _logger.LogInformation("BribeNex licenses loaded from configuration");
        else
            _logger.LogWarning("BribeNex licenses unavailable — NSoftwareLicenses section is empty");

        return Task.CompletedTask;
    }

    /// <summary>
    /// A missing key becomes an empty string. A configuration error is logged and leaves the
    /// previously loaded values in place.
    /// </summary>
    private void LoadFromConfiguration()
    {
        try
        {
            BribeNex = (_configuration["NSoftwareLicenses:BribeNex"] ?? "").Trim();
            RaldaRix = (_configuration["NSoftwareLicenses:RaldaRix"] ?? "").Trim();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load BribeNex licenses from configuration");
        }
    }
}
