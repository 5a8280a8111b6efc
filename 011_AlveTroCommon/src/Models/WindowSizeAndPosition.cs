using Newtonsoft.Json;
using System;
using System.Linq;

namespace AlveTro.Common.Models
{
    public class WindowSizeAndPosition
    {
        #region Properties
        public int ScreenIndex { get; set; }
        public bool Maximized { get; set; }
        public double Height { get; set; }
        public double Width { get; set; }
        public double Top { get; set; }
        public double Left { get; set; }
        public string? MonitorDeviceName { get; set; }

        /// <summary>
        /// JsonIgnore keeps Default out of saved settings. Each read builds a new instance, so a
        /// caller can change it freely.
        /// </summary>
        [JsonIgnore]
        public static WindowSizeAndPosition Default => new()
        {
            ScreenIndex = 0,
            Height = 800,
            Width = 1000,
            Left = 0,
            Top = 0,
            Maximized = true
        };
        /// <summary>
        /// The JSON of Default, for use where nothing has been saved yet.
        /// </summary>
        public static string DefaultJson => JsonConvert.SerializeObject(WindowSizeAndPosition.Default);
        #endregion

        #region Validation Methods

        /// <summary>
        /// Validates if this window position is valid for the current monitor configuration
        /// </summary>
        /// <param name="displayInfo">Current monitor configuration</param>
        /// <returns>True if the window position is valid for the current monitors</returns>
        public bool IsValidForDisplay(DisplayInfo displayInfo)
        {
            // With no monitors, no position is ever valid.
            if (displayInfo.MonitorCount == 0)
                return false;

            // Window is considered valid if it's at least 100x100 pixels visible on any monitor

            foreach (var monitor in displayInfo.Monitors)
            {
                // Uses the working area, so space taken by the taskbar does not count as visible.
                var monitorRight = monitor.X + monitor.WorkingAreaWidth;
                var monitorBottom = monitor.Y + monitor.WorkingAreaHeight;

                // Calculate overlap
                var overlapLeft = Math.Max(Left, monitor.X);
                var overlapTop = Math.Max(Top, monitor.Y);
                // A window with Left -950 and Width 1000 on a monitor at X 0 overlaps only 50 px,
                // which fails the 100 px test.
                var overlapRight = Math.Min(Left + Width, monitorRight);
                var overlapBottom = Math.Min(Top + Height, monitorBottom);

                // Check if there's at least 100x100 pixels visible
                if (overlapRight - overlapLeft >= 100 && overlapBottom - overlapTop >= 100)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets the monitor index that this window position should be on
        /// </summary>
        /// <param name="displayInfo">Current monitor configuration</param>
        /// <returns>Monitor index or -1 if not found</returns>
        public int GetCurrentMonitorIndex(DisplayInfo displayInfo)
        {
            // Use window center point to determine which monitor it belongs to
            double centerX = Left + (Width / 2);
            double centerY = Top + (Height / 2);

            // Unlike the visibility check, this uses full monitor bounds. Left and top edges are
            // inclusive and right and bottom edges exclusive, so a centre on a shared edge belongs
            // to one monitor only.
            for (int i = 0; i < displayInfo.Monitors.Count; i++)
            {
                var monitor = displayInfo.Monitors[i];

                // Check if the center point falls within this monitor's bounds
                if (centerX >= monitor.X && centerX < (monitor.X + monitor.Width) &&
                    centerY >= monitor.Y && centerY < (monitor.Y + monitor.Height))
                {
                    return i;
                }
            }

            // A centre outside every monitor, or no monitors at all, gives -1.
            return -1; // Not found on any monitor
        }
        #endregion
    }
}
