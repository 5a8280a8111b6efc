/*
 * Contract holding a list of detail levels and returning the one matching a value, or null.
 */
namespace AlveTro.Helper;

public interface IRoundingLeftService
{
    IRoundLeftDetailLevelService? GetMatchingDetailLevel(decimal roundedValue);

    bool HasRoundingLeft { get; }

    List<IRoundLeftDetailLevelService?> RoundLeftHelperDetailLevels { get; set; }
}
