using AlveTro.Common.Models.DTO;

namespace AlveTro.Common.Services.Blob;

/// <summary>
/// Shared rendering for <see cref="BlobUploadProgress"/>, so every caller that drives a
/// status strip words it identically.
/// </summary>
public static class BlobUploadProgressExtensions
{
    /// <summary>
    /// Adapts a percent-only callback (<c>IProgress&lt;double&gt;</c>) onto the richer report
    /// the upload emits.
    /// </summary>
    public static IProgress<BlobUploadProgress>? ToPercentAdapter(this IProgress<double>? percent)
    {
        return percent == null ? null : new PercentAdapter(percent);
    }

    /// <summary>The status strip's one-line description of a progress report.</summary>
    public static string ToStatusText(this BlobUploadProgress progress, string fileName)
    {
        ArgumentNullException.ThrowIfNull(progress);

        string line = progress.Phase switch
        {
            BlobUploadPhase.Preparing => $"Preparing {fileName}...",
            BlobUploadPhase.Scanning => $"Checking what was already uploaded of {fileName}...",
            BlobUploadPhase.Committing => $"Finalizing {fileName}...",
            BlobUploadPhase.Verifying => $"Verifying {fileName}...",
            BlobUploadPhase.Registering => $"Attaching {fileName}...",
            BlobUploadPhase.Done => $"{fileName} uploaded.",
            BlobUploadPhase.Failed => $"{fileName} failed to upload.",
            _ => string.Empty,
        };

        // Every phase except Staging ends here; the Message, when present, is appended after a
        // space.
        if (progress.Phase != BlobUploadPhase.Staging)
        {
            return string.IsNullOrEmpty(progress.Message) ? line : $"{line} {progress.Message}";
        }

        // Staging: bytes, percent, speed, ETA.
        double percent = progress.TotalBytes > 0
            ? Math.Clamp((double)progress.BytesTransferred / progress.TotalBytes * 100.0, 0.0, 100.0)
            : 0.0;
        string text = $"Uploading {fileName}... {percent:F0}% of {FormatBytes(progress.TotalBytes)}";

        if (progress.BytesPerSecond > 0)
        {
            text += $" - {FormatBytes((long)progress.BytesPerSecond)}/s";
        }

        if (progress.EstimatedRemaining is { } eta && eta > TimeSpan.Zero)
        {
            text += $" - {FormatDuration(eta)} left";
        }

        if (progress.BytesResumed > 0)
        {
            text += $" ({FormatBytes(progress.BytesResumed)} already uploaded)";
        }

        return text;
    }

    /// <summary>Human-readable byte count ("832 KB", "1.4 MB").</summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes < 0)
        {
            bytes = 0;
        }

        // Units step at 1024: 1536 bytes shows "2 KB" (F0 rounds 1.5), and 1,468,006 bytes shows
        // "1.4 MB".
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        double kb = bytes / 1024.0;
        if (kb < 1024)
        {
            return $"{kb:F0} KB";
        }

        double mb = kb / 1024.0;
        if (mb < 1024)
        {
            return $"{mb:F1} MB";
        }

        return $"{mb / 1024.0:F2} GB";
    }

    /// <summary>Human-readable duration ("42 sec", "5 min", "3h 12m").</summary>
    public static string FormatDuration(TimeSpan span)
    {
        if (span < TimeSpan.Zero)
        {
            span = TimeSpan.Zero;
        }

        if (span.TotalMinutes < 1)
        {
            // F0 rounds, so 59.6 seconds shows "60 sec".
            return $"{span.TotalSeconds:F0} sec";
        }

        if (span.TotalHours < 1)
        {
            return $"{span.TotalMinutes:F0} min";
        }

        // Hours are truncated, not rounded: 3h 12m 50s shows "3h 12m".
        return $"{(int)span.TotalHours}h {span.Minutes}m";
    }

    // Forwards the byte progress as a percentage. Parallel staging reports progress from every
    // worker thread, so the percentage is held at its high-water mark and never moves backwards.
    private sealed class PercentAdapter(IProgress<double> inner) : IProgress<BlobUploadProgress>
    {
        private readonly object gate = new();
        private double highWater;

        public void Report(BlobUploadProgress value)
        {
            if (value.TotalBytes <= 0)
            {
                return; // no percentage to report (empty file, or a phase that moves no bytes)
            }

            double percent = Math.Clamp((double)value.BytesTransferred / value.TotalBytes * 100.0, 0.0, 100.0);

            // Reading and raising the high-water mark under one lock keeps two workers from each
            // lowering the other's value.
            lock (this.gate)
            {
                if (percent < this.highWater)
                {
                    percent = this.highWater;
                }

                this.highWater = percent;
            }

            // Forwarded outside the lock, so a slow inner callback does not block other workers;
            // calls may still arrive out of order.
            inner.Report(percent);
        }
    }
}
