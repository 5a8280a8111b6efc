using System;
using AlveTro.Common.Models;

namespace AlveTro.Common.Services;

/// <summary>
/// Provides information about connected monitors and their work areas.
/// Exposes per-monitor dimensions so callers can clamp windows / restore positions on the right display.
/// </summary>
public interface IDisplayInfoService
{
    /// <summary>Cached snapshot. Re-query with <see cref="Refresh"/> after a layout change.</summary>
    DisplayInfo GetDisplayInfo();

    /// <summary>Force a re-probe of the OS display layout.</summary>
    void Refresh();

    /// <summary>True when the requested window dimensions fit on the given monitor's work area.</summary>
    bool WouldFit(int windowWidth, int windowHeight, int monitorIndex = 0);

    /// <summary>Clamps the requested window dimensions to the work area of the given monitor.</summary>
    (int width, int height) ClampToFit(int windowWidth, int windowHeight, int monitorIndex = 0);

    /// <summary>Fired when monitors are added/removed/reconfigured.</summary>
    event EventHandler<DisplayInfo> DisplayChanged;
}
