using System;

namespace AlveTro.Common.Helper
{
    /// <summary>
    /// Tracks whether a file transfer has frozen. The counter ages on every tick in which the
    /// watched signal has not changed; any change restarts the count.
    /// </summary>
    public sealed class DownloadStallWatch
    {
        private readonly int stallTicks;
        private long lastSeenSignal;
        private int unchangedTicks;

        /// <summary>
        /// A window of 1 reports a stall on the first tick in which the signal has not moved.
        /// </summary>
        public DownloadStallWatch(int stallTicks)
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(stallTicks, 1);
            this.stallTicks = stallTicks;
        }

        /// <summary>Consecutive ticks the signal has not moved.</summary>
        public int UnchangedTicks => unchangedTicks;

        /// <summary>Records the starting point for a transfer.</summary>
        public void Reset(long currentSignal)
        {
            lastSeenSignal = currentSignal;
            unchangedTicks = 0;
        }

        /// <summary>Returns true once the signal has been flat for the whole window.</summary>
        public bool Tick(long currentSignal)
        {
            // Any change resets the count, even a backward one, so a falling signal is not a
            // stall.
            if (currentSignal != lastSeenSignal)
            {
                Reset(currentSignal);
                return false;
            }

            unchangedTicks++;
            // Once stalled it returns true on every later flat tick until the signal moves or
            // Reset is called.
            return unchangedTicks >= stallTicks;
        }
    }
}
