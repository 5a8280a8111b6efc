using System;
using System.Collections.Generic;
using System.Linq;

namespace AlveTro.Models
{
    /// <summary>
    /// Picks the modules of an app that a user may open.
    /// </summary>
    public static class ModuleRegistry
    {
        /// <summary>
        /// The app's modules open to every user, and those whose UserLoginNames name
        /// currentUserLoginName (compared without case), in the order the app lists them.
        /// </summary>
        public static List<AppModule> GetModules(AuthorizedApp app, string currentUserLoginName)
        {
            return app.Modules
                .Where(module => module.UserLoginNames.Count == 0
                                 || module.UserLoginNames.Contains(currentUserLoginName, StringComparer.OrdinalIgnoreCase))
                .ToList();
        }
    }
}
