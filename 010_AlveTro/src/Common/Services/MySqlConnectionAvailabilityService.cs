using Microsoft.Extensions.Logging;

namespace AlveTro.Common.Services;

/// <summary>
/// Tracks MySQL connection availability within the session.
/// Once a connection test fails, marks it as unavailable to avoid retry delays.
/// </summary>
public class MySqlConnectionAvailabilityService : IMySqlConnectionAvailabilityService
{
    private readonly ILogger<MySqlConnectionAvailabilityService> _logger;
    private bool _isAvailable;

    public MySqlConnectionAvailabilityService(ILogger<MySqlConnectionAvailabilityService> logger)
    {
        _logger = logger;
        // Stays true until the first MarkUnavailable call in the session.
        _isAvailable = true; // Optimistically assume available
    }

    public bool IsAvailable => _isAvailable;

    public void MarkUnavailable(string reason)
    {
        // Only the first failure is logged; later calls do nothing until Reset.
        if (_isAvailable)
        {
            _isAvailable = false;
            _logger.LogWarning(
                "MySQL connection marked unavailable for this session: {Reason}. Re-test via Tools > Options to restore.",
                reason);
        }
    }

    public void Reset()
    {
        // Reset logs every time, even when the connection was already marked available.
        _isAvailable = true;
        _logger.LogInformation("MySQL connection availability reset — will attempt connection on next use");
    }
}
