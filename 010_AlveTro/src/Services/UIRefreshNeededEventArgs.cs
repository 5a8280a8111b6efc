using System;

namespace AlveTro.Services;

/// <summary>
/// Event arguments for triggering UI refresh after connection changes
/// </summary>
public class UIRefreshNeededEventArgs : EventArgs
{
    /// <summary>
    /// Gets or sets whether startup has already been completed
    /// </summary>
    public bool StartupFlowCompleted { get; set; }

    /// <summary>
    /// Gets or sets the new connection string
    /// </summary>
    public string NewConnectionString { get; set; } = string.Empty;
}
