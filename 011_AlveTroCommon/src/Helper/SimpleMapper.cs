/*
 * Copies readable property values from a source object into a new destination instance. Properties
 * are matched by name, ignoring case, and only where the destination property's type accepts the
 * source property's type. The getter and setter pairs for each source and destination type pair
 * are built once by reflection and cached, so later calls reuse them. Destination properties with
 * no match keep whatever the parameterless constructor gave them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace AlveTro.Common.Helper;

public static class SimpleMapper
{
    // Cache: (source type, destination type) -> property mappings
    private static readonly ConcurrentDictionary<(Type, Type), PropertyMapping[]> Cache = new();

    private sealed record PropertyMapping(Func<object, object?> SourceGetter, Action<object, object?> DestSetter);
    public static TDest Map<TSource, TDest>(TSource source)
        where TDest : new()
    {
        ArgumentNullException.ThrowIfNull(source);
        var dest = new TDest();
        var mappings = Cache.GetOrAdd(
            (typeof(TSource), typeof(TDest)),
            key => BuildMappings(key.Item1, key.Item2));

        foreach (var mapping in mappings)
        {
            // Values are passed through as they are, so a reference-type property ends up shared
            // by the source and destination, not cloned.
            var value = mapping.SourceGetter(source);
            mapping.DestSetter(dest, value);
        }

        return dest;
    }

    private static PropertyMapping[] BuildMappings(Type sourceType, Type destType)
    {
        var sourceProps = sourceType.GetProperties()
            .Where(p => p.CanRead);
        // ToDictionary throws if the destination has two writable properties whose names differ
        // only in case, such as "Name" and "name".
        var destProps = destType.GetProperties()
            .Where(p => p.CanWrite)
            .ToDictionary(p => p.Name, p => p, StringComparer.OrdinalIgnoreCase);

        var mappings = new List<PropertyMapping>();
        foreach (var srcProp in sourceProps)
        {
            // IsAssignableFrom allows reference and boxing assignment but not numeric conversion:
            // an object destination takes any source, while an int source never maps to a long
            // destination.
            if (destProps.TryGetValue(srcProp.Name, out var destProp) &&
                destProp.PropertyType.IsAssignableFrom(srcProp.PropertyType))
            {
                mappings.Add(new PropertyMapping(
                    obj => srcProp.GetValue(obj),
                    (obj, val) => destProp.SetValue(obj, val)));
            }
        }
        return mappings.ToArray();
    }
}
