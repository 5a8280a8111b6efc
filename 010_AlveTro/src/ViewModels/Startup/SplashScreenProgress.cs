/*
 * Immutable record carrying one startup progress update.
 */
using AlveTro.Services.StartupServices.Models;

namespace AlveTro.ViewModels.Startup;

public sealed record SplashScreenProgress(StartupProgressUpdate update);
