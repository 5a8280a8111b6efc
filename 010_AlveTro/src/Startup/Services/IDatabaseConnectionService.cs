using System.Threading.Tasks;
using System.Windows;
using AlveTro.Common.Models;
using AlveTro.Startup.ViewModels;

namespace AlveTro.Startup.Services;

/// <summary>
/// Checks the current database connection and opens the connection, create-new and restore windows.
/// </summary>
public interface IDatabaseConnectionService
{
    /// <summary>
    /// Checks the saved connection without showing any window.
    /// </summary>
    Task<DatabaseValidationResult> ValidateConnectionAsync();

    /// <summary>
    /// Shows the database connection window for the ConnectToDatabase action.
    /// </summary>
    Task<DatabaseConnectionResult> ShowDatabaseConnectionWindowAsync();

    /// <summary>
    /// Shows the database connection screen with the values given, without going through
    /// the small "Connection OK" step. Used when the data engine or the server has
    /// changed and a current store id has to be read again from the new connection.
    /// isNewInstance tells the window that the server is a newly installed, still empty instance.
    /// </summary>
    Task<DatabaseConnectionResult> ShowDatabaseConnectionWindowAsync(
        string serverName,
        bool useWindowsAuth,
        string? userName = null,
        string? password = null,
        string? currentDatabaseName = null,
        bool autoConnect = false,
        bool isNewInstance = false);

    /// <summary>
    /// Opens the create-new-database window against the server in the given connection string.
    /// </summary>
    Task<DatabaseConnectionResult> ShowCreateNewDatabaseWindowAsync(string connectionString);

    /// <summary>
    /// Shows the restore database window with the provided connection string.
    /// </summary>
    Task<DatabaseConnectionResult> ShowRestoreDatabaseWindowAsync(string connectionString);

    /// <summary>
    /// Sets the splash view model on the service.
    /// </summary>
    void SetSplashViewModel(SplashScreenNewViewModel splashViewModel);

    /// <summary>
    /// Sets the startup window reference on the service.
    /// </summary>
    void SetStartupWindow(Window window);
}
