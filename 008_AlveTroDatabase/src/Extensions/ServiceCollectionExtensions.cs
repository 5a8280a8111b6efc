/*
 * Two extension methods register database services as singletons: one adds the database manager,
 * the other the SQL backup and restore services. Each returns the same collection so calls can be
 * chained.
 */
using Microsoft.Extensions.DependencyInjection;
using AlveTro.Database.Services;

namespace AlveTro.Database.Extensions;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddDatabaseManagement(this IServiceCollection services)
    {
        services.AddSingleton<IDatabaseManager, DatabaseManager>();
        return services;
    }

    public static IServiceCollection AddSqlDatabaseServices(this IServiceCollection services)
    {
        services.AddSingleton<ISqlBackupService, SqlBackupService>();
        services.AddSingleton<ISqlRestoreService, SqlRestoreService>();
        return services;
    }
}
