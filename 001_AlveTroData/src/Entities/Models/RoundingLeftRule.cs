/*
 * Holds a value range under a rounding scheme with its allowed integer endings, which start as an
 * empty list so endings can be added without a null check.
 */
using System.Collections.Generic;

namespace AlveTro.Data.Entities.Models;

public class RoundingLeftRule
{
    public int RoundingLeftRuleId { get; set; }

    public int RoundingSchemeId { get; set; }

    public decimal FromValue { get; set; }

    public decimal ToValue { get; set; }

    public RoundingScheme RoundingScheme { get; set; }

    public ICollection<RoundingLeftValue> AllowedEndings { get; set; } = new List<RoundingLeftValue>();
}
