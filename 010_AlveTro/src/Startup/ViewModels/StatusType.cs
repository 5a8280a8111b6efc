namespace AlveTro.Startup.ViewModels;

/// <summary>
/// Status indicator types per business logic 1.3.16.
/// Displays as a 18px icon clipped to circle.
/// </summary>
public enum StatusType
{
    /// <summary>
    /// Icon and colour for each value are noted beside it.
    /// </summary>
    Pending,    // O - open/hollow circle, Neutral.35
    Running,    // ⏳ - hourglass, ScreenElement.Accent
    Success,    // ✓ - check mark, #22C55E
    Failed      // ✗ - X mark, #EF4444
}
