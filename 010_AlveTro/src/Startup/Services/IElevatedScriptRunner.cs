using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AlveTro.Common.Models;

namespace AlveTro.Startup.Services;

/// <summary>
/// Business logic 1.3.19 Section J: runs a setup PowerShell script with administrative
/// access and finishes only when the process has actually exited.
/// </summary>
public interface IElevatedScriptRunner
{
    /// <summary>
    /// Runs Enable-PSRemoting.ps1 (or any other setup script) and reports the raw captured
    /// output. <paramref name="onState"/> receives run progress states, including
    /// WaitingForElevation before Windows shows the allow-or-refuse prompt.
    /// </summary>
    Task<ScriptRunResult> RunAsync(
        string scriptPath,
        IReadOnlyList<string> additionalArgs,
        Action<string> onOutput,
        Action<ScriptRunnerState>? onState = null,
        CancellationToken cancellationToken = default);
}
