/*
 * Splits a list into consecutive sublists of chunkSize items, each copied with GetRange and
 * produced lazily; for example, 10 items in chunks of 4 give 4, 4 and 2.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlveTro.Helper
{
    public static class EnumerableExtensions
    {
        public static IEnumerable<List<T>> Chunk<T>(this List<T> source, int chunkSize)
        {
            for (int i = 0; i < source.Count; i += chunkSize)
            {
                yield return source.GetRange(i, Math.Min(chunkSize, source.Count - i));
            }
        }
    }
}
