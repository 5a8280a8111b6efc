/*
 * Values run from 1 to 8, so Running is 4 and NA is 8; default(ServiceStatus) matches no member.
 */
namespace AlveTro.Services
{
    public enum ServiceStatus
    {
        Stopped = 1,
        StartPending,
        StopPending,
        Running,
        ContinuePending,
        PausePending,
        Paused,
        NA
    }
}
