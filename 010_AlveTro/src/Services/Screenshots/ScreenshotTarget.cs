namespace AlveTro.Services.Screenshots;

/// <summary>
/// The windows the applet can capture for documentation. One value per file
/// under <c>DocumentationAssets/screenshots/</c>.
/// </summary>
public enum ScreenshotTarget
{
    /// <summary>
    /// The names map to file names, so renaming a value changes the output file.
    /// </summary>
    Main,
    Options,
    Print,
    EffectiveDate,
    Menu,
    Command,
}
