/*
 * Reads and writes an add/subtract adjustment code such as "ADDDOLL5". The sign comes from the
 * leading ADD or SUB. The unit comes from a four-letter code found anywhere in the text. The
 * amount is everything after the first seven characters. ToString writes the code back behind an
 * "ACTIONADDSUBTRACT~" prefix, so only the part after "~" parses back through the constructor.
 * FriendlyString and DisplayUnit give readable forms such as "Add 5 Cents".
 */
using AlveTro.Common;
using AlveTro.Common.Enums;
using Newtonsoft.Json;
using System.Text;

namespace AlveTro.Helper.StrategySelections;

public class StrategyPlusOrMinus
{
    public StrategyPlusOrMinus(string action)
    {
        AddSubtractUnitType = GetStrategyAddSubtractUnitType(action);
        // Matching is case-sensitive. Text starting with neither ADD nor SUB leaves
        // PlusOrMinusEnum at its default.
        if (action.StartsWith("ADD"))
            PlusOrMinusEnum = StrategyPlusOrMinusEnum.Plus;
        else if (action.StartsWith("SUB"))
            PlusOrMinusEnum = StrategyPlusOrMinusEnum.Minus;

        switch (AddSubtractUnitType)
        {
            default:
                break;
            case StrategyAddSubtractUnitType.None:
                PlusOrMinusUnits = decimal.Zero; break;
            case StrategyAddSubtractUnitType.Dollar:
                // Three sign letters plus four unit letters make seven, so "ADDDOLL5" yields "5"
                // and "SUBPERC10" yields "10". Unit text shorter than seven characters makes
                // Substring throw. An unparsable amount leaves the units at 0.
                decimal.TryParse(action.Substring(7), out var pdollar);
                PlusOrMinusUnits = pdollar;
                break;
            case StrategyAddSubtractUnitType.Cent:
                decimal.TryParse(action.Substring(7), out var pcent);
                PlusOrMinusUnits = pcent;
                break;
            case StrategyAddSubtractUnitType.Percent:
                decimal.TryParse(action.Substring(7), out var ppercent);
                PlusOrMinusUnits = ppercent;
                break;
            case StrategyAddSubtractUnitType.RoundingPoint:
                decimal.TryParse(action.Substring(7), out var ppoint);
                PlusOrMinusUnits = ppoint;
                break;
        }
    }

    public StrategyAddSubtractUnitType AddSubtractUnitType { get; set; }

    [JsonIgnore]
    public string DisplayUnit
    {
        get
        {
            switch (AddSubtractUnitType)
            {
                case StrategyAddSubtractUnitType.None:
                    return "0";
                case StrategyAddSubtractUnitType.Dollar:
                    // "c2" is the current culture's currency format with two decimals.
                    return PlusOrMinusUnits.ToString("c2");
                case StrategyAddSubtractUnitType.Cent:
                    var bcent = PlusOrMinusUnits == 1 ? "Cent" : "Cents";
                    // Exactly 1 gives the singular, so 1 shows "1 Cent" and 5 shows "5 Cents".
                    return $"{PlusOrMinusUnits:n0} {bcent}";
                case StrategyAddSubtractUnitType.Percent:
                    // "p2" multiplies by 100, so a stored 0.05 shows as 5.00 with the culture's
                    // percent sign, and a stored 5 shows as 500.00.
                    return PlusOrMinusUnits.ToString("p2");
                case StrategyAddSubtractUnitType.RoundingPoint:
                    var bpoint = PlusOrMinusUnits == 1 ? "Point" : "Points";
                    return $"{PlusOrMinusUnits:n0} Rounding {bpoint}";
                default:
                    return "0";
            }
        }
    }

    [JsonIgnore]
    public bool Pluralize
    {
        get
        {
            // True only for Dollar or Cent amounts whose magnitude exceeds 1. For example, 2 or
            // -1.5 dollars give true, while exactly 1 gives false.
            if (PlusOrMinusUnits > 1 || PlusOrMinusUnits < -1)
            {
                switch (AddSubtractUnitType)
                {
                    case StrategyAddSubtractUnitType.None:
                    case StrategyAddSubtractUnitType.Percent:
                    case StrategyAddSubtractUnitType.RoundingPoint:
                        return false;
                    case StrategyAddSubtractUnitType.Dollar:
                    case StrategyAddSubtractUnitType.Cent:
                        return true;
                }
            }

            return false;
        }
    }

    public StrategyPlusOrMinusEnum PlusOrMinusEnum { get; set; }
    public decimal PlusOrMinusUnits { get; set; }

    public static StrategyAddSubtractUnitType GetStrategyAddSubtractUnitType(string action)
    {
        // The first matching code wins, checked in the order PERC, DOLL, CENT, POIN; text with
        // none of them maps to None.
        if (action.Contains("PERC"))
            return StrategyAddSubtractUnitType.Percent;
        else if (action.Contains("DOLL"))
            return StrategyAddSubtractUnitType.Dollar;
        else if (action.Contains("CENT"))
            return StrategyAddSubtractUnitType.Cent;
        else if (action.Contains("POIN"))
            return StrategyAddSubtractUnitType.RoundingPoint;
        else
            return StrategyAddSubtractUnitType.None;
    }

    /// <summary>
    /// Maps each unit to the same four-letter code that GetStrategyAddSubtractUnitType searches
    /// for; None maps to an empty string.
    /// </summary>
    public static string StrategyAddSubtractUnitTypeString(StrategyAddSubtractUnitType unit)
    {
        switch (unit)
        {
            case StrategyAddSubtractUnitType.None:
                return string.Empty;
            case StrategyAddSubtractUnitType.Dollar:
                return "DOLL";
            case StrategyAddSubtractUnitType.Cent:
                return "CENT";
            case StrategyAddSubtractUnitType.Percent:
                return "PERC";
            case StrategyAddSubtractUnitType.RoundingPoint:
                return "POIN";
            default:
                return string.Empty;
        }
    }

    public string FriendlyString()
    {
        StringBuilder description = new StringBuilder();

        // A None unit gives an empty string. Any sign other than Plus is worded as "Subtract", so
        // Minus with Percent 0.1 gives "Subtract 10.00" plus a percent sign.
        if (AddSubtractUnitType != StrategyAddSubtractUnitType.None)
        {
            if (PlusOrMinusEnum == StrategyPlusOrMinusEnum.Plus)
                description.Append("Add ");
            else
                description.Append("Subtract ");

            description.Append(DisplayUnit);
        }

        return description.ToString();
    }

    public override string ToString()
    {
        string action = string.Empty;

        if (AddSubtractUnitType != StrategyAddSubtractUnitType.None)
        {
            var sign = "ADD";
            if (PlusOrMinusEnum != StrategyPlusOrMinusEnum.Plus)
                sign = "SUB";

            // For example, Minus, Percent and 2.5 give "ACTIONADDSUBTRACT~SUBPERC2.5". The amount
            // uses the current culture's decimal format.
            action = $"ACTIONADDSUBTRACT~{sign}{StrategyAddSubtractUnitTypeString(AddSubtractUnitType)}{PlusOrMinusUnits}";
        }

        return action;
    }
}
