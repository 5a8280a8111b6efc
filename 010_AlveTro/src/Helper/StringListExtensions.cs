namespace AlveTro.Helper
{
    public static class StringListExtensions
    {
        /// <summary>
        /// Removes the first entry equal to value under the given comparison, or every such entry
        /// when removeAll is true. Returns true when something was removed; a null value removes
        /// nothing.
        /// </summary>
        public static bool RemoveValue(this List<string> list, string? value, StringComparison comparison, bool removeAll = false)
        {
            if (list == null || value == null)
                return false;
            if (removeAll)
                return list.RemoveAll(x => string.Equals(x, value, comparison)) > 0;
            int index = list.FindIndex(x => string.Equals(x, value, comparison));
            if (index < 0)
                return false;
            list.RemoveAt(index);
            return true;
        }
    }
}
