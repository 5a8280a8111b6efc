using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace AlveTro.Startup.Services;

/// <summary>
/// Tracks runtime files that are missing and offers a repair.
/// </summary>
public interface IRuntimeRepairService
{
    /// <summary>Runtime files found missing by the last check.</summary>
    IReadOnlyList<string> MissingFiles { get; }

    /// <summary>True while the runtime installation is missing files.</summary>
    bool IsDamaged { get; }

    /// <summary>
    /// Raised when MissingFiles or IsDamaged change, after a recheck or a reported missing
    /// assembly.
    /// </summary>
    event EventHandler StateChanged;

    /// <summary>
    /// Runs the check again and returns the files still missing.
    /// </summary>
    IReadOnlyList<string> Recheck();
    void ReportMissingAssembly(string assemblyName);
    /// <summary>
    /// With oncePerSession true, the dialog appears at most once per session.
    /// </summary>
    Task ShowRepairDialogAsync(Window owner = null, bool oncePerSession = false);
    Task RunRepairScriptAsync(Window owner = null);
}
