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
