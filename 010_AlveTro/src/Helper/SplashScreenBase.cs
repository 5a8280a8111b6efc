using System;

using AlveTro.Common;

namespace AlveTro.Helper
{
    /// <summary>
    /// Relays splash-screen requests as events so callers need no reference to the window; every
    /// method is a no-op when nothing is subscribed.
    /// </summary>
    public class SplashScreenBase
    {
        #region Events

        // Declare an event.
        public event EventHandler<Exception>? OnExceptionNotify;

        // Declare an event.
        public event EventHandler<bool>? OnHideSplashScreen;

        // Declare an event.
        public event EventHandler<SetSplashScreenProgressEventArgs>? OnSetSplashScreenProgress;

        // Declare an event.
        public event EventHandler<string> OnSetSplashScreenState;

        // Declare an event.
        public event EventHandler<bool>? OnShowSplashScreen;

        #endregion Events

        #region Methods

        /// <summary>
        /// Raises with this instance as sender; the null check means an exception reported with no
        /// subscriber is silently dropped.
        /// </summary>
        public void ExceptionNotify(Exception exception)
        {
            // Check if there are any Subscribers
            if (OnExceptionNotify != null)
            {
                // Call the Event
                OnExceptionNotify(this, exception);
            }
        }

        /// <summary>
        /// The flag is passed through unchanged; its meaning is left to the subscriber.
        /// </summary>
        public void HideSplashScreen(bool releaseHold)
        {
            // Check if there are any Subscribers
            if (OnHideSplashScreen != null)
            {
                // Call the Event
                OnHideSplashScreen(this, releaseHold);
            }
        }

        public void SetSplashScreenProgress(SetSplashScreenProgressEventArgs setSplashScreenProgressEventArgs)
        {
            // Check if there are any Subscribers
            if (OnSetSplashScreenProgress != null)
            {
                // Call the Event
                OnSetSplashScreenProgress(this, setSplashScreenProgressEventArgs);
            }
        }

        /// <summary>
        /// Convenience overload that wraps the two values in a new event args object on every call.
        /// </summary>
        public void SetSplashScreenProgress(double progress, double maxProgress)
        {
            // Check if there are any Subscribers
            if (OnSetSplashScreenProgress != null)
            {
                // Call the Event
                OnSetSplashScreenProgress(this, new SetSplashScreenProgressEventArgs(progress, maxProgress));
            }
        }

        /// <summary>
        /// Unlike the other events, this one is declared non-nullable, but the null check still
        /// guards the no-subscriber case.
        /// </summary>
        public void SetSplashScreenState(string state)
        {
            // Check if there are any Subscribers
            if (OnSetSplashScreenState != null)
            {
                // Call the Event
                OnSetSplashScreenState(this, state);
            }
        }

        public void ShowSplashScreen(bool show)
        {
            // Check if there are any Subscribers
            if (OnShowSplashScreen != null)
            {
                // Call the Event
                OnShowSplashScreen(this, show);
            }
        }

        #endregion Methods
    }
}
