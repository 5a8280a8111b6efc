/*
 * Holds one on/off flag for each startup check, with every flag starting true, so a freshly
 * constructed instance enables all checks until a caller clears individual ones.
 */
using AlveTro.Common.Enums;

namespace AlveTro.Common.Models
{

  public class StartupCheckSettings
  {
    public bool Init { get; set; } = true;

    public bool RunningAsAdmin { get; set; } = true;

    public bool SQLServicesRunning { get; set; } = true;

    public bool SQLFindServers { get; set; } = true;

    public bool UpdateLorraBexEnums { get; set; } = true;

    public bool ValidateBasicInformation { get; set; } = true;

    public bool ValidateApplicationLicense { get; set; } = true;

    public bool PointOfSale { get; set; } = true;

    public bool VerifySetupFiles { get; set; } = true;

    public bool UpdateDatabase { get; set; } = true;

    public bool ApplicationLatestVersion { get; set; } = true;

    /// <summary>
    /// Success also defaults to true, and nothing in this class derives it from the other flags.
    /// </summary>
    public bool Success { get; set; } = true;
  }
}
