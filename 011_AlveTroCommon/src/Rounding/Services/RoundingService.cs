/*
 * Declares a rounding service that loads the scheme list and single schemes by name, names the
 * active scheme and raises an event when it changes, and builds rounding points up to a maximum
 * value. It also declares the step contract: each step is typed by RoundingType and applies
 * against a scheme.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AlveTro.Common.Rounding.Models;
using AlveTro.Data.Entities.Models;
using Microsoft.Extensions.Logging;

namespace AlveTro.Common.Rounding.Services;

public interface IRoundingServiceFuture
{
    string ActiveSchemeName { get; }

    event EventHandler<string> ActiveSchemeChanged;

    Task InitializeRoundingServiceAsync(Action<string> setSplashScreenState, Action<double, double> setSplashScreenProgress, string activeConnectionString);
    Task<bool> LoadSchemeListAsync();
    Task<bool> LoadSchemeAsync(string schemeName);
    /// <summary>
    /// Returns a bool and hands back the rounded value, the next value and the step trace through
    /// out parameters.
    /// </summary>
    bool TryApplyRounding(decimal cost, out decimal result, out decimal nextValue, out List<RoundingTraceStep> trace);
    List<RoundingPoint> GenerateRoundingDetails(decimal maxValue);
}

public interface IRoundingStep
{
    RoundingType Type { get; }
    decimal Apply(decimal cost, RoundingScheme scheme, out decimal nextValue);
}
