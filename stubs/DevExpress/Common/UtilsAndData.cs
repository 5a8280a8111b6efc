// Compile-only stand-in for the DevExpress suite (DevExpress.Utils, DevExpress.Data, DevExpress.XtraGrid, DevExpress.Drawing),
// not DevExpress: only the names AlveTro's code uses.
namespace DevExpress.Utils
{
    public enum DefaultBoolean { True, False, Default }

    public struct PointFloat
    {
        public PointFloat(float x, float y) { }
    }
}

namespace DevExpress.Utils.Extensions
{
    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source) action(item);
        }
    }
}

namespace DevExpress.Data.Extensions
{
    public static class EnumerableExtensions
    {
        // Index of the first item that matches, -1 when none does.
        public static int FindIndex<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            var index = 0;
            foreach (var item in source)
            {
                if (predicate(item)) return index;
                index++;
            }
            return -1;
        }
    }
}

namespace DevExpress.Utils.CommonDialogs.Internal
{
    public enum DialogResult { None, OK, Cancel }
}

namespace DevExpress.XtraGrid
{
    public enum ColumnSortMode { Default, Custom }
}

namespace DevExpress.Data
{
    public enum ColumnSortOrder { None, Ascending, Descending }
    public enum UnboundColumnType { Bound }
}

namespace DevExpress.Drawing.Printing.Internal
{
    // Named by a `using static` line in AlveTro's code; no member of it is used.
    public static class DXPageSizeInfo { }
}
