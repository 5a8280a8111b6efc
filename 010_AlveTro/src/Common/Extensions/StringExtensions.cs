/*
 * String helpers in which a null or empty source or search string always makes Contains return
 * false, although the framework's Contains treats an empty search string as found.
 */
using System;

namespace AlveTro.Common.Extensions
{
    public static class StringExtensions
    {
        public static bool Contains(this string source, string toCheck, StringComparison comp)
        {
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(toCheck))
                return false;
     
            return source.Contains(toCheck, comp);
        }

        public static bool IsNotNullOrEmpty(this string? value) => !string.IsNullOrEmpty(value);
    }
}
