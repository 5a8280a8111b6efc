/*
 * Five sync statuses as string constants; nameof makes each value equal its name, so InProgress
 * holds "InProgress".
 */
namespace AlveTro.Common.Models
{
    public static class SyncStatus
    {
        public const string InProgress = nameof(InProgress);
        public const string Success = nameof(Success);
        public const string Failed = nameof(Failed);
        public const string Cancelled = nameof(Cancelled);
        public const string NoChanges = nameof(NoChanges);
    }
}
