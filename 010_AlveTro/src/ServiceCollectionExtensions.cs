/*
 * Registers a view model type so that resolving T returns the POCO type DevExpress generates for
 * T, either new per request or shared.
 */
using Microsoft.Extensions.DependencyInjection;

namespace AlveTro;

public static class ServiceCollectionExtensions {
    public static IServiceCollection AddTransientPOCOViewModel<T>(this IServiceCollection services) where T : class {
        services.AddTransient(typeof(T), DevExpress.Mvvm.POCO.ViewModelSource.GetPOCOType(typeof(T)));

        return services;
    }

    public static IServiceCollection AddSingletonPOCOViewModel<T>(this IServiceCollection services) where T : class {
        // One generated instance serves every resolve of T.
        services.AddSingleton(typeof(T), DevExpress.Mvvm.POCO.ViewModelSource.GetPOCOType(typeof(T)));

        return services;
    }
}
