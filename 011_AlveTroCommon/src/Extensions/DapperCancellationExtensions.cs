using System.Data;
using System.Threading;
using Dapper;

namespace AlveTro.Common.Extensions.Cancellation
{
    /// <summary>
    /// Dapper's QueryAsync/ExecuteScalarAsync with a cancellation token, passed through a
    /// CommandDefinition. Kept in its own namespace so only files that import it see these
    /// overloads next to Dapper's own.
    /// </summary>
    public static class DapperCancellationExtensions
    {
        public static Task<IEnumerable<T>> QueryAsync<T>(this IDbConnection connection, string sql, object? param = null, CancellationToken cancellationToken = default)
        {
            return connection.QueryAsync<T>(new CommandDefinition(sql, param, cancellationToken: cancellationToken));
        }

        public static Task<T?> ExecuteScalarAsync<T>(this IDbConnection connection, string sql, object? param = null, CancellationToken cancellationToken = default)
        {
            return connection.ExecuteScalarAsync<T>(new CommandDefinition(sql, param, cancellationToken: cancellationToken));
        }
    }
}
