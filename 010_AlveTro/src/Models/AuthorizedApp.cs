using System.Collections.Generic;

namespace AlveTro.Models
{
    /// <summary>
    /// One entry of the app list: an app the user is authorized for, with its modules.
    /// </summary>
    public class AuthorizedApp
    {
        public string AuthorizationName { get; set; } = string.Empty;
        public string AuthorizationDescription { get; set; } = string.Empty;
        public List<AppModule> Modules { get; set; } = new List<AppModule>();
    }

    /// <summary>
    /// One module of an app. An empty UserLoginNames list opens the module to every user.
    /// </summary>
    public class AppModule
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public List<string> UserLoginNames { get; set; } = new List<string>();
    }
}
