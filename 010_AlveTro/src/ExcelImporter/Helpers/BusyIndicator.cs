/*
 * Shows a wait indicator with the given message when constructed and hides it when disposed, so a
 * using block brackets slow work with a visible busy state.
 */
using System;

namespace ExcelImporter.Helpers
{
    public class BusyIndicator : IDisposable
    {
        private readonly Action hideWaitIndicator;

        public BusyIndicator(Action<string> showWaitIndicator, Action hideWaitIndicator, string message)
        {
            this.hideWaitIndicator = hideWaitIndicator;
            showWaitIndicator.Invoke(message);
        }

        public void Dispose()
        {
            hideWaitIndicator.Invoke();
        }
    }
}
