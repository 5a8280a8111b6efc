/*
 * Describes the attached monitors with their pixel sizes, origins and DPI scaling. It derives
 * device-independent sizes by dividing pixels by the scaling factor and truncating. DisplayInfo
 * gathers the monitors, finds the primary one, and from its working area proposes a largest window
 * size that leaves a margin.
 */
namespace AlveTro.Common.Models;
public class MonitorInfo {
    public bool IsPrimary { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int WorkingAreaWidth { get; set; }
    public int WorkingAreaHeight { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public double DpiScaling { get; set; } = 1.0; // 1.0 = 100%, 1.25 = 125%, etc.
    public RelativePosition Position { get; set; }

    // Calculated properties for DIPs
    public int EffectiveWidth => (int)(Width / DpiScaling);
    /// <summary>
    /// Casting to int truncates: a height of 1080 at 1.25 gives 864, and a width of 1366 at 1.5
    /// gives 910, not 911.
    /// </summary>
    public int EffectiveHeight => (int)(Height / DpiScaling);
    public int EffectiveWorkingAreaWidth => (int)(WorkingAreaWidth / DpiScaling);
    public int EffectiveWorkingAreaHeight => (int)(WorkingAreaHeight / DpiScaling);

    public string DeviceName { get; set; } = string.Empty;

    public override string ToString() =>
        $"{DeviceName}: {Width}x{Height} @ {DpiScaling * 100:0}% ({Position})" +
        $" | Working: {WorkingAreaWidth}x{WorkingAreaHeight} (DIPs: {EffectiveWorkingAreaWidth}x{EffectiveWorkingAreaHeight})" +
        $" | Position: ({X},{Y})";
}
public class DisplayInfo {
    public int MonitorCount { get; set; }
    public List<MonitorInfo> Monitors { get; set; } = [];
    /// <summary>
    /// First monitor flagged primary, or null when none is.
    /// </summary>
    public MonitorInfo PrimaryMonitor => Monitors.Find(m => m.IsPrimary);
    /// <summary>
    /// Based on the stored MonitorCount, not on how many entries Monitors holds.
    /// </summary>
    public bool IsMultiMonitor => MonitorCount > 1;

    // Returns a safe maximum window size in DIPs based on the primary monitor's working area.
    public (int Width, int Height) SafeMaxWindowSize {
        // Without a primary monitor, a fixed 1024 by 668 is returned. Otherwise 20 DIPs are taken
        // off the working width and 40 off the height. Example: a 1920 by 1040 working area at
        // 1.25 gives 1536 by 832 DIPs, so the result is 1516 by 792.
        get {
            var primary = PrimaryMonitor;
            if (primary == null)
                return (1024, 668); // fallback
            return (
                primary.EffectiveWorkingAreaWidth - 20,   // margin
                primary.EffectiveWorkingAreaHeight - 40   // margin
            );
        }
    }
}
