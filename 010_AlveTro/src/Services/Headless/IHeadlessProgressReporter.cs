namespace AlveTro.Services.Headless
{
    /// <summary>
    /// How a headless run reports while there is no window.
    ///
    /// Every hook is optional: null means "not interested", and the console-line
    /// rendering behind each method is unchanged. The point is that the routing
    /// already exists in SplashScreenProgress — the broadcaster checks each
    /// subscriber for the interface before delivering — so reroute by supplying a
    /// progress object rather than by threading an observer through every call chain.
    /// </summary>
    public interface IHeadlessProgressReporter
    {
        /// <summary>
        /// The substatus is optional and may be null.
        /// </summary>
        void State(string status, string substatus = null);

        /// <summary>
        /// Progress is current over max; when max is 0 there is no ratio to show.
        /// </summary>
        void Progress(double current, double max);

        /// <summary>
        /// Same header, line1, line2 shape as IUserNotificationService.Notify.
        /// </summary>
        void Notify(string header, string line1, string line2);
    }
}
