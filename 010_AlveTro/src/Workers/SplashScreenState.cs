namespace AlveTro.Workers
{
  /// <summary>
  /// Text that the splash screen shows.
  /// </summary>
  public class SplashScreenState
  {
    public string Copyright { get; set; }

    public string Message { get; set; }

    public string Version { get; set; }
  }
}
