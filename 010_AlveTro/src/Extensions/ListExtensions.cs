/*
 * Returns a new list ordered by a named property whose value is read as text and parsed as a
 * decimal, so "10" sorts after "9" instead of before it.
 */
namespace AlveTro.Extensions;
public static class ListExtensions
{
    public static List<T> SortByPropertyAsNumber<T>(this List<T> list, string propertyName, bool ascending = true)
    {
        // Only public instance properties are found; a missing name throws before any sorting
        // starts.
        var property = typeof(T).GetProperty(propertyName);
        if (property == null)
            throw new ArgumentException($"Property {propertyName} not found on type {typeof(T).Name}");

        if (ascending)
        {
            // Each key is a (Valid, Value) tuple compared field by field, and false sorts before
            // true. Blank or unparsable values therefore come first here and last in descending
            // order. For example, "abc", "10" and "2" ascend as abc, 2, 10.
            return [.. list.OrderBy(x =>
            {
                var valueStr = property.GetValue(x)?.ToString();
                if (string.IsNullOrWhiteSpace(valueStr))
                    return (Valid: false, Value: decimal.MinValue);

                return decimal.TryParse(valueStr, out var num)
                    ? (Valid: true, Value: num)
                    : (Valid: false, Value: decimal.MinValue);
            })];
        }

        return [.. list.OrderByDescending(x =>
        {
            var valueStr = property.GetValue(x)?.ToString();
            if (string.IsNullOrWhiteSpace(valueStr))
                return (Valid: false, Value: decimal.MinValue);

            return decimal.TryParse(valueStr, out var num)
                ? (Valid: true, Value: num)
                : (Valid: false, Value: decimal.MinValue);
        })];
    }
}
