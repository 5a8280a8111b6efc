namespace AlveTro.Common.Services;

/// <summary>
/// Service for tracking MySQL connection availability and managing fallback strategies
/// when the database is unavailable. This prevents repeated failed export attempts.
/// </summary>
public interface IMySqlConnectionAvailabilityService
{
    /// <summary>
    /// Gets a value indicating whether the MySQL connection is currently available.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>
    /// Marks the MySQL connection as unavailable and will skip future export attempts
    /// until the service is reset or connection is verified again.
    /// </summary>
    /// <param name="reason">The reason why the connection was marked unavailable.</param>
    void MarkUnavailable(string reason);

    /// <summary>
    /// Resets the availability status, allowing the service to attempt final exports
    /// on the next operation. This should be called before any final export sequence.
    /// </summary>
    void Reset();
}
