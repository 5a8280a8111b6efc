using AlveTro.Common.Enums;

namespace AlveTro.Common.Helper;

/// <summary>
/// Per-step UP|DOWN counts of a strategy pass: the rows whose future price differs from
/// the current price, by direction — <c>Up</c> = FuturePrice greater than CurrentPrice,
/// <c>Down</c> = FuturePrice lower. Counts are read per PSRule and aggregated by the
/// rule-set label (<see cref="StepKey"/>).
/// </summary>
public static class StrategyChangeCounts
{
    /// <summary>
    /// The Reset Report section carrying the per-step UP|DOWN recap.
    /// </summary>
    public const string Section = "STRATEGYCHANGES";

    /// <summary>
    /// The stock suffix of MinMax rule labels.
    /// </summary>
    private const string MinMaxSuffix = "+MinMax-";

    /// <summary>
    /// Per-PSRule up/down counts over rows with a positive future price and a non-empty PSRule.
    /// </summary>
    public static string ReadSql( string mainTableName ) =>
        $"SELECT PSRule, " +
        $"SUM(CASE WHEN FuturePrice > CurrentPrice THEN 1 ELSE 0 END) AS Up, " +
        $"SUM(CASE WHEN FuturePrice < CurrentPrice THEN 1 ELSE 0 END) AS Down " +
        $"FROM [dbo].[{mainTableName?.Replace( "]", "]]" )}] WHERE ISNULL(FuturePrice, 0) > 0 AND LEN(ISNULL(PSRule, '')) > 0 GROUP BY PSRule";
    /// <summary>
    /// The rule-set label of <paramref name="psRule"/>: trailing '|' separators removed
    /// and the stock '<c>+MinMax-</c>…' suffix stripped, so the rule's rows aggregate under
    /// the label that identifies its StrategyStep type. NON-MinMax rules keep their full label.
    /// </summary>
    public static string StepKey( string psRule )
    {
        // "Rule|| " becomes "Rule"; a null rule becomes empty and is then skipped by Aggregate.
        var key = ( psRule ?? string.Empty ).Trim().TrimEnd( '|' ).TrimEnd();
        var i = key.IndexOf( MinMaxSuffix, StringComparison.OrdinalIgnoreCase );
        // Cuts at the first "+MinMax-", so "Step +MinMax-Low" and "Step +MinMax-High" both count
        // under "Step".
        return i < 0 ? key : key[..i].TrimEnd();
    }

    /// <summary>Aggregates (PSRule, Up, Down) rows by <see cref="StepKey"/>; blank/whitespace rules carry no recap and are skipped.</summary>
    public static Dictionary<string, ( int Up, int Down )> Aggregate( IEnumerable<(string PSRule, int Up, int Down)> rows )
    {
        // Labels differing only in case add into one entry.
        var totals = new Dictionary<string, ( int Up, int Down )>( StringComparer.OrdinalIgnoreCase );
        foreach( var row in rows )
        {
            var stepKey = StepKey( row.PSRule );
            if( stepKey.Length == 0 )
                continue;
            var existing = totals.GetValueOrDefault( stepKey );
            totals[stepKey] = ( existing.Up + row.Up, existing.Down + row.Down );
        }
        return totals;
    }

    /// <summary>
    /// The counts the <paramref name="type"/> step wrote, taken off the PSRule-label
    /// aggregate: CustomGroups sums every <c>CustomGroup-</c> label, SKU-level exceptions
    /// sum every <c>SkuException</c> label, and any other type takes the totals of its own
    /// <paramref name="stepKey"/> (zero when absent). Null when no labeled rows exist.
    /// </summary>
    public static (int Up, int Down)? ForStep( IReadOnlyDictionary<string, ( int Up, int Down )> totals, string stepKey, StrategyStepType type )
    {
        // No labeled rows gives null, while rows for other steps give zeros for this one.
        if( totals.Count == 0 )
            return null;
        switch( type )
        {
            case StrategyStepType.CustomGroups:
            case StrategyStepType.CustomGroup:
                return Sum( totals, static k => k.StartsWith( "CustomGroup-", StringComparison.OrdinalIgnoreCase ) );
            case StrategyStepType.SkuLevelExceptions:
            case StrategyStepType.SkuLevelException:
                return Sum( totals, static k => k.StartsWith( "SkuException", StringComparison.OrdinalIgnoreCase ) );
            default:
                return totals.TryGetValue( stepKey, out var counts ) ? counts : ( 0, 0 );
        }
    }

    private static (int Up, int Down) Sum(
        IReadOnlyDictionary<string, ( int Up, int Down )> totals, Func<string, bool> match )
    {
        var up = 0;
        var down = 0;
        foreach( var ( key, counts ) in totals )
        {
            if( !match( key ) )
                continue;
            up += counts.Up;
            down += counts.Down;
        }
        return ( up, down );
    }

    /// <summary>Formats as <c>UP|DOWN</c>.</summary>
    public static string Format( (int Up, int Down) counts ) => $"{counts.Up}|{counts.Down}";

    /// <summary>Inverse of <see cref="Format"/>; returns false on a malformed token.</summary>
    public static bool TryParse( string? value, out (int Up, int Down) counts )
    {
        counts = default;
        var parts = ( value ?? string.Empty ).Split( '|' );
        // "3|1" parses; a missing, extra or non-numeric part returns false with counts left at (0,
        // 0).
        if( parts.Length == 2 && Int32.TryParse( parts[0], out var up ) && Int32.TryParse( parts[1], out var down ) )
        {
            counts = ( up, down );
            return true;
        }
        return false;
    }
}
