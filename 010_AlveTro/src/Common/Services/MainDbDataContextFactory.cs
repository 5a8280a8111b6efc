/*
 * Builds a new mainDBDataContext on each Create call, configured for SQL Server with the
 * connection string the provider reports as active at that moment, so a switched connection
 * applies to later contexts.
 */
using AlveTro.DataContexts;
using Microsoft.EntityFrameworkCore;

namespace AlveTro.Common.Services;

public class MainDbDataContextFactory
{
    private readonly IConnectionStringProvider _connectionStringProvider;

    public MainDbDataContextFactory(IConnectionStringProvider connectionStringProvider)
    {
        _connectionStringProvider = connectionStringProvider;
    }

    public mainDBDataContext Create()
    {
        var options = new DbContextOptionsBuilder<mainDBDataContext>()
            .UseSqlServer(_connectionStringProvider.ActiveConnectionString)
            .Options;

        return new mainDBDataContext(options);
    }
}
