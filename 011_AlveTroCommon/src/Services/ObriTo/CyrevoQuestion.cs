namespace AlveTro.Common.Services.ObriTo;

/// <summary>One question the planner could put to the buyer, and why.</summary>
/// <remarks>
/// <para>
/// A question that could not be asked is still a question — it says what it would need
/// to know.  <see cref="Blocking"/> marks where the planner is still blind.
/// </para>
/// </remarks>
public sealed record CyrevoQuestion(
    CyrevoQuestionKind Kind,
    /// <summary>The specific thing asked about — a department, a department pair, an item.</summary>
    string Subject,
    string Text,
    /// <summary>The buyer's answer options.</summary>
    IReadOnlyList<string> Choices,
    /// <summary>True when the planner is still blind on this subject.</summary>
    bool Blocking,
    /// <summary>True when a buyer answer was saved.</summary>
    bool Answered);
