using System.Threading.Tasks;

namespace AlveTro.ViewModels.OptionViewModels.Base
{
    /// <summary>
    /// Interface for options settings that can be loaded and saved.
    /// </summary>
    public interface IOptionsTabSettings
    {
        /// <summary>
        /// Loads and saves one options tab's settings.
        /// </summary>
        Task LoadSettingsAsync();
        Task SaveSettingsAsync();
    }

    /// <summary>
    /// Interface for options tab metadata and state management.
    /// </summary>
    public interface IOptionsTabTab
    {
        /// <summary>
        /// IsDirty marks unsaved changes on this tab.
        /// </summary>
        bool IsDirty { get; set; }
        string TabHeader { get; set; }
        bool TabIsVisible { get; set; }
    }
}
