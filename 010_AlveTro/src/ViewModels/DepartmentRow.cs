using AlveTro.Common.Services.ObriTo;

namespace AlveTro.ViewModels;

/// <summary>One required department with the lowest change level that would clear it, and how
/// many changes each level would make there.</summary>
public sealed record DepartmentRow(
    string Dept,
    string Description,
    int VendorItems,
    bool Eligible,
    string FewestChanges,
    string OwnStep,
    int ChangesLevel15,
    int ChangesLevel1,
    int ChangesLevel2,
    int ChangesSuggestedRetail,
    string Reason)
{
    /// <summary>
    /// The four change counts index PriceChanges by candidate, so each of those keys must be
    /// present in the dictionary. OwnStep stays empty when the department has no StepLevel of its
    /// own.
    /// </summary>
    public static DepartmentRow From(CyrevoDepartment d, StoreAssessmentProfile? profile = null) => new(
        d.Dept, d.Description, d.VendorItems, d.Eligible,
        CyrevoCandidates.DisplayName(d.BestLevel, profile),
        d.StepLevel is { } own ? CyrevoCandidates.DisplayName(own, profile) : string.Empty,
        d.PriceChanges[CyrevoCandidate.PlusFifteen], d.PriceChanges[CyrevoCandidate.One],
        d.PriceChanges[CyrevoCandidate.Two], d.PriceChanges[CyrevoCandidate.SuggestedRetail],
        d.Reason);
}
