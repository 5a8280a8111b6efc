namespace AlveTro.Common.Services.ObriTo;

/// <summary>
/// What it means to answer each assessment question — pricing lever choices and ways back from a
/// decision. Shared by the interactive TUI and the API decide endpoints so the two cannot
/// interpret a question differently; callers handle their own extras (the TUI's question jumps)
/// and navigation around this.
/// </summary>
public static class ObriToAssessmentAnswers
{
    /// <summary>The "not sure" answer choice.</summary>
    public const string NotSure = "Not sure";

    /// <summary>Apply one answer to the options: pricing levers, or the department step's
    /// confirmed/declined sets. Yes confirms the department; any other answer declines it.</summary>
    /// <param name="profile">Merchandiser-saved vocabulary (close-call choices → slots).</param>
    public static CyrevoOptions Apply(CyrevoOptions options, CyrevoQuestion question, string choice, StoreAssessmentProfile? profile = null) => question.Kind switch
    {
        CyrevoQuestionKind.CloseCall => options with
        {
            ProgramLevel = (profile ?? StoreAssessmentProfile.ObriTo).Levels
                .FirstOrDefault(l => l.Slot != CyrevoCandidate.DravezaSuggestedRetail && l.Name == choice)?.Slot,
        },
        CyrevoQuestionKind.MarginDrops => choice == "Margin must not drop"
            ? options with { MarginMustNotDrop = true, AcceptMarginDrop = false }
            : options with { AcceptMarginDrop = true },
        CyrevoQuestionKind.DepartmentStep => WithDepartment(options, question.Subject, choice),
        CyrevoQuestionKind.SensitiveDecreases => choice == "Keep current prices"
            ? options with { LeaveSensitiveAtCurrent = true, AcceptSensitiveDecreases = false }
            : options with { AcceptSensitiveDecreases = true },
        CyrevoQuestionKind.PackSize => options with { PackSizeReviewed = true },
        _ => options,
    };

    /// <summary>
    /// Builds new confirmed and declined sets rather than mutating the ones on the incoming
    /// options, so the record passed in keeps its original sets.
    /// </summary>
    private static CyrevoOptions WithDepartment(CyrevoOptions options, string subject, string choice)
    {
        // Case-insensitive, so a subject differing only in letter case counts as the same
        // department.
        var confirmed = new HashSet<string>(options.ConfirmedDepartmentSteps, StringComparer.OrdinalIgnoreCase);
        var declined = new HashSet<string>(options.DeclinedDepartmentSteps, StringComparer.OrdinalIgnoreCase);
        // Only the exact, case-sensitive "Yes" confirms; any other text, including "Not sure",
        // declines.
        if (choice == "Yes")
        {
            // Adding to one set and removing from the other keeps a department in at most one of
            // them, so answering again flips the earlier decision.
            confirmed.Add(subject);
            declined.Remove(subject);
        }
        else
        {
            declined.Add(subject);
            confirmed.Remove(subject);
        }
        // The returned sets use case-insensitive comparison even if the incoming ones did not.
        return options with { ConfirmedDepartmentSteps = confirmed, DeclinedDepartmentSteps = declined };
    }
}
