/*
 * Static shortcuts that cast whatever DISource.Resolver returns for a type, looked up by key or by
 * name; they return null while Resolver is unassigned.
 */
using Microsoft.Extensions.Logging;

namespace AlveTro.Extensions;

public static class DI
{
    public static T Get<T>() where T : class => (T)DISource.Resolver?.Invoke(typeof(T), null, null)!;
    public static T GetNamed<T>(string name) where T : class => (T)DISource.Resolver?.Invoke(typeof(T), null, name)!;
    public static T GetKeyed<T>(object key) where T : class => (T)DISource.Resolver?.Invoke(typeof(T), key, null)!;
    public static ILogger<T> LoggerFor<T>() => Get<ILogger<T>>();
}
