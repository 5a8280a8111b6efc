namespace AlveTro.Services.Headless
{
    /// <summary>
    /// A scheduled task's command, as <c>AlveTro.exe --headless {Name}</c>.
    /// </summary>
    public enum HeadlessCommand
    {
        /// <summary>
        /// None means no command was named: an ordinary interactive launch, or with --headless a bad
        /// command.
        /// </summary>
        None,
        /// <summary>
        /// The values before PostUpdateStartService are user-facing scheduled-task commands; their
        /// names are the text after --headless.
        /// </summary>
        DataUpdate,
        ImportVendor,
        ImportPos,
        InstallUpdates,
        /// <summary>
        /// The names are used on the command line, so renaming a value breaks existing tasks.
        /// </summary>
        Parity,
        /// <summary>
        /// Post-update start: bring the background service back up on the new build once
        /// an InstallUpdates successor has verified it. Only present in the successor's
        /// chain; never part of a user-facing task.
        /// </summary>
        PostUpdateStartService,
        /// <summary>
        /// Capture run: full strategy-processing pass that writes
        /// verification screenshots into ResultsFolder for the documentation queue.
        /// Requires a scratch database.
        /// </summary>
        Screenshot,
        /// <summary>
        /// Recording run: the same full strategy-processing pass, but driven
        /// with a real cursor, written to frames and assembled into a video in
        /// ResultsFolder. Requires a scratch database.
        /// </summary>
        Record,
    }
}
