/*
 * Adds a Remove overload for string collections that matches with a caller-chosen
 * StringComparison.
 */
using System.Collections.ObjectModel;
using DevExpress.Data.Extensions;

namespace AlveTro.Helper
{
    public static class ObservableCollectionExtensions
    {
        public static void Remove(this ObservableCollection<string> collection, string value, StringComparison compareType, bool removeAll = true)
        {
            if (removeAll)
            {
                // Matches are copied to a list first, so removing them doesn't modify the
                // collection while it is still being enumerated.
                var items = collection.Where(x => x.Equals(value, compareType)).ToList();
                items.ForEach(x => collection.Remove(x));
            }
            else
            {
                // With removeAll false only the first match is removed; no match leaves the
                // collection untouched.
                var index = collection.FindIndex(x => x.Equals(value, compareType));

                if (index >= 0)
                    collection.RemoveAt(index);
            }
        }
    }
}
