using AlveTro.Common.Models;
using System;

namespace AlveTro.Common.Services;

/// <summary>
/// Service for managing application demo mode state across sessions
/// </summary>
public interface IDemoModeService
{
    /// <summary>
    /// True when the app is running against a demo database
    /// </summary>
    bool IsInDemoMode { get; }

    /// <summary>
    /// The vendor name tied to the active demo session, or null when not in demo mode
    /// </summary>
    string? CurrentDemoVendor { get; }

    /// <summary>
    /// Loads the persisted demo mode state
    /// </summary>
    DemoModeState LoadState();

    /// <summary>
    /// Saves the current demo mode state
    /// </summary>
    void SaveState(DemoModeState state);

    /// <summary>
    /// Clears the demo mode state entirely
    /// </summary>
    void ClearState();

    /// <summary>
    /// Raised when demo mode state changes
    /// </summary>
    event EventHandler<bool> DemoModeChanged;
}
