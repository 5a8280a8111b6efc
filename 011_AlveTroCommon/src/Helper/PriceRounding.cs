namespace AlveTro.Common.Helper;

/// <summary>
/// Canonical monetary rounding to a fixed step (e.g. $0.01) in decimal arithmetic.
/// Use this instead of Math.Round(double) for all price / cost / margin work: binary
/// double rounding is how 0.09999999999999999 survives where decimal rounding yields 0.1.
/// </summary>
public static class PriceRounding
{
    /// <summary>Round <paramref name="value"/> to a multiple of <paramref name="increment"/>.</summary>
    /// <remarks>
    /// The default <see cref="MidpointRounding.AwayFromZero"/> rounds exact-tie midpoints away
    /// from zero: e.g. 3.455 → 3.46, 3.465 → 3.47. Callers with banker's-rounding semantics pass
    /// the midpoint explicitly.
    /// </remarks>
    public static decimal RoundToIncrement(
        decimal value,
        decimal increment,
        RoundingIncementStrategy strategy,
        MidpointRounding midpoint = MidpointRounding.AwayFromZero)
    {
        // A zero or negative step would divide by zero or flip the direction, so it is rejected.
        if (increment <= 0m)
            throw new ArgumentOutOfRangeException(nameof(increment), "Increment must be > 0.");

        // For example 3.455 / 0.01 gives 345.5 steps, which rounds to 346 and then back to 3.46.
        decimal steps = value / increment;
        // Up and Down mean ceiling and floor, so for negative values Up moves toward zero.
        decimal rounded = strategy switch
        {
            RoundingIncementStrategy.Up => Math.Ceiling(steps),
            RoundingIncementStrategy.Down => Math.Floor(steps),
            RoundingIncementStrategy.Closest => decimal.Round(steps, 0, midpoint),
            _ => throw new ArgumentOutOfRangeException(nameof(strategy)),
        };

        // Decimal multiplication keeps the scale of the step, so a 0.05 step always gives an exact
        // multiple such as 3.45.
        return rounded * increment;
    }

    public static decimal RoundUpToIncrement(decimal value, decimal increment) =>
        RoundToIncrement(value, increment, RoundingIncementStrategy.Up);

    public static decimal RoundDownToIncrement(decimal value, decimal increment) =>
        RoundToIncrement(value, increment, RoundingIncementStrategy.Down);

    public static decimal RoundToNearestIncrement(
        decimal value,
        decimal increment,
        MidpointRounding midpoint = MidpointRounding.AwayFromZero) =>
        RoundToIncrement(value, increment, RoundingIncementStrategy.Closest, midpoint);
}
