using System;
using System.Collections.Concurrent;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;

namespace AlveTro.Common.Services;

/// <summary>
/// Splash and progress updates tagged by sourceName so that several callers can share a single
/// display.
/// </summary>
public interface IProgressService
{
    /// <summary>
    /// Shows the Splashscreen
    /// </summary>
    void ShowSplashScreen(string sourceName);

    /// <summary>
    /// Closes the Splashscreen
    /// </summary>
    void HideSplashScreen(string sourceName);

    /// <summary>
    /// Sets the status and substatus on the splashscreen
    /// </summary>
    void SetSplashScreenState(string sourceName, string status, string substatus = "");

    /// <summary>
    /// Sets the progress of the splash screen
    /// </summary>
    void SetSplashScreenProgress(string sourceName, SetSplashScreenProgressEventArgs splashScreenProgressEventArgs);

    /// <summary>
    /// Sets the progress of the splashscreen
    /// </summary>
    void SetSplashScreenProgress(string sourceName, double progress, double maxProgress = 100.0);

    (IProgressUpdaterService progressUpdater, Debouncer debouncer) GetProgressUpdaterConfiguration(string name);

    /// <summary>
    /// Raised for each progress action so a display can react to it.
    /// </summary>
    event EventHandler<ProgressActionEventArgs>? OnProgressEvent;
}

/// <summary>
/// Represents a progress updater service for a specific source
/// </summary>
public interface IProgressUpdaterService
{
    /// <summary>
    /// Sets the source context for this service instance
    /// </summary>
    void SetSource(string source);

    /// <summary>
    /// Shows the splashscreen for the current source
    /// </summary>
    void ShowSplashScreen();

    /// <summary>
    /// Hides the splashscreen for the current source
    /// </summary>
    void HideSplashScreen();

    /// <summary>
    /// Sets the status and substatus on the splashscreen for the current source
    /// </summary>
    void SetSplashScreenState(string status, string substatus = "");

    /// <summary>
    /// Sets the progress of the splashscreen for the current source using event args
    /// </summary>
    void SetSplashScreenProgress(SetSplashScreenProgressEventArgs splashScreenProgressEventArgs);

    /// <summary>
    /// Sets the simple progress value on the splashscreen for the current source
    /// </summary>
    void SetSplashScreenProgress(double progress, double maxProgress = 100.0);
}

/// <summary>
/// Factory delegate for creating progress updater services
/// </summary>
/// <param name="source">The source context for the progress updater</param>
/// <returns>A configured IProgressUpdaterService instance</returns>
public delegate IProgressUpdaterService ProgressUpdaterServiceFactory(string source);
