/*
 * Defines four splash-screen actions with values 0 to 3, then aliases that reuse those values. An
 * alias equals its target, so a switch cannot list both as separate cases.
 */
namespace AlveTro.Common;

public enum ProgressAction
{
    ShowSplashScreen,
    HideSplashScreen,
    SetSplashScreenState,
    SetSplashScreenProgress,
    // The names the handlers read for the four actions above.
    BusyMessage = SetSplashScreenState,
    Display = ShowSplashScreen,
    End = HideSplashScreen,
    Hide = HideSplashScreen,
    HideBusy = HideSplashScreen,
    Message = SetSplashScreenState,
    Show = ShowSplashScreen,
    ShowBusy = ShowSplashScreen,
    ShowBusyMessage = SetSplashScreenState,
    ShowMessage = SetSplashScreenState,
    Start = ShowSplashScreen,
    Update = SetSplashScreenState,
    /// <summary>
    /// This is the only alias for the progress-update action.
    /// </summary>
    UpdateProgress = SetSplashScreenProgress,
    UpdateSplashScreenText = SetSplashScreenState,
    UpdateStatus = SetSplashScreenState,
    Visible = ShowSplashScreen,
}
