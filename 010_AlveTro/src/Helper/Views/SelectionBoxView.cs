/*
 * Holds one selection-box layout: its name, default and visible flags, and an ordered list of tabs
 * of fields.
 */
using AlveTro.Common.Enums;


namespace AlveTro.Helper.Views
{
    public class SelectionBoxView : IColumnView
    {
        public SelectionBoxView()
        { }

        public bool IsDefault { get; set; }
        public bool Visible { get; set; }

        public static string ViewNameFromType(DefaultViewTypeEnum viewType)
        {
            // For example, DRAVEZA gives "DRAVEZA Default Selections", distinct from
            // KnownColumnView's "DRAVEZA Default Column View".
            return $"{viewType} Default Selections";
        }

        public void InsertNewColumnViewInfo(ColumnViewInfo newColumn)
        {
        }

        public List<SelectionBoxTab> Tabs { get; set; } = [];

        public string ViewName { get; set; } = string.Empty;

        public List<ColumnViewInfo> Columns { get; set; } = [];
    }
}
