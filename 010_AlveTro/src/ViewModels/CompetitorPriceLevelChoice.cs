/*
 * Holds one competitor price level's choice for binding: its level number, display name, how many
 * rows already carry a value, and whether new values replace or add to them.
 */
using DevExpress.Mvvm;

namespace AlveTro.ViewModels
{
    public class CompetitorPriceLevelChoice : BindableBase
    {
        public int Level { get; set; }
        public string DisplayName { get; set; } = "";
        public string GroupName => $"CompetitorLevel{Level}";

        public long RowsWithValue { get; set; }
        public long TotalRows { get; set; }

        public bool HasExistingValues => RowsWithValue > 0;

        public string ExistingValueSummary => RowsWithValue == 0
            ? $"No items currently have a {DisplayName} price."
            : $"{RowsWithValue:N0} of {TotalRows:N0} items currently have a {DisplayName} price.";

        private bool replaceExisting;
        public bool ReplaceExisting
        {
            get => replaceExisting;
            // AddToExisting is the inverse of this flag, so a real change also notifies it;
            // SetProperty returns false for an unchanged value, so no extra notice is raised then.
            set { if (SetProperty(ref replaceExisting, value, nameof(ReplaceExisting))) RaisePropertyChanged(nameof(AddToExisting)); }
        }
        public bool AddToExisting
        {
            get => !replaceExisting;
            set => ReplaceExisting = !value;
        }
    }
}
