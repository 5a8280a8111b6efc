namespace AlveTro.Services.Screenshots;

/// <summary>
/// How a capture produces its image.
/// </summary>
public enum ScreenshotCaptureMode
{
    /// <summary>
    /// Renders the window's own visual tree.
    /// </summary>
    Visual,

    /// <summary>
    /// Reads the desktop's pixels from the screen. Needs the launch to hold
    /// the desktop.
    /// </summary>
    Screen,
}
