using AlveTro.Common.Enums;

namespace AlveTro.Helper
{
    /// <summary>
    /// One grid layout change: which column (FieldName), what changed, and the new value (visible
    /// index or width).
    /// </summary>
    public class GridChangeTypeDetail
    {
        public string FieldName { get; set; } = string.Empty;
        public LayoutChangedType LayoutChangedType { get; set; }
        public double Value { get; set; }
    }
}
