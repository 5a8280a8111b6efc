/*
 * Replaces a collection's contents in place. Clear raises one reset notification, then each Add
 * raises its own, so bound views see every new item.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace AlveTro.Common.Extensions
{
    public static class ObservableCollectionExtensions
    {
        public static void ReplaceAll<T>(this ObservableCollection<T> collection, IEnumerable<T> newItems)
        {
            collection.Clear();
            foreach (var item in newItems)
            {
                collection.Add(item);
            }
        }
    }
}
