/*
 * Formats a reflected method as "ClassName.MethodName", substituting placeholder text when the
 * method is null.
 */
using System.Reflection;

namespace AlveTro.Helper
{
    public static class MethodHelper
    {
        public static string FullMethodName(this MethodBase method)
        {
            var methodName = method?.Name ?? "Unknown Method";
            var className = method?.ReflectedType.Name ?? "Unknown Class";
            return $"{className}.{methodName}";
        }
    }
}
