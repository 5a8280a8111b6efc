/*
 * Returns active database about-settings and a text description of settings.
 */
using AlveTro.Helper;

namespace AlveTro.Services;

public interface IAboutSettingsService
{
    DatabaseAboutSettings ActiveDatabaseSettings();
    string SettingsDescriptionPipeLine();
}
