/*
 * Pass-or-fail outcome of a clock check; only Failed sets Reason, so a valid result keeps an empty
 * Reason.
 */
namespace AlveTro.Startup.Services;

public class ClockIntegrityResult
{
    public bool IsValid { get; private set; }
    public string Reason { get; private set; } = string.Empty;

    public static ClockIntegrityResult Valid() => new() { IsValid = true };
    public static ClockIntegrityResult Failed(string reason) => new() { IsValid = false, Reason = reason };
}
