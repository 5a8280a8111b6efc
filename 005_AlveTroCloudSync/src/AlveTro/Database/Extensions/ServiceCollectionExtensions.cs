using Microsoft.Extensions.DependencyInjection;
using AlveTro.CloudSync.Services;

namespace AlveTro.Database.Extensions;

/// <summary>
/// Extension methods for registering CloudSync services with dependency injection
/// </summary>
public static class CloudSyncServiceCollectionExtensions
{
    /// <summary>
    /// Registers the MultiTableSyncService and all its dependencies in the DI container.
    /// </summary>
    /// <param name="services">The service collection to add services to</param>
    /// <returns>The service collection for method chaining</returns>
    /// <remarks>
    /// <para>
    /// This method registers the following services:
    /// </para>
    /// <list type="bullet">
    ///   <item>
    ///     <description><b>MultiTableSyncService</b> - Main sync service</description>
    ///   </item>
    ///   <item>
    ///     <description><b>SybefenCurrentBuilder</b> - Ensures the Sybefen_Current view exists</description>
    ///   </item>
    ///   <item>
    ///     <description><b>MMVendorDataBuilder</b> - Vendor data builder</description>
    ///   </item>
    ///   <item>
    ///     <description><b>LegacyCloudSyncService</b> - Legacy CloudSync service</description>
    ///   </item>
    /// </list>
    /// <para>
    /// All registrations are singletons.
    /// </para>
    /// </remarks>
    public static IServiceCollection AddMultiTableSyncService(this IServiceCollection services)
    {
        // Register the main sync service (singleton)
        services.AddSingleton<IMultiTableSyncService, MultiTableSyncService>();

        // Register the Sybefen_Current view builder
        services.AddSingleton<ISybefenCurrentBuilder, SybefenCurrentBuilder>();

        // Register the vendor data builder
        services.AddSingleton<IMMVendorDataBuilder, MMVendorDataBuilder>();

        // Register the Legacy CloudSync service
        services.AddSingleton<ILegacyCloudSyncService, LegacyCloudSyncService>();

        // Returns the same collection so further registrations can be chained; all four services
        // are singletons, so each holds one instance for the container's lifetime and must not
        // capture per-request state.
        return services;
    }
}
