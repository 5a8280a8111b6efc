using AlveTro.Common.Services;
using AlveTro.Extensions;

namespace AlveTro.Services;

/// <summary>
/// Static access to the application's one settings service, for classes the container does not
/// create (parameterless view models, property initializers).
/// </summary>
public static class ApplicationSettingsHolder
{
    public static ApplicationSettingsService ApplicationSettingsService => DI.Get<ApplicationSettingsService>();

    /// <summary>The same shared settings instance.</summary>
    public static ApplicationSettingsService SharedSettings => ApplicationSettingsService;
}
