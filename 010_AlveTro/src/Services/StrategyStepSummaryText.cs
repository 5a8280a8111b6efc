using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Models;

namespace AlveTro.Services;

/// <summary>
/// View-independent text for the strategy step summary lanes: the four phrases the detail
/// panel shows, and the plain-language sentences a non-technical reader sees next to them.
///
/// Everything here depends only on data — no TranslationService, no PriceLevelUpdateModel,
/// no control view — so it is unit-testable and shared. StrategyStepsEditorView's
/// DecorationFlavor adapter keeps its own (translated) copies for the UI; this is the canon
/// content tests assert against.
/// </summary>
public static class StrategyStepSummaryText
{
  public const string NotSet = "Not Set";

  public static string RoundingLabel(bool useRounding)
  {
    return useRounding ? "and Apply Rounding:" : "but do NOT Apply Rounding:";
  }

  public static string DecreasesLabel(bool noDecreases)
  {
    return noDecreases ? "and do not allow price decreases" : "and allow price decreases";
  }

  public static string ApplyToSkus(int selectedIndex, string primaryVendorNameShort)
  {
    // Index 0 is the primary vendor, 1 everything else, and any other index means all SKUs.
    return selectedIndex switch
    {
      0 => $"{primaryVendorNameShort} Skus",
      1 => $"Non-{primaryVendorNameShort} Skus",
      _ => "ALL Skus"
    };
  }

  /// <summary>
  /// "Maximum of Future Price and LEVEL 6", "Minimum of Future Price and WAC Cost", with
  /// the plus/minus adjustment and the named rounding scheme appended when enabled.
  /// Null → the "Not Set" sentinel the detail panel shows for an unset min/max strategy.
  /// </summary>
  public static string MinMaxSentence(MinMaxStrategyModel m)
  {
    if (m == null)
    {
      return NotSet;
    }

    var sb = new StringBuilder();
    sb.Append(m.MinMaxType == MinMaxType.Max ? "Maximum" : "Minimum");
    sb.Append(" of Future Price and ");
    sb.Append(m.SetToPriceLevelEnum.ToString());

    if (m.PlusMinusEnabled)
    {
      // PlusMinusIndex 0 means plus; any other value renders as minus.
      sb.Append(m.PlusMinusIndex == 0 ? $" Plus {m.PlusMinusIncrements}" : $" Minus {m.PlusMinusIncrements}");
      sb.Append(m.PlusMinusUnitTypeIndex switch
      {
        0 => "%",
        1 => " Rounding Point",
        2 => m.PlusMinusIncrements == 1 ? " Cent" : " Cents",
        3 => m.PlusMinusIncrements == 1 ? " Dollar" : " Dollars",
        _ => ""
      });
    }

    if (m.ApplyRounding)
    {
      // The newline is what PlainMinMax swaps for ", with " in the plain wording.
      sb.Append($"\nwith {m.RoundingSchemeName} rounding.");
    }

    return sb.ToString();
  }

  /// <summary>
  /// The moves-the-price clause ("to LEVEL 1", "to Sybefen RETAIL", "DOWN to LEVEL 2") for the
  /// step's first source group. Levels render by their true fields when the strategy uses
  /// them; other names get a vendor decoration. levelLabel maps a level reference to its
  /// translated label (identity in tests).
  /// </summary>
  public static string LevelActionText(
    string action,
    string displayName,
    VendorTypeEnum vendorType,
    bool usesObriToLevels,
    System.Func<MainTableFieldTypeEnum, string> levelLabel)
  {
    // Only RETAIL and LEVEL names get vendor wording; any other name falls through to "to " plus
    // the name.
    if (displayName == "RETAIL" || displayName.StartsWith("LEVEL", System.StringComparison.Ordinal))
    {
      if (vendorType == VendorTypeEnum.Sybefen)
      {
        return "to Sybefen " + displayName;
      }

      if (vendorType is VendorTypeEnum.ObriTo or VendorTypeEnum.DRAVEZA)
      {
        if (displayName == "RETAIL")
        {
          return "to DRAVEZA Suggested RETAIL";
        }

        if (!usesObriToLevels)
        {
          return "to DRAVEZA " + displayName;
        }

        // When the action names a defined level field, the caller's levelLabel supplies the text;
        // otherwise the generic wording below is used.
        if (System.Enum.TryParse(action, true, out MainTableFieldTypeEnum levelField)
            && System.Enum.IsDefined(levelField))
        {
          return "to " + levelLabel(levelField);
        }
      }
    }

    return "to " + displayName;
  }

  /// <summary>
  /// True when the source group's future price is the "remove change" (price becomes
  /// 0.00). Consumers with a localized prefix may match their own text instead.
  /// </summary>
  public static bool IsRemoveChange(string futurePriceAction)
  {
    // Leading whitespace is ignored, and null is treated as empty, so null never counts as a
    // remove change.
    return (futurePriceAction ?? string.Empty)
      .TrimStart()
      .StartsWith("$0.00 (Remove Change)", System.StringComparison.Ordinal);
  }

  /// <summary>
  /// Plain-language sentences for a business reader:
  /// headline (what the step does) + detail rows (the formula / table / effect), supplied
  /// by the caller's own text layer. Returns the headline and any detail rows separately.
  /// </summary>
  public static (string headline, string detail) PlainAction(string futurePriceAction)
  {
    var lines = (futurePriceAction ?? string.Empty).Replace("\r", string.Empty)
      .Split('\n').Where(l => l.Trim().Length > 0).ToList();
    if (lines.Count == 0)
    {
      return ("This step does not set a price.", null!);
    }

    string then = null;
    // A trailing "and ..." line is taken as a follow-on action and becomes ", then ..." on the
    // headline. Example: "and round up" becomes ", then round up".
    if (lines[lines.Count - 1].TrimStart().StartsWith("and ", StringComparison.Ordinal))
    {
      then = lines[lines.Count - 1].Trim().Substring(4);
      lines.RemoveAt(lines.Count - 1);
    }

    // Removing the trailing line can leave nothing, in which case the first line is empty.
    var first = lines.Count > 0 ? lines[0].Trim() : string.Empty;
    var andThen = then == null ? string.Empty : ", then " + LowerFirst(then);

    if (first.StartsWith("Using Cost Break Strategy '", StringComparison.Ordinal))
    {
      // Example: "Using Cost Break Strategy 'Tools'" gives strip "Tools"; the remaining lines are
      // the table rows.
      var strip = first.Substring("Using Cost Break Strategy '".Length).TrimEnd('\'');
      var rows = string.Join(Environment.NewLine, lines.Skip(1).Select(l => l.TrimEnd()));
      // The wording mentions fixed prices only when some row contains "Fixed $".
      var giveClause = rows.Contains("Fixed $", StringComparison.Ordinal) ? "that row's margin or fixed price" : "that row's margin";
      return
      (
        $"Sets the Future Price from the cost break table '{strip}'{andThen}. " +
        $"The item's cost decides which row applies, and the price is set to give {giveClause}:",
        rows.Length > 0 ? rows : null!
      );
    }

    // Checked after the "Using" form, which has a different prefix; this form means the table
    // lookup failed.
    if (first.StartsWith("Cost Break Strategy '", StringComparison.Ordinal))
    {
      var name = first.Substring("Cost Break Strategy '".Length);
      var q = name.IndexOf('\'');
      if (q >= 0)
      {
        name = name.Substring(0, q);
      }

      return ($"Sets the Future Price from the cost break table '{name}', but that table could not be found.", null!);
    }

    if (IsRemoveChange(first))
    {
      return ("Sets the Future Price to $0.00, which removes the price change. The item keeps its current price.", null!);
    }

    if (first.StartsWith("a ", StringComparison.Ordinal) && first.EndsWith("% Margin", StringComparison.Ordinal))
    {
      // Cuts the 8-character "% Margin" suffix. Example: "a 35% Margin" gives "a 35% margin".
      return ($"Sets the Future Price to give {first.Substring(0, first.Length - 8)}% margin on the item's cost{andThen}.", null!);
    }

    if (first.StartsWith("to ", StringComparison.Ordinal))
    {
      return ($"Sets the Future Price {first}{andThen}.", null!);
    }

    return ($"Sets the Future Price to {first}{andThen}.", null!);
  }

  public static string PlainRounding(bool useRounding, string schemeName)
  {
    if (!useRounding || string.IsNullOrWhiteSpace(schemeName))
    {
      return "The price is used without rounding.";
    }

    return $"The price is rounded with the '{schemeName}' rounding scheme.";
  }

  public static string PlainDecreases(bool noDecreases)
  {
    return noDecreases
      ? "Prices are only raised, never lowered. An item whose new price would be lower keeps its current price."
      : "Prices can go up or down.";
  }

  /// <summary>
  /// The headline min/max sentence ("Maximum of Future Price and LEVEL 6, with
  /// ENDING_AVG_COST rounding") worded plainly. Parallel to MinMaxSentence, which
  /// stays the canon phrase.
  /// </summary>
  public static string PlainMinMax(MinMaxStrategyModel m)
  {
    // Null gives null here, not the "Not Set" text used by MinMaxSentence. The trailing period is
    // trimmed so only one remains.
    return m == null ? null : "After that, the Future Price becomes the " +
      LowerFirst(MinMaxSentence(m).Replace("\nwith ", ", with ").TrimEnd('.')) + ".";
  }

  public static string PlainApplyToSkus(int selectedIndex, string primaryVendorName)
  {
    return selectedIndex switch
    {
      0 => $"Only your {primaryVendorName} items.",
      1 => $"Only your items that are not {primaryVendorName} items.",
      _ => $"All of your items: both your {primaryVendorName} items and your other items."
    };
  }

  /// <summary>
  /// One applicability condition in plain words: "Brand is one of: A, B", "Vendor 2 is SYBEFEN".
  /// </summary>
  public static string PlainCondition(StrategyStepConditionModel condition)
  {
    var values = condition.Values ?? new List<string>();
    var joined = string.Join(", ", values);
    var multiple = values.Count > 1;
    // The operator is trimmed before matching; an unknown operator is echoed as is with the
    // values.
    var op = (condition.ConditionEquals ?? string.Empty).Trim();

    var phrase = op switch
    {
      "is equal to" or "is = to" => multiple ? "is one of: " + joined : "is " + joined,
      "does NOT equal" => multiple ? "is not any of: " + joined : "is not " + joined,
      "is > than" => "is more than " + joined,
      "is >= to" => "is " + joined + " or more",
      "is < than" => "is less than " + joined,
      "is <= to" => "is " + joined + " or less",
      "> and <" or ">= and <=" => "is between " + string.Join(" and ", values),
      _ => (op + " " + joined).Trim()
    };

    return condition.DisplayName + " " + phrase;
  }

  private static string LowerFirst(string text)
  {
    return string.IsNullOrEmpty(text) ? text : char.ToLowerInvariant(text[0]) + text.Substring(1);
  }
}
