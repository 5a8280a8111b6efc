using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace AlveTro.Models.Menu
{
    /// <summary>
    /// The menu of one app in the main menu bar; its sub menu items are the app's modules the user
    /// may open.
    /// </summary>
    public class AppMenu
    {
        public string AuthorizationName { get; private set; } = string.Empty;
        public string AuthorizationDescription { get; private set; } = string.Empty;
        public ObservableCollection<AppModule> SubMenuItems { get; } = new ObservableCollection<AppModule>();

        public void InitViewModel(string authorizationName, string authorizationDescription)
        {
            AuthorizationName = authorizationName;
            AuthorizationDescription = authorizationDescription;
        }

        public void AddSubMenuItems(IEnumerable<AppModule> modules)
        {
            foreach (var module in modules)
            {
                SubMenuItems.Add(module);
            }
        }
    }
}
