namespace AlveTro.Training.Speech;

/// <summary>
/// Say is null when Spell is true. CanonicalLine reads "MAR=em ay ar" or "MAR:spell".
/// </summary>
public sealed record PronunciationEntry(
    string Term,
    string? Say,
    bool Spell)
{
    /// <summary>
    /// The pronunciation as one comparable line.
    /// </summary>
    public string CanonicalLine => Spell ? $"{Term}:spell" : $"{Term}={Say}";
}
