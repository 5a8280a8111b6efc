namespace AlveTro.Common.Rounding.Services;

using Models;

/// <summary>
/// Records one rounding step's type, its input and output, and an optional description.
/// </summary>
public record RoundingTraceStep(
    RoundingType Type,
    decimal Input,
    decimal Output,
    string? Description = null);
