/*
 * Describes startup steps and builds a display list of them. StartupItem pairs a step type with a
 * processing status, and Success is derived from that status rather than stored. StartupItems
 * makes one item per StartupStepTypeEnum value, naming it from the enum and giving it a fixed
 * progress message. StartupItemList is a deferred Select, so each enumeration of it builds fresh
 * StartupItem instances, and status set on items from one pass is gone on the next.
 */
using AlveTro.Common.Enums;
using System.Collections.Generic;
using System.Linq;

namespace AlveTro.Common.Models
{
  public class StartupItem : IStartupItem
  {
    #region Constructors

    public StartupItem(StartupStepTypeEnum startupStepTypeEnum)
    {
      StartupStepTypeEnum = startupStepTypeEnum;
    }

    #endregion

    #region Properties

    public string Message { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// True only for Completed, so every other status, including the unset default, reads as not
    /// successful.
    /// </summary>
    public bool Success => StartupStepProcessingStatus == StartupStepProcessingStatus.Completed;
    public StartupStepTypeEnum StartupStepTypeEnum { get; set; }
    /// <summary>
    /// Starts at the enum's zero value until a caller assigns a status.
    /// </summary>
    public StartupStepProcessingStatus StartupStepProcessingStatus { get; set; }

    #endregion

  }

  public static class StartupItems
  {
    public static IEnumerable<IStartupItem> StartupItemList
    {
      get
      {
        var startupStepTypeEnumList = EnumExtensions.GetAllItems<StartupStepTypeEnum>().ToList();
        var startupItems = startupStepTypeEnumList.Select(x => GetStartupItem(x));
        return startupItems;
      }
    }
    public static StartupItem GetStartupItem(StartupStepTypeEnum startupStepType)
    {
      return new StartupItem(startupStepType)
      {
        Message = StartupItemMessage(startupStepType),
        Name = startupStepType.ToString()
      };
    }

    /// <summary>
    /// Any step type without a case here, such as a newly added enum member, gets an empty message.
    /// </summary>
    public static string StartupItemMessage(StartupStepTypeEnum startupStepType)
    {
      return startupStepType switch
      {
        StartupStepTypeEnum.InitializeEnvironment => "Initializing",
        StartupStepTypeEnum.RunningAsAdmin => "Running as Admin",
        StartupStepTypeEnum.CheckSqlConnectionStatus => "Checking Sql Services",
        StartupStepTypeEnum.SQLFindServers => "Discovering Sql Servers",
        StartupStepTypeEnum.UpdateLorraBexEnums => "Updating Data",
        StartupStepTypeEnum.ValidateBasicInformation => "Checking Basic Information",
        StartupStepTypeEnum.ValidateApplicationLicense => "Validating License",
        StartupStepTypeEnum.PointOfSale => "Checking Point-of-Sale",
        StartupStepTypeEnum.VerifySetupFiles => "Confirming Setup",
        StartupStepTypeEnum.UpdateDatabase => "Updating Database",
        StartupStepTypeEnum.ApplicationLatestVersion => "Checking for Updates",
        StartupStepTypeEnum.Success => "Success",
        _ => "",
      };
    }


  }
}
