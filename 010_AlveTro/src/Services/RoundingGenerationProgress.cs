/*
 * Carries one progress report from rounding-level generation to the caller.
 */
namespace AlveTro.Services;

public readonly record struct RoundingGenerationProgress(
    decimal Current,
    decimal Upper,
    string Message,
    bool UpdateBar);
