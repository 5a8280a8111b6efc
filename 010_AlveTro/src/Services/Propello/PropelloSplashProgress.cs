using System;
using System.Text.RegularExpressions;

namespace AlveTro.Services.Propello;

/// <summary>
/// Turns a Propello progress line into what the startup splash / welcome
/// window shows: the words without the "(m:ss elapsed)" suffix, followed by
/// the elapsed and estimated remaining times, plus a determinate percentage
/// derived from elapsed versus estimated remaining.
///
/// Pure and DX-free (it returns a plain value, not a SplashScreenStatus).
/// </summary>
public static class PropelloSplashProgress
{
    /// <param name="Status">Words for the tracker line, with the elapsed/remaining times included when known.</param>
    /// <param name="Percent">0-99 when estimable; null means show a busy bar instead.</param>
    public sealed record Mapped(string Status, int? Percent);

    public static Mapped Map(PropelloProgressInfo p)
    {
        // With no elapsed time the message is shown unchanged and the bar stays busy.
        if (p.Elapsed is not { } elapsed)
            return new Mapped(p.Message, null);

        // A missing or negative remaining time is treated as zero, so the percentage can still be
        // worked out.
        var remaining = p.EstimatedRemaining ?? TimeSpan.Zero;
        if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;

        // Strip any elapsed suffix already on the message; it would otherwise
        // appear twice over.
        var stripped = Regex.Replace(p.Message, @"\s*\(\d+:\d{2} elapsed\)\s*$", string.Empty);
        var status = $"{stripped} — elapsed {Format(elapsed)}, estimated time left {Format(remaining)}";

        // 0 until a time estimate exists, and never 100 — never claim more
        // than is known.
        var total = elapsed.TotalSeconds + remaining.TotalSeconds;
        // Example: 60 s elapsed and 180 s left gives 25%. With no time left it gives 100, which is
        // clamped to 99.
        var percent = total <= 0
            ? 0
            : (int)Math.Clamp(100 * elapsed.TotalSeconds / total, 0, 99);

        return new Mapped(status, percent);
    }

    /// <summary>
    /// Minutes:seconds precision, e.g. "3:38"; TimeSpan.ToString() would print
    /// the unreadable "00:03:38.123456".
    /// </summary>
    public static string Format(TimeSpan t)
    {
        if (t < TimeSpan.Zero) t = TimeSpan.Zero;
        // Minutes are not wrapped into hours: 75 minutes prints as "75:00".
        return $"{(int)t.TotalMinutes}:{t.Seconds:00}";
    }
}
