namespace AlveTro.Models;

/// <summary>
/// Represents the result of checking for updates.
/// </summary>
/// <param name="IsUpdateAvailable">True if an update is available, false otherwise.</param>
/// <param name="message">An optional message describing the update status.</param>
/// <param name="TargetFullRelease">Optional information about the target release for updating.</param>
public record CheckForUpdatesResult(bool IsUpdateAvailable, string? message = null, string? TargetFullRelease = null);
