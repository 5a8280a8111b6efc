/*
 * Builds the service with splash screen show, state and progress callbacks.
 */
namespace AlveTro.Services;

public delegate ExcelMapService ExcelMapServiceFactoryDelegate(
    Action showSplashScreen,
    Action<string> setSplashScreenState,
    Action<double, double> setSplashScreenProgress);
