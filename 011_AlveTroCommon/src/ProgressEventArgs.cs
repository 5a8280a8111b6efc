/*
 * Defines the event payloads for splash screen progress and state, rounding scheme changes and
 * selection box changes. ProgressActionEventArgs carries one ProgressAction plus either status
 * text or numeric progress, and is built through its factory methods.
 * SetSplashScreenProgressEventArgs holds a raw value and its maximum, such as MessageRotator
 * reports, and SetSplashScreenProgress wraps it into the action form.
 */
using System;

namespace AlveTro.Common
{
    public class ProgressActionEventArgs : EventArgs
    {
        /// <summary>
        /// Each factory fills only the text pair or only the numeric pair and leaves the other
        /// null, so consumers must check which pair is set before reading it.
        /// </summary>
        public string? Status { get; set; }
        public string? Substatus { get; set; }
        public double? Progress { get; set; }
        public double? MaxProgress { get; set; }
        public ProgressAction Action { get; }
        public string SourceName { get; }

        public ProgressActionEventArgs(string sourceName, ProgressAction action)
        {
            Action = action;
            SourceName = sourceName;
        }

        public static ProgressActionEventArgs ShowSplashScreen(string sourceName)
        {
            return new ProgressActionEventArgs(sourceName, ProgressAction.ShowSplashScreen);
        }

        public static ProgressActionEventArgs HideSplashScreen(string sourceName)
        {
            return new ProgressActionEventArgs(sourceName, ProgressAction.HideSplashScreen);
        }

        /// <summary>
        /// Uses the same SetSplashScreenProgress action as the numeric overload but fills only
        /// text; Substatus defaults to an empty string, not null.
        /// </summary>
        public static ProgressActionEventArgs SetProgress(string sourceName, string status, string substatus = "")
        {
            return new ProgressActionEventArgs(sourceName, ProgressAction.SetSplashScreenProgress)
            {
                Status = status,
                Substatus = substatus
            };
        }

        public static ProgressActionEventArgs SetSplashScreenProgress(string sourceName, SetSplashScreenProgressEventArgs splashScreenProgressEventArgs)
        {
            return SetProgress(sourceName, splashScreenProgressEventArgs.Progress, splashScreenProgressEventArgs.MaxProgress);
        }

        public static ProgressActionEventArgs SetProgress(string sourceName, double progress, double maxProgress)
        {
            return new ProgressActionEventArgs(sourceName, ProgressAction.SetSplashScreenProgress)
            {
                Progress = progress,
                MaxProgress = maxProgress
            };
        }

        /// <summary>
        /// Differs from the text SetProgress only in its action, SetSplashScreenState.
        /// </summary>
        public static ProgressActionEventArgs SetState(string sourceName, string status, string substatus = "")
        {
            return new ProgressActionEventArgs(sourceName, ProgressAction.SetSplashScreenState)
            {
                Status = status,
                Substatus = substatus
            };
        }
    }

    public record ProgressEventArgs(string? Message, int Progress = 0, int DelayMilliseconds = 0);

    public class SetSplashScreenProgressEventArgs : EventArgs
    {
        public double Progress { get; }
        public double MaxProgress { get; }

        /// <summary>
        /// MaxProgress defaults to 100, so a lone Progress value reads as a percentage.
        /// </summary>
        public SetSplashScreenProgressEventArgs(double Progress, double MaxProgress = 100.0)
        {
            this.Progress = Progress;
            this.MaxProgress = MaxProgress;
        }
        
        /// <summary>
        /// Gets the progress as an integer percentage (0-100).
        /// </summary>
        public int ProgressPercentage 
        {
            get
            {
                // A non-positive maximum or negative progress gives 0; progress above the maximum,
                // as when MessageRotator scales overrun time by 1.25, is capped at 100.
                if (MaxProgress <= 0 || Progress < 0)
                    return 0;
                if (Progress > MaxProgress)
                    return 100;
                // The cast truncates: 30 of 120 gives 25, and 1.99 of 2 gives 99, not 100.
                return (int)((Progress / MaxProgress) * 100.0);
            }
        }
    }

    /// <summary>
    /// Not derived from EventArgs; both values are fixed at construction.
    /// </summary>
    public class RoundingSchemeChangedEventArgs
    {
        public RoundingSchemeChangedEventArgs(string schemeName, bool isNameOnly = false)
        {
            IsNameOnly = isNameOnly;
            SchemeName = schemeName;
        }
        public string SchemeName { get; }
        public bool IsNameOnly { get; }
    }

    public class SelectionBoxChangedEventArgs
    {
        public SelectionBoxChangedEventArgs(string selectedText, string boxName)
        {
            SelectedText = selectedText;
            BoxName = boxName;
        }
        public string SelectedText { get; set; }
        public string BoxName { get; set; }
    }

    public class SplashScreenStateEventArgs : EventArgs
    {
        public string Status { get; set; }
        public string SubStatus { get; set; }
        /// <summary>
        /// Unlike the ProgressActionEventArgs factories, an omitted substatus here stays null.
        /// </summary>
        public SplashScreenStateEventArgs(string status, string substatus = null)
        {
            Status = status;
            SubStatus = substatus;
        }
    }
}
