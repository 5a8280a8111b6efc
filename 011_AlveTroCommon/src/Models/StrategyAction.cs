/*
 * Models one strategy action as a type plus an action string and renders it as "NAME~Action". The
 * array constructor parses the type from the first part and takes the action text from the second.
 * StrategyVendorSkuType is a view over Action that has meaning only when the type is VendorType.
 */
using AlveTro.Common.Enums;
using AlveTro.Helper.StrategySelections;
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.Linq;

namespace AlveTro.Common.Models
{
  public class StrategyAction
  {
    private readonly string[] actionParts;

    /// <summary>
    /// Needs at least two elements, or indexing throws.
    /// </summary>
    public StrategyAction(string[] actionParts)
    {
      this.actionParts = actionParts;
      StrategyActionType = GetStrategyActionType(actionParts[0]);
      Action = actionParts[1];
    }

    public StrategyAction(StrategyActionType strategyActionType, string action)
    {
      StrategyActionType = strategyActionType;
      Action = action;
    }

    public string Action { get; set; }

    [JsonIgnore]
    public string ActionFormula => ActionName + "~" + Action;

    [JsonIgnore]
    public string ActionName
    {
      get
      {
        // Active is written without the ACTION prefix, so it renders as "ACTIVE".
        if (StrategyActionType == StrategyActionType.Active)
        {
          return StrategyActionType.ToString().ToUpper(CultureInfo.InvariantCulture);
        }
        return "ACTION" + StrategyActionType.ToString().ToUpper(CultureInfo.InvariantCulture);
      }
    }

    public StrategyActionType StrategyActionType { get; set; }

    public StrategyVendorSkuType StrategyVendorSkuType
    {
      get
      {
        if (StrategyActionType == StrategyActionType.VendorType)
        {
          return GetStrategyVendorSkuType(Action);
        }
        // Any other action type reports All, whatever Action holds.
        return StrategyVendorSkuType.All;
      }
      set
      {
        // For other action types the assigned value is ignored and Action is left unchanged.
        if (StrategyActionType == StrategyActionType.VendorType)
        {
          // Vendor and VEND (NonVendor and NON, All and ALL) are one type under two names: each is
          // written as the code the getter reads back.
          Action = value switch
          {
            StrategyVendorSkuType.Vendor or StrategyVendorSkuType.VEND => "VEND",
            StrategyVendorSkuType.NonVendor or StrategyVendorSkuType.NON => "NON",
            _ => value.ToString().ToUpper(CultureInfo.InvariantCulture),
          };
        }
      }
    }

    /// <summary>
    /// A leading "ACTION" is stripped, and its six characters are what Substring(6) removes. The
    /// rest is matched to an enum name ignoring case, so "ACTIONVendorType" gives VendorType. With
    /// no match, FirstOrDefault returns the enum's zero value.
    /// </summary>
    private StrategyActionType GetStrategyActionType(string action)
    {
      string actionCleaned;
      if (action.StartsWith("ACTION", StringComparison.CurrentCultureIgnoreCase))
      {
        actionCleaned = action.Substring(6);
      }
      else
      {
        actionCleaned = action;
      }
      return Enum.GetValues(typeof(StrategyActionType)).
        Cast<StrategyActionType>().
        Where(x => x.ToString().Equals(actionCleaned, StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();
    }

    private StrategyVendorSkuType GetStrategyVendorSkuType(string vendorAction)
    {
      // The match is case-sensitive, so "vend" falls through to All.
      return vendorAction switch
      {
        "VEND" => StrategyVendorSkuType.Vendor,
        "NON" => StrategyVendorSkuType.NonVendor,
        _ => StrategyVendorSkuType.All,
      };
    }
  }
}
