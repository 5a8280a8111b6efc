namespace AlveTro.Services.SqlServerServices.Models;

/// <summary>
/// What the setup window should do for the detected SQL/SSMS state.
/// </summary>
public enum SqlInstallRecommendation
{
    /// <summary>A healthy supported instance was found; business logic 1.3.20 Section G.1.</summary>
    NoActionNeeded,
    /// <summary>SQL was not found on this computer; business logic 1.3.20 Section G.2.</summary>
    InstallFresh,
    /// <summary>A supported but too-old instance was found; business logic 1.3.20 Section G.3.</summary>
    UpgradeAvailable,
    /// <summary>No usable instance exists but SQL files/selection need repair; business logic 1.3.20 Section G.4.</summary>
    RepairNeeded,
    /// <summary>Only unsupported SQL Express instances were found; install LocalDB instead.</summary>
    InstallSeparateInstance
}
