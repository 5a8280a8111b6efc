/*
 * Turns a DatabaseConnectionResult into a SQL Server connection string and either installs it as
 * the active string through IConnectionStringProvider or tries it on a short-lived DbContext. Both
 * public methods build the string the same way: server and database come from the result, and the
 * certificate is trusted. Integrated security is used, or SQL login credentials are added. The
 * class keeps no state of its own beyond the three injected dependencies, and neither method
 * depends on the other having run first.
 */
using AlveTro.Common.Services;
using AlveTro.Data;
using AlveTro.Startup.Services;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services;

/// <summary>
/// Service for switching database connections at runtime
/// </summary>
public class DatabaseSwitchService : IDatabaseSwitchService
{
    private readonly ILogger<DatabaseSwitchService> _logger;
    private readonly IConnectionStringProvider _connectionStringProvider;
    private readonly AlveTroDbContextFactory _dbContextFactory;

    public DatabaseSwitchService(
        ILogger<DatabaseSwitchService> logger,
        IConnectionStringProvider connectionStringProvider,
        AlveTroDbContextFactory dbContextFactory)
    {
        this._logger = logger;
        this._connectionStringProvider = connectionStringProvider;
        this._dbContextFactory = dbContextFactory;
    }

    /// <summary>
    /// Update the active connection string without testing
    /// </summary>
    public async Task UpdateConnectionStringAsync(DatabaseConnectionResult result)
    {
        // Build connection string
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = result.ServerName,
            InitialCatalog = result.DatabaseName,
            IntegratedSecurity = result.UseWindowsAuthentication,
            TrustServerCertificate = true
        };

        // With Windows authentication, UserID and Password stay unset, so the string carries only
        // Integrated Security=True and no credentials.
        if (!result.UseWindowsAuthentication)
        {
            builder.UserID = result.UserName;
            builder.Password = result.Password;
        }

        var connectionString = builder.ConnectionString;

        // Update the connection string provider
        await this._connectionStringProvider.SetActiveConnectionString(connectionString);

        // Log without password
        var logBuilder = new SqlConnectionStringBuilder(connectionString);
        // The logged copy is parsed back from the real string and only its Password is replaced.
        // For a SQL login, "Password=secret" appears in the log as "Password=***" while server,
        // database and user stay readable. With no password, nothing is replaced.
        if (!string.IsNullOrEmpty(logBuilder.Password))
            logBuilder.Password = "***";
        var logConnectionString = logBuilder.ConnectionString;
        this._logger.LogInformation("Connection string updated to: {ConnectionString}", logConnectionString);
    }

    /// <summary>
    /// Update the DbContext connection and test it
    /// </summary>
    public async Task UpdateDbContextConnectionAsync(DatabaseConnectionResult result)
    {
        // Create a new DbContext
        var dbContext = this._dbContextFactory.Create();

        // The finally block disposes the factory-made context whether the connection test passes,
        // returns false or throws.
        try
        {
            // Build connection string
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = result.ServerName,
                InitialCatalog = result.DatabaseName,
                IntegratedSecurity = result.UseWindowsAuthentication,
                TrustServerCertificate = true
            };

            if (!result.UseWindowsAuthentication)
            {
                builder.UserID = result.UserName;
                builder.Password = result.Password;
            }

            // Update the DbContext connection string
            dbContext.Database.SetConnectionString(builder.ConnectionString);

            // Test the connection
            if (!await dbContext.Database.CanConnectAsync())
            {
                // The exception reaches the caller after the finally block has disposed the
                // context. The new string was set only on that disposed instance, so a failed test
                // leaves nothing changed.
                throw new InvalidOperationException("Unable to connect to the new database");
            }

            this._logger.LogInformation("DbContext connection updated and tested successfully");
        }

        finally
        {
            // Dispose the context (it will be recreated via factory as needed)
            dbContext?.Dispose();
        }
    }
}
