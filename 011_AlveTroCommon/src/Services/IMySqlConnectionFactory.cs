using System.Data.Common;
using MySqlConnector;

namespace AlveTro.Common.Services;

/// <summary>
/// Factory for creating MySQL connections using the best available provider.
/// </summary>
public interface IMySqlConnectionFactory
{
    /// <summary>
    /// Creates a new MySQL connection using the active provider.
    /// </summary>
    DbConnection CreateConnection(string connectionString);

    /// <summary>
    /// Whether the factory is currently using MySqlConnector (true) or MySql.Data (false).
    /// </summary>
    bool UseConnector { get; }

    /// <summary>
    /// Get the name of the active MySQL provider.
    /// </summary>
    string ActiveProviderName { get; }
}
