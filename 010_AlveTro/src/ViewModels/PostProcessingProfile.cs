namespace AlveTro.ViewModels
{
    /// <summary>
    /// Which post-processing scope EnsureStrategyValidationAuditsCurrentAsync expects Ugly Duckling to run.
    /// See business logic 1.1.42.
    /// </summary>
    public enum PostProcessingProfile
    {
        /// <summary>
        /// Manual unit-script run; no Ugly Duckling header drift to enforce.
        /// </summary>
        None,

        /// <summary>
        /// Standard Importer runs the shared Ugly Duckling script only.
        /// </summary>
        SharedOnly,

        /// <summary>
        /// Create New Sub Store runs the shared script plus explicit per-step customizations.
        /// </summary>
        FullExplicit
    }
}
