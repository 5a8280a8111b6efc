using System;
using System.Collections.Generic;
using AlveTro.Data.Entities.Models;

/// <summary>
/// Entity class for the RoundingScheme table. 
/// Defines a pricing rounding strategy with various rules and settings.
/// </summary>
public class RoundingScheme
{
    public int RoundingSchemeId { get; set; }

    public string? SchemeName { get; set; }

    public bool KnownRoundingScheme { get; set; }

    public bool StaticScheme { get; set; }

    /// <summary>
    /// Nullable, so a scheme may have no retail ceiling.
    /// </summary>
    public decimal? MaximumRetail { get; set; }

    /// <summary>
    /// Both timestamps default to local time when the object is constructed, not when it is saved.
    /// </summary>
    public DateTime CreateDate { get; set; } = DateTime.Now;

    public DateTime LastUpdate { get; set; } = DateTime.Now;

    public bool RollbackDigitEnabled { get; set; }

    public bool RangeRoundingEnabled { get; set; }

    public bool RoundEveryEnabled { get; set; }

    public int IntegerRoundingSelectedIndex { get; set; }

    /// <summary>
    /// Collections start empty rather than null, so callers can add rules to a new scheme without a
    /// null check.
    /// </summary>
    public ICollection<RoundingRightRule> RightRules { get; set; } = new List<RoundingRightRule>();

    public ICollection<RoundingLeftRule> LeftRules { get; set; } = new List<RoundingLeftRule>();

    public ICollection<RoundingIncrementRule> IncrementRules { get; set; } = new List<RoundingIncrementRule>();

    public ICollection<RoundingRangeRule> RangeRules { get; set; } = new List<RoundingRangeRule>();

    public ICollection<RoundingRollbackRule> RollbackRules { get; set; } = new List<RoundingRollbackRule>();

    public ICollection<RoundingIgnoreWholeDollarRule> IgnoreWholeDollarRules { get; set; } = new List<RoundingIgnoreWholeDollarRule>();

    public ICollection<RoundingPoint> RoundingPoints { get; set; } = new List<RoundingPoint>();
}
