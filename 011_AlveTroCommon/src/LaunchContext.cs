namespace AlveTro.Common
{
    /// <summary>
    /// Process-wide record of where this app instance was launched from, which job it runs,
    /// and whether it is running headless (no user interaction available).
    /// </summary>
    public static class LaunchContext
    {
        /// <summary>
        /// Static and settable from anywhere; values stay at their defaults until set at launch.
        /// </summary>
        public static AppLaunchSource Source { get; set; }
        public static string Job { get; set; }
        public static bool IsHeadless { get; set; }
    }

}
