using System.Reflection;
using AlveTro.Common.Rounding.Models;
using AlveTro.Common.Rounding.Services;
using AlveTro.Data.Entities.Models;
using Microsoft.Extensions.Logging.Abstractions;

namespace AlveTro.Common.Tests;

public class RoundingSchemeTests
{
    /// <summary>
    /// The run order comes from the service, not from this array: left is listed before right here,
    /// yet right runs first.
    /// </summary>
    private static readonly IRoundingStep[] AllSteps =
    {
        new IgnoreWholeDollarStep(), new RoundingIncrementStep(), new RoundingRangeStep(),
        new RoundingRollbackStep(), new LeftRoundingStep(), new RightRoundingStep(),
    };

    private static RoundingServiceFuture ServiceWith(RoundingScheme? scheme)
    {
        var service = new RoundingServiceFuture(NullLogger<RoundingServiceFuture>.Instance, null!, AllSteps, null!);
        // The active scheme is a private field set by reflection; renaming _activeScheme makes
        // GetField return null and every test in this class throw.
        typeof(RoundingServiceFuture).GetField("_activeScheme", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(service, scheme);
        return service;
    }

    [Fact]
    public void Scheme_runs_right_then_left_rounding_and_traces_each_change()
    {
        var scheme = new RoundingScheme { SchemeName = "Test" };
        scheme.RightRules.Add(new RoundingRightRule
        {
            FromValue = 0.01m, ToValue = 99.99m,
            AllowedValues = { new RoundingRightValue { AllowedValue = 0.49m }, new RoundingRightValue { AllowedValue = 0.99m } },
        });
        scheme.LeftRules.Add(new RoundingLeftRule
        {
            FromValue = 10m, ToValue = 99.99m,
            AllowedEndings = { new RoundingLeftValue { AllowedEnding = 5 }, new RoundingLeftValue { AllowedEnding = 9 } },
        });

        Assert.True(ServiceWith(scheme).TryApplyRounding(12.30m, out var rounded, out var next, out var trace));

        // 12.30 -> cents up to .49 -> last whole digit 2 up to 5.
        Assert.Equal(15.49m, rounded);
        // next is one cent above the result: 15.49 gives 15.50.
        Assert.Equal(15.50m, next);
        // There is one trace entry per step that changed the price, listed in run order.
        Assert.Equal(new[] { RoundingType.RightType, RoundingType.LeftType }, trace.Select(t => t.Type));
    }

    [Fact]
    public void Without_an_active_scheme_the_price_is_left_alone()
    {
        // With no scheme the call returns false and passes the price through, and next is still
        // one cent up.
        Assert.False(ServiceWith(null).TryApplyRounding(3.33m, out var rounded, out var next, out _));
        Assert.Equal(3.33m, rounded);
        Assert.Equal(3.34m, next);
    }

    [Theory]
    [InlineData(0, 7.25)] // nearest
    [InlineData(1, 7.25)] // down
    [InlineData(2, 7.50)] // up
    public void Increment_step_snaps_to_the_selected_direction(int index, decimal expected)
    {
        // Index 0 is nearest, 1 is down and 2 is up; 7.30 lies between 7.25 and 7.50 and is nearer
        // to 7.25.
        var scheme = new RoundingScheme { IntegerRoundingSelectedIndex = index };
        scheme.IncrementRules.Add(new RoundingIncrementRule { FromValue = 0m, ToValue = 100m, Increment = 0.25m });

        Assert.Equal(expected, new RoundingIncrementStep().Apply(7.30m, scheme, out _));
    }

    [Fact]
    public void Rollback_step_replaces_the_ending_and_skips_a_whole_cycle()
    {
        var scheme = new RoundingScheme { RollbackDigitEnabled = true };
        scheme.RollbackRules.Add(new RoundingRollbackRule { FromValue = 5m, ToValue = 99999.99m, RollbackValue = 0.95m });
        var step = new RoundingRollbackStep();

        // The ending is replaced by .95, so 12.37 becomes 12.95, and next skips a whole dollar to
        // 13.95 rather than one cent.
        Assert.Equal(12.95m, step.Apply(12.37m, scheme, out var next));
        Assert.Equal(13.95m, next);
        // Below the rule's lower bound nothing changes.
        Assert.Equal(4.10m, step.Apply(4.10m, scheme, out _));
        // The rule stays in place but the switch is off, so the price is unchanged.
        scheme.RollbackDigitEnabled = false;
        Assert.Equal(12.37m, step.Apply(12.37m, scheme, out _));
    }

    [Fact]
    public void Range_step_gives_the_target_retail_for_a_cost_in_range()
    {
        var scheme = new RoundingScheme();
        scheme.RangeRules.Add(new RoundingRangeRule { FromCost = 1m, ToCost = 1.99m, TargetRetail = 2.49m });
        var step = new RoundingRangeStep();

        // The range applies to cost: 1.50 falls in 1.00 to 1.99 and gives 2.49, with next 2.50;
        // 3.10 is outside and passes through.
        Assert.Equal(2.49m, step.Apply(1.50m, scheme, out var next));
        Assert.Equal(2.50m, next);
        Assert.Equal(3.10m, step.Apply(3.10m, scheme, out _));
    }

    [Fact]
    public void Left_step_leaves_a_price_past_every_ending_even_when_zero_is_allowed()
    {
        var scheme = new RoundingScheme();
        scheme.LeftRules.Add(new RoundingLeftRule
        {
            FromValue = 10m, ToValue = 99.99m,
            AllowedEndings = { new RoundingLeftValue { AllowedEnding = 0 }, new RoundingLeftValue { AllowedEnding = 5 } },
        });

        // Last whole digit 7 is past 0 and 5, so 17.30 must not drop to 10.30.
        Assert.Equal(17.30m, new LeftRoundingStep().Apply(17.30m, scheme, out var next));
        // With the price unchanged, next stays one cent above it.
        Assert.Equal(17.31m, next);
    }

    [Fact]
    public void Ignore_whole_dollar_step_keeps_a_whole_dollar_price()
    {
        var scheme = new RoundingScheme();
        scheme.IgnoreWholeDollarRules.Add(new RoundingIgnoreWholeDollarRule { FromValue = 1m, ToValue = 10m });

        // 5.00 falls inside the 1 to 10 rule and keeps its whole-dollar price; next is 5.01.
        Assert.Equal(5.00m, new IgnoreWholeDollarStep().Apply(5.00m, scheme, out var next));
        Assert.Equal(5.01m, next);
    }
}
