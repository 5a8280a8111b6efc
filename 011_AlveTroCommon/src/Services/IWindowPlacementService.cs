using System.Linq;
using System.Threading.Tasks;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Data.Entities.Models;
using Microsoft.Extensions.Logging;
using static System.Net.WebRequestMethods;

namespace AlveTro.Common.Services;

/// <summary>
/// Service for saving and restoring window positions and sizes
/// </summary>
public interface IWindowPlacementService
{
    /// <summary>
    /// Saves the window placement data to the application settings
    /// </summary>
    Task SavePlacementAsync(string windowKey, WindowSizeAndPosition placement);

    /// <summary>
    /// Loads the window placement data from the application settings
    /// </summary>
    Task<WindowSizeAndPosition?> LoadPlacementAsync(string windowKey);

    /// <summary>
    /// Gets the centered position for a window with the given dimensions on the given monitor.
    /// </summary>
    (double x, double y) GetCenteredPosition(double windowWidth, double windowHeight, int monitorIndex = 0);

    /// <summary>
    /// Resolves which monitor a window should open on: the last-session monitor
    /// if valid, otherwise 0.
    /// </summary>
    int GetLastMainWindowMonitorIndex();
}
