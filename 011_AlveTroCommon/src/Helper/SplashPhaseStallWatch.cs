namespace AlveTro.Common.Helper;

/// <summary>
/// Stall detector for the splash window: fires once the splash's current phase text
/// has stayed unchanged for a given number of consecutive ticks.
/// <para>
/// The full phase string is compared (ordinal), so any change of it — including a
/// different statement within the same method — resets the counter.
/// </para>
/// </summary>
public sealed class SplashPhaseStallWatch
{
    private readonly int stallTicks;
    private int unchangedTicks;
    /// <summary>
    /// Starts empty, so a null or empty phase on the first tick counts as unchanged rather than as
    /// a change.
    /// </summary>
    private string lastSeenPhase = string.Empty;

    /// <param name="stallTicks">
    /// How many <i>consecutive</i> <see cref="Tick"/> calls the phase must stay unchanged
    /// before the watchdog fires. Must be at least one.
    /// </param>
    public SplashPhaseStallWatch( int stallTicks )
    {
        ArgumentOutOfRangeException.ThrowIfLessThan( stallTicks, 1 );
        this.stallTicks = stallTicks;
    }

    /// <summary>Ticks observed with no phase change since the last reset.</summary>
    public int UnchangedTicks => unchangedTicks;

    /// <summary>Clears the stall counter, remembering <paramref name="currentPhase"/> as the new watchpoint.</summary>
    public void Reset( string? currentPhase )
    {
        lastSeenPhase = currentPhase ?? string.Empty;
        unchangedTicks = 0;
    }

    /// <summary>
    /// Called once per tick with the current phase text. If <paramref name="currentPhase"/>
    /// differs from the prior tick the counter resets; otherwise the unchanged-tick count
    /// increments. A <c>null</c> value is treated the same as empty.
    /// </summary>
    /// <returns>
    /// <see langword="true"/> once the unchanged tick count has reached <c>stallTicks</c>;
    /// it stays true until the phase changes or <see cref="Reset"/> is called.
    /// </returns>
    public bool Tick( string? currentPhase )
    {
        var phase = currentPhase ?? string.Empty;
        if( !string.Equals( lastSeenPhase, phase, StringComparison.Ordinal ) )
        {
            // A change only restarts the count; the tick that brings the new phase is not counted,
            // so firing takes stallTicks further identical ticks.
            Reset( phase );
            return false;
        }
        unchangedTicks++;
        // With stallTicks 3 and phase A on every tick, after the first change: ticks return false,
        // false, true, and true again on each later tick.
        return unchangedTicks >= stallTicks;
    }
}
