/*
 * Groups a wait-time model per operation type with a save timestamp that starts as the
 * construction time in UTC.
 */
namespace AlveTro.Common.Services;

public class SemaphoreWaitTimeLearningData
{
    public Dictionary<SqlOperationType, SemaphoreWaitTimeModel> Models { get; set; } = [];
    public DateTime LastSaved { get; set; }

    public SemaphoreWaitTimeLearningData()
    {
        LastSaved = DateTime.UtcNow;
    }
}
