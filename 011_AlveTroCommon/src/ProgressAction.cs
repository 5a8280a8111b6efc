namespace AlveTro.Common;

public enum ProgressAction
{
    /// <summary>
    /// Actions sent to the splash screen progress handler.
    /// </summary>
    ShowSplashScreen,
    HideSplashScreen,
    SetSplashScreenState,
    SetSplashScreenProgress,
    BusyMessage,
    Display,
    End,
    Hide,
    HideBusy,
    Message,
    Show,
    ShowBusy,
    ShowBusyMessage,
    ShowMessage,
    Start,
    Update,
    UpdateProgress,
    UpdateSplashScreenText,
    UpdateStatus,
    Visible,
}
