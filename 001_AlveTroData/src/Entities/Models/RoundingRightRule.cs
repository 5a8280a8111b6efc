/*
 * Holds a value range under a rounding scheme with its allowed decimal values, which start as an
 * empty list so values can be added without a null check.
 */
using System.Collections.Generic;

namespace AlveTro.Data.Entities.Models;

public class RoundingRightRule
{
    public int RoundingRightRuleId { get; set; }

    public int RoundingSchemeId { get; set; }

    public RoundingScheme RoundingScheme { get; set; }

    public decimal FromValue { get; set; }

    public decimal ToValue { get; set; }

    public ICollection<RoundingRightValue> AllowedValues { get; set; } = new List<RoundingRightValue>();
}
