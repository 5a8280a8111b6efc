/*
 * Defines a named set of cost-break levels that notifies listeners when its name changes. A
 * JSON-shaped variant adds timestamps and converts back with its levels sorted. A list container
 * holds several sets.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Serialization;

namespace AlveTro.ViewModels
{
    public class CostBreakModel : INotifyPropertyChanged
    {
        public List<CostBreakFromToModel> Levels { get; set; } = [];
        string name = string.Empty;
        public string Name
        {
            get { return name; }
            set
            {
                // Assigning the same name raises nothing. A real change also notifies IsNew, which
                // is derived from Name.
                if (name != value)
                {
                    name = value;
                    OnPropertyChanged("Name");
                    OnPropertyChanged("IsNew");
                }
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        [JsonIgnore]
        public bool IsNew
        {
            // True only when the name matches the configured new-item text, ignoring case. A null
            // name gives false.
            get { return Name?.Equals(AlveTro.Common.Services.ApplicationSettingsService.NewText, System.StringComparison.OrdinalIgnoreCase) ?? false; }
        }
    }

    public class CostBreakJSONModel : CostBreakModel
    {
        public CostBreakModel AsCostBreakModel()
        {
            // The result drops the timestamps and gets a new list sorted by Level, but the level
            // objects themselves are shared.
            return new CostBreakModel
            {
                Name = Name,
                Levels = Levels.OrderBy(k => k.Level).ToList()
            };
        }
        public System.DateTime CreateDate { get; set; } = System.DateTime.Now;
        public System.DateTime LastUpdate { get; set; } = System.DateTime.Now;
    }

    public class CostBreakModels
    {
        public List<CostBreakModel> Levels { get; set; } = [];
    }
}
