using AlveTro.Common.Services.ObriTo;

namespace AlveTro.Services.ObriTo;

/// <summary>
/// Names the strategy and rules that a chosen assessment level deploys.
/// </summary>
public static class ObriToStrategy
{
    public static string DisplayName(ObriToProgramLevel level) =>
        ObriToStrategyNames.ProgramLevel(ToCandidate(level), null);

    /// <summary>
    /// The sales level slot each program level deploys into.
    /// </summary>
    public static string LevelColumn(ObriToProgramLevel level) => level switch
    {
        ObriToProgramLevel.Level1 => "LEVEL1",
        ObriToProgramLevel.Level15 => "LEVEL2",
        ObriToProgramLevel.Level2 => "LEVEL4",
        _ => throw new ArgumentOutOfRangeException(nameof(level))
    };

    public static string RuleText(ObriToProgramLevel level) =>
        ObriToAssessmentRuleText.Base(ToCandidate(level), false, false, null, null);

    /// <summary>
    /// This mapping must gain a case whenever a program level is added, or DisplayName and RuleText
    /// will throw for it.
    /// </summary>
    public static CyrevoCandidate ToCandidate(ObriToProgramLevel level) => level switch
    {
        ObriToProgramLevel.Level1 => CyrevoCandidate.Level1,
        ObriToProgramLevel.Level15 => CyrevoCandidate.Level15,
        ObriToProgramLevel.Level2 => CyrevoCandidate.Level2,
        _ => throw new ArgumentOutOfRangeException(nameof(level))
    };
}
