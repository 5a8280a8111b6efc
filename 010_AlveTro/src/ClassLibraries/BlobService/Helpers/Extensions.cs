/*
 * Formats a TimeSpan as text using its two largest units: for example, 1 day 1 hour 1 minute 1
 * second becomes 1 day 1 hour 1 minute 2 seconds after the one-second padding, and so reads "1 day
 * 1 hour".
 */
namespace AlveTro.ClassLibraries.BlobService.Helpers;
public static class Extensions
{
    public static string TimeSpanText(this TimeSpan @this)
    {
        // One second is added before formatting. As a result, 0 reads "1 second" and 59.5 s reads
        // "1 minute 0 seconds", and only an input of exactly minus one second sums to zero and
        // returns "working!".
        TimeSpan extraSecond = @this.Add(TimeSpan.FromSeconds(1));

        if (extraSecond == TimeSpan.FromSeconds(0))
        {
            return "working!";
        }

        if (extraSecond.Duration().Days > 0)
        {
            return $"{extraSecond.Days} day{(extraSecond.Days == 1 ? string.Empty : "s")} {extraSecond.Hours} hour{(extraSecond.Hours == 1 ? string.Empty : "s")}";
        }

        if (extraSecond.Duration().Hours > 0)
        {
            return $"{extraSecond.Hours} hour{(extraSecond.Hours == 1 ? string.Empty : "s")} {extraSecond.Minutes} minute{(extraSecond.Minutes == 1 ? string.Empty : "s")}";
        }

        if (extraSecond.Duration().Minutes > 0)
        {
            return $"{extraSecond.Minutes} minute{(extraSecond.Minutes == 1 ? string.Empty : "s")} {extraSecond.Seconds} second{(extraSecond.Seconds == 1 ? string.Empty : "s")}";
        }

        if (extraSecond.Duration().Seconds > 0)
        {
            return $"{extraSecond.Seconds} second{(extraSecond.Seconds == 1 ? string.Empty : "s")}";
        }

        // Reached when the padded sum is non-zero but shorter than one second, such as an input of
        // -0.5 s.
        return "1 second";
    }
}
