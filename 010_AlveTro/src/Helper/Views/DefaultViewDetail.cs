namespace AlveTro.Helper.Views
{
    /// <summary>
    /// Top-level container that holds all persisted view collections for the app grid.
    /// </summary>
    public class DefaultViewDetail
    {
        /// <summary>All column views.</summary>
        public List<IColumnView> ColumnViews { get; set; } = new();

        /// <summary>All selection-box views.</summary>
        public List<SelectionBoxView> SelectionBoxViews { get; set; } = new();
    }
}
