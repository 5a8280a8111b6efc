/*
 * Tracks when a key was last processed and how long ago that was.
 */
namespace AlveTro.Common.Models
{
    public class KeyProcessedDate
    {
        public string Key { get; set; } = string.Empty;

        public DateTime? ProcessedDate { get; set; }

        public TimeSpan ProcessedAgoTimeSpan
        {
            get
            {
                // A key that was never processed reports TimeSpan.MaxValue, so it counts as at
                // least as old as any threshold.
                return ProcessedDate.HasValue ? DateTime.Now - ProcessedDate.Value : TimeSpan.MaxValue;
            }
        }
    }
}
