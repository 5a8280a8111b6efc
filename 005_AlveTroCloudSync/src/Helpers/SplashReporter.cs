namespace AlveTro.CloudSync.Helpers;

/// <summary>
/// Lightweight progress sink that maps progress to a progress bar & status label.
/// </summary>
public sealed class SplashReporter
{
    public Action<string>? SetState { get; init; }
    public Action<int>? SetProgressPercent { get; init; }

    public void State(string msg) => SetState?.Invoke(msg);

    public void Progress(double ratio)
    {
        // Ratio 0..1 maps to a whole percent; midpoints round up, so 0.125 gives 13, and values
        // below 0 or above 1 are clamped to 0 or 100.
        int p = (int)Math.Clamp(Math.Round(ratio * 100.0, MidpointRounding.AwayFromZero), 0, 100);
        SetProgressPercent?.Invoke(p);
    }
}
