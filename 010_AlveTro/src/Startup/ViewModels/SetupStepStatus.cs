/*
 * Six setup step states; Pending is first, so it is the zero default.
 */
namespace AlveTro.Startup.ViewModels
{
    public enum SetupStepStatus
    {
        Pending,
        Running,
        Succeeded,
        Failed,
        Skipped,
        RebootRequired
    }
}
