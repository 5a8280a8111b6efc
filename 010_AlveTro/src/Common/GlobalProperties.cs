namespace AlveTro.Common;

/// <summary>
/// Properties of the running program as a whole.
/// </summary>
public static class GlobalProperties
{
    /// <summary>
    /// True in the main app: its menu bar carries the module menus that SetDatabaseMenuItems loads
    /// from the app list.
    /// </summary>
    public static bool MenuBarEnabledInMainApp { get; } = true;
}
