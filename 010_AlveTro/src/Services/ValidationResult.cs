/*
 * Collects the outcome of three separate checks plus any issue messages found.
 */
namespace AlveTro.Services;

public class ValidationResult
{
    public bool HasValidDetails { get; set; }
    public bool HasValidConfiguration { get; set; }
    public bool HasValidDataIntegrity { get; set; }
    /// <summary>
    /// True only when all three checks pass; NeedsUpdate is simply its inverse.
    /// </summary>
    public bool IsValid => HasValidDetails && HasValidConfiguration && HasValidDataIntegrity;
    public bool NeedsUpdate => !IsValid;
    public List<string> Issues { get; set; } = new();
}
