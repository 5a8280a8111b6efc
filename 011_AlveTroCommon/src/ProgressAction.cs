namespace AlveTro.Common;

public enum ProgressAction
{
    /// <summary>
    /// Actions sent to the splash screen progress handler.
    /// </summary>
    ShowSplashScreen,
    HideSplashScreen,
    SetSplashScreenState,
    SetSplashScreenProgress
}
