/*
 * Base for service responses that time themselves: StartTime is taken at construction and setting
 * Success stamps EndTime, so Elapsed keeps growing until the outcome is set and stays frozen after
 * that.
 */
using AlveTro.ClassLibraries.BlobService.Helpers;

namespace AlveTro.ClassLibraries.BlobService.ResponseModels;
public class BaseResponseModel
{
    private bool success;

    public TimeSpan Elapsed
    {
        get
        {
            return !EndTime.HasValue ? DateTime.Now - StartTime : EndTime.Value - StartTime;
        }
    }

    public string ElapsedText => Elapsed.TimeSpanText();

    public DateTime? EndTime { get; set; }

    public Exception? Exception { get; set; }

    public DateTime StartTime { get; } = DateTime.Now;

    public bool Success
    {
        get => success;
        set
        {
            success = value;
            // Each assignment restamps EndTime, so setting Success twice measures up to the later
            // call.
            EndTime = DateTime.Now;
        }
    }
}
