using System;
using System.Threading.Tasks;
using System.Windows;
using AlveTro.Common.Helper;

namespace AlveTro.Startup.Services;

/// <summary>
/// Tracks whether the app can reach its settings folder, and repairs access.
/// </summary>
public interface ISettingsFolderRepairService
{
    string SettingsFolderPath { get; }
    ProgramDataAccessReport LastReport { get; }

    /// <summary>True while required access to the settings folder is still missing.</summary>
    bool IsBlocked { get; }

    /// <summary>
    /// Raised when LastReport or IsBlocked change.
    /// </summary>
    event EventHandler StateChanged;

    ProgramDataAccessReport Recheck();
    Task ShowRepairDialogAsync(Window owner = null, bool oncePerSession = false);
    /// <summary>
    /// True when access was restored.
    /// </summary>
    Task<bool> RepairAsync(Window owner = null);
}
