/*
 * Rounds a decimal price by running a scheme's rules in a fixed order, and builds a table of price
 * bands from those results. RoundValue applies these steps in sequence: the whole-dollar skip,
 * cents (right) rounding, dollar (left) rounding, cents roll-back, then range rounding. Left
 * rounding goes through a service that the injected factory delegate builds on each call. Each
 * step takes the previous step's result and may add indicator letters to the drivers string.
 * GenerateRoundingLevelList calls RoundValue repeatedly from one cent upward and merges runs of
 * equal results into RoundingLevel bands. ApplyIncrement is a separate static step that reads only
 * the scheme's increment rules.
 */
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.Rounding;
using AlveTro.Helper;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services;

/// <summary>
/// Engine for applying rounding rules to decimal values.
/// </summary>
public class RoundingEngine
{
    /// <summary>
    /// Optional; only used to log exceptions caught while generating levels.
    /// </summary>
    private readonly ILogger? logger;
    /// <summary>
    /// Invoked once per RoundValue call with the scheme's left rules, so the left-rounding service
    /// is rebuilt on every call.
    /// </summary>
    private readonly RoundingLeftServiceFactoryDelegate roundingLeftServiceFactoryDelegate;

    public RoundingEngine(
        RoundingLeftServiceFactoryDelegate roundingLeftServiceFactoryDelegate,
        ILogger? logger = null)
    {
        this.roundingLeftServiceFactoryDelegate = roundingLeftServiceFactoryDelegate;
        this.logger = logger;
    }

    /// <summary>
    /// Rounds a value according to the specified rounding rules.
    /// </summary>
    /// <param name="valueToRound">The value to round.</param>
    /// <param name="schemeData">The rounding configuration.</param>
    /// <returns>The rounded value.</returns>
    public decimal RoundValue(decimal valueToRound, RoundingSchemeData schemeData)
    {
        // Discards the drivers string and range maximum for callers that only need the rounded
        // value.
        return RoundValue(valueToRound, schemeData, out _, out _);
    }

    /// <summary>
    /// Rounds a value according to the specified rounding rules.
    /// </summary>
    /// <param name="valueToRound">The value to round.</param>
    /// <param name="schemeData">The rounding configuration.</param>
    /// <param name="roundingDrivers">Outputs the rounding drivers used.</param>
    /// <param name="max">Outputs the maximum value for range rounding.</param>
    /// <returns>The rounded value.</returns>
    public decimal RoundValue(
        decimal valueToRound,
        RoundingSchemeData schemeData,
        out string roundingDrivers,
        out decimal max)
    {
        // Each rule below reads and overwrites roundedValue, so the order of the blocks decides
        // the result.
        var roundedValue = valueToRound;
        // Stays 0 unless the whole-dollar skip or a range rule sets it; GenerateRoundingLevelList
        // treats 0 as "no range maximum".
        max = default;
        roundingDrivers = string.Empty;

        // Check for whole dollar ignore
        if (schemeData.WholeDollarIgnore && IsWholeInteger(valueToRound))
        {
            roundingDrivers += RoundingSchemeHelper.GetIndicatorLetter(RoundingType.WholeDollarIgnored);
            max = roundedValue;
            return roundedValue;
        }

        // Apply Right Rounding (cents) first
        if (schemeData.RoundingRight.Count > 0)
        {
            // Only the first right rule whose From..To range contains the value is used, in list
            // order.
            var rightLevel = schemeData.RoundingRight
                .Where(x => x.FromValue <= roundedValue && x.ToValue >= roundedValue)
                .FirstOrDefault();

            if (rightLevel != null)
            {
                var integralPart = Math.Truncate(roundedValue);
                var fractionalPart = valueToRound - integralPart;

                // Takes the first point at or above the cents in list order, e.g. 12.37 with
                // points [0.49, 0.99] gives 12.49.
                var matchingPoints = rightLevel.Points.Where(x => x >= fractionalPart).ToList();

                if (matchingPoints.Count > 0)
                {
                    var matchingPart = matchingPoints.First();
                    roundedValue = integralPart + matchingPart;
                }
                else
                {
                    // When no point is high enough, the cents of the rule's ToValue are used
                    // instead, e.g. ToValue 19.99 turns 12.995 into 12.99.
                    var matchingPart = rightLevel.ToValue - Math.Truncate(rightLevel.ToValue);
                    roundedValue = integralPart + matchingPart;
                }

                roundingDrivers += RoundingSchemeHelper.GetIndicatorLetter(RoundingType.Normal);
            }
        }

        // Apply Left Rounding (dollars) if available
        var roundingLeftService = roundingLeftServiceFactoryDelegate.Invoke(schemeData.RoundingLeft ?? []);

        // The pattern match also covers a factory result of null, which skips left rounding.
        if (roundingLeftService is { HasRoundingLeft: true })
        {
            var detailLevel = roundingLeftService.GetMatchingDetailLevel(roundedValue);
            if (detailLevel is not null)
            {
                roundedValue = detailLevel.GetRoundedValue(roundedValue, out var levelDrivers);
                roundingDrivers += levelDrivers;
            }
        }

        // Apply Roll Back rounding
        if (schemeData.RoundingRollBack.Count > 0)
        {
            // Only the first roll-back rule is used; any others are ignored.
            var rollBackLevel = schemeData.RoundingRollBack.First();

            if (roundedValue > rollBackLevel.FromValue)
            {
                // A SetValue below 10 targets only the last cents digit; otherwise it is compared
                // against both cents digits.
                var isSingleCents = rollBackLevel.SetValue < 10;

                var remainder = roundedValue % 1;

                if (isSingleCents)
                {
                    // Example: 12.49 with SetValue 5 gives 49 % 10 = 9, and 9 > 5 removes 0.04 to
                    // make 12.45. Digits at or below SetValue are left alone.
                    var remainderCents = Math.Round(remainder * 100, 2) % 10;
                    if (remainderCents > rollBackLevel.SetValue)
                    {
                        var diff = (remainderCents - rollBackLevel.SetValue) / 100;
                        roundedValue -= diff;
                        roundingDrivers += RoundingSchemeHelper.GetIndicatorLetter(RoundingType.RollBackOneDigit);
                    }
                }
                else
                {
                    // Example: 12.99 with SetValue 95 gives 99 cents > 95, so the value becomes 12
                    // + 0.95 = 12.95.
                    var currentCents = Math.Round(remainder * 100, 2);
                    if (currentCents > rollBackLevel.SetValue)
                    {
                        var setValueDecimal = rollBackLevel.SetValue / 100;
#pragma warning disable S1244
                        var newRoundedValue = Math.Floor(roundedValue) + setValueDecimal;
                        // The driver letter is added only when the value actually changes.
                        if (newRoundedValue != roundedValue)
                        {
                            roundedValue = newRoundedValue;
                            roundingDrivers += RoundingSchemeHelper.GetIndicatorLetter(RoundingType.RollBackOneDigit);
                        }
#pragma warning restore S1244
                    }
                }
            }
        }

        // Apply Range Rounding
        if (schemeData is { RangeRoundingEnabled: true, RoundingRange.Count: > 0 })
        {
            // The first range whose bounds contain the value wins, and the value is replaced by
            // that range's first point.
            var rangeLevel = schemeData.RoundingRange
                .Where(x => x.FromValue <= roundedValue && x.ToValue >= roundedValue)
                .FirstOrDefault();

            if (rangeLevel is { Points.Count: > 0 })
            {
                var rangeValue = rangeLevel.Points.First();
                roundedValue = rangeValue;
                roundingDrivers += RoundingSchemeHelper.GetIndicatorLetter(RoundingType.Range);

                // max reports the range's upper bound so that GenerateRoundingLevelList can make
                // one band span the whole range.
                if (rangeLevel.ToValue > roundedValue)
                {
                    max = rangeLevel.ToValue;
                }
            }
        }

        return roundedValue;
    }

    /// <summary>
    /// Applies increment rounding to a value.
    /// </summary>
    public static decimal ApplyIncrement(decimal value, RoundingSchemeData schemeData)
    {
        // With no increment rules, the value is returned unchanged.
        if (schemeData.RoundingIncrement.Count == 0)
        {
            return value;
        }

        var incrementConfig = schemeData.RoundingIncrement.First().AsIncrementRoundingModel();
        // A non-positive increment, or a value at or below AboveAmount, also leaves the value
        // unchanged.
        if (incrementConfig.IncrementAmount <= 0 || value <= incrementConfig.AboveAmount)
        {
            return value;
        }

        // Method index 1 rounds down, 2 rounds up, and any other index rounds to the nearest
        // increment with midpoints away from zero.
        var roundedValue = incrementConfig.RoundingMethodIndex switch
        {
            // Round Down
            1 => PriceRounding.RoundDownToIncrement(value, incrementConfig.IncrementAmount),
            // Round Up
            2 => PriceRounding.RoundUpToIncrement(value, incrementConfig.IncrementAmount),
            _ => PriceRounding.RoundToNearestIncrement(
                value,
                incrementConfig.IncrementAmount,
                MidpointRounding.AwayFromZero)
        };

        // The offset is added after rounding, so it shifts every result by the same amount.
        return roundedValue + incrementConfig.OffsetAmount;
    }

    /// <summary>
    /// Generates rounding levels for a value range.
    /// </summary>
    /// <param name="schemeData">The rounding scheme.</param>
    /// <param name="upperLimit">The upper limit to generate up to.</param>
    /// <param name="progress">Optional progress callback.</param>
    /// <returns>List of generated rounding levels.</returns>
    public List<RoundingLevel> GenerateRoundingLevelList(
        RoundingSchemeData schemeData,
        decimal upperLimit = 1000m,
        Action<RoundingGenerationProgress>? progress = null)
    {
        var levels = new List<RoundingLevel>();
        // The walk starts at one cent and moves in cent steps, or jumps past the end of each new
        // band.
        var currentValue = 0.01m;
        decimal lastDetailInfo = 0;
        var maxLevels = upperLimit >= 10000 ? 10000 : 10000;
        int lastPercentage = 0;

        var updateCount = 0;

        // Tracks the highest ToValue of any band so far; new bands start just above it.
        var greatestMaxValue = 0m;

        while (currentValue < upperLimit && levels.Count < maxLevels)
        {
            var detailInfoResult = RoundValue(currentValue, schemeData, out var drivers, out var max);

            // Example: upperLimit 1000 and currentValue 50 gives 5%, which triggers a bar update.
            // Percentages skipped over by a jump are never reported.
            var percentage = (int)Math.Round((double)currentValue / (double)upperLimit * 100);
            if (percentage % 5 == 0 && percentage != lastPercentage)
            {
                progress?.Invoke(new RoundingGenerationProgress(
                    currentValue,
                    upperLimit,
                    $"Generating Rounding for {schemeData.SchemeName}... {percentage}%",
                    true));

                lastPercentage = percentage;
                updateCount = 0;
            }
            else if (updateCount > 500)
            {
                progress?.Invoke(new RoundingGenerationProgress(
                    currentValue,
                    upperLimit,
                    $"Calculating Rounding Points for {currentValue:C2}",
                    false));
                updateCount = 0;
            }

            updateCount++;

            try
            {
                // A repeat of the previous result with no range maximum extends the last band.
                // Because lastDetailInfo starts at 0, leading values that round to 0 create no
                // band.
                if (detailInfoResult == lastDetailInfo && max == 0)
                {
                    if (levels.Count > 0)
                    {
                        var last = levels[^1];
                        // If the band being extended held the greatest ToValue and its ToValue now
                        // drops, the maximum is rescanned across all bands.
                        var shouldRecalculateMax = last.ToValue == greatestMaxValue;
                        last.ToValue = currentValue;
                        if (currentValue >= greatestMaxValue)
                        {
                            greatestMaxValue = currentValue;
                        }
                        else if (shouldRecalculateMax)
                        {
                            // Only recalculate when we might have lowered ToValue on what was max
                            greatestMaxValue = levels.Max(x => x.ToValue);
                        }
                    }
                    currentValue += 0.01m;
                    continue;
                }

                lastDetailInfo = detailInfoResult;

                var newValue = currentValue;
                var fromValue = detailInfoResult;
                var setValue = detailInfoResult;
                var calcOne = detailInfoResult;

                decimal breakPointCalc;
                if (levels.Count > 0)
                {
                    // After the first band, a new band starts one cent above the greatest ToValue
                    // so far, which closes any gap left by earlier jumps.
                    breakPointCalc = greatestMaxValue + 0.01m;
                }
                else
                {
                    breakPointCalc = calcOne + 0.01m;
                }

                // calcOne equals detailInfoResult here, so this takes the range maximum when it is
                // higher than the rounded result.
                if (max > detailInfoResult || max > calcOne)
                {
                    calcOne = max;
                }

                // ToValue is never below the input, e.g. input 12.60 rounding down to 12.45 gives
                // a band ending at 12.60.
                if (calcOne < currentValue)
                {
                    calcOne = currentValue;
                }

                // The band's start moves back only when the computed breakpoint lies below the
                // current input and is positive.
                if (breakPointCalc < currentValue && breakPointCalc > 0)
                {
                    newValue = breakPointCalc;
                }

                var newLevel = new RoundingLevel(newValue, calcOne, setValue, null);
                if (!string.IsNullOrEmpty(drivers))
                {
                    newLevel.Drivers = drivers;
                }

                levels.Add(newLevel);

                if (newLevel.ToValue > greatestMaxValue)
                {
                    greatestMaxValue = newLevel.ToValue;
                }

                // The next input jumps to one cent past the band's end, so inputs inside the band
                // are not evaluated one by one.
                if (setValue > calcOne)
                {
                    currentValue = setValue + 0.01m;
                }
                else
                {
                    currentValue = calcOne + 0.01m;
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and the loop continues.
                this.logger?.LogError(ex, "Error generating rounding levels");
            }
        }

        return levels;
    }

    /// <summary>
    /// Checks if a decimal value is a whole number.
    /// </summary>
    private static bool IsWholeInteger(decimal input) => Math.Truncate(input) == input;
}
