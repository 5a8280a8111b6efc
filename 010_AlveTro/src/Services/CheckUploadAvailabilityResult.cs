using System;

namespace AlveTro.Services
{
  public class CheckUploadAvailabilityResult
  {
    public bool Success { get; set; }
    public TimeSpan ElapsedTime { get; set; }

    /// <summary>
    /// Always has a value.
    /// </summary>
    public string ErrorMessage { get; set; } = string.Empty;
  }
}
