namespace AlveTro.Services;

/// <summary>
/// Coordinates database connection changes across the application.
/// </summary>
public interface IConnectionChangeCoordinator
{
    /// <summary>
    /// Handles a connection string change.
    /// </summary>
    /// <param name="newConnectionString">The new connection string to use</param>
    /// <param name="cancellationToken">Cancellation token</param>
    Task HandleConnectionChangeAsync(string newConnectionString, CancellationToken cancellationToken = default);

    /// <summary>
    /// Re-executes the startup flow.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    Task ReExecuteStartupFlowAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Event fired when UI needs to refresh due to connection change.
    /// </summary>
    event EventHandler<UIRefreshNeededEventArgs>? UIRefreshNeeded;
}
