/*
 * Turns a CyrevoObjective into bindable row data: a display name, an explanation whose
 * competitiveness text pulls awareness codes from a store profile, and a rank that reports changes
 * through PropertyChanged. Small immutable records hold other choice and table rows.
 */
using System.ComponentModel;
using System.Linq;
using AlveTro.Common.Services.ObriTo;

namespace AlveTro.ViewModels;

public sealed class ObjectiveRow : INotifyPropertyChanged
{
    /// <summary>
    /// May be null; the explanation then falls back to StoreAssessmentProfile.ObriTo.
    /// </summary>
    private StoreAssessmentProfile? assessmentProfile;

    public ObjectiveRow(CyrevoObjective objective, StoreAssessmentProfile? profile = null)
    {
        assessmentProfile = profile;
        Objective = objective;
    }

    public CyrevoObjective Objective { get; }

    public string Name => Objective switch
    {
        CyrevoObjective.MinimizePriceChanges => "Minimize price changes",
        CyrevoObjective.ProtectMargin => "Protect margin",
        CyrevoObjective.StayCompetitive => "Stay competitive on price-sensitive items",
        CyrevoObjective.ImproveGrossProfit => "Improve gross profit",
        _ => Objective.ToString()
    };

    public string Explanation => Objective switch
    {
        CyrevoObjective.MinimizePriceChanges => "Prefer plans that change the fewest price tags.",
        CyrevoObjective.ProtectMargin => "Prefer plans whose future sitting margin is at least the current sitting margin.",
        CyrevoObjective.StayCompetitive =>
            "Prefer plans that raise the fewest price-sensitive and high-awareness ("
            + string.Join(" and ", (assessmentProfile ?? StoreAssessmentProfile.ObriTo).Codes(CyrevoAwarenessGroup.PriceSensitive).Concat((assessmentProfile ?? StoreAssessmentProfile.ObriTo).Codes(CyrevoAwarenessGroup.HighAwareness)))
            + ") items.",
        CyrevoObjective.ImproveGrossProfit => "Prefer plans that earn the most gross profit dollars.",
        _ => string.Empty
    };

    public int Rank
    {
        // A stored 0 means unset, so the default is the enum value plus one, e.g. underlying value
        // 2 gives rank 3; assigning 0 restores that default.
        get => rank != 0 ? rank : (int)Objective + 1;
        // Raises PropertyChanged on every assignment, even when the value is unchanged.
        set { rank = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Rank))); }
    }

    private int rank;

    public event PropertyChangedEventHandler? PropertyChanged;
}

public sealed record ProgramLevelChoice(CyrevoCandidate? Level, string Name);

public sealed record RoundingChoice(string Scheme, string Name);

public sealed record LabelValueRow(string Item, string Value);

public sealed record StepRow(int Order, string Step, string Kind, string Departments, string RuleText);
