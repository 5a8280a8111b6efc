/*
 * Adds an in-place shuffle extension for any IList, with every call drawing from one shared
 * Random.
 */
using System;
using System.Collections.Generic;

namespace AlveTro.Views
{
    public static class IListRandomizer
    {
        private static readonly Random rng = new Random();

        public static void Shuffle<T>(this IList<T> list)
        {
            var n = list.Count; ;
            while (n > 1)
            {
                n--;
                // k runs from 0 to n inclusive, so an element may stay where it is; lists with
                // fewer than two items are left unchanged.
                var k = rng.Next(n + 1);
                var value = list[k];
                list[k] = list[n];
                list[n] = value;
            }
        }
    }
}
