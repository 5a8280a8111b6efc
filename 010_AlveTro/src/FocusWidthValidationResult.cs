using System.Collections.Generic;

namespace AlveTro;

/// <summary>
/// Output of validating (brand, model, rim, focuswidth) against the curated lookup.
/// </summary>
public sealed class FocusWidthValidationResult
{
    /// <summary>
    /// Membership is checked by decimal value, so 2.5 and 2.50 count as the same width and
    /// duplicate entries collapse.
    /// </summary>
    private readonly HashSet<System.Decimal> _valid;

    /// <summary>Available focus-width values for the (brand, model, rim) tuple, sorted ascending.</summary>
    public decimal[] AvailableWidths { get; }

    /// <summary>Min and max of the available widths (0 when none). Used by the UI label.</summary>
    public decimal MinWidth => AvailableWidths.Length > 0 ? AvailableWidths[0] : 0m;
    /// <summary>
    /// The last element is read as the maximum, so Min and Max are right only when the array
    /// arrives already sorted ascending.
    /// </summary>
    public decimal MaxWidth => AvailableWidths.Length > 0 ? AvailableWidths[AvailableWidths.Length - 1] : 0m;

    /// <summary>
    /// True when a width is available AND the proposed width is a member of the available set.
    /// The caller decides what to do when this is false (revert vs. flag).
    /// </summary>
    public bool IsValid { get; }

    /// <summary>True when the EF returned no rows for this (brand, model, rim) — distinct from width-not-in-set.</summary>
    public bool IsEmpty { get; }

    public FocusWidthValidationResult(decimal[] availableWidths)
    {
        AvailableWidths = availableWidths;
        // A null array throws here; pass an empty array when the lookup finds no rows.
        _valid = new HashSet<System.Decimal>(availableWidths);
        // Validate uses this flag, so an empty lookup rejects every width.
        IsEmpty = availableWidths.Length == 0;
    }

    /// <summary>
    /// Check whether a proposed focus-width is valid for this lookup result.
    /// Empty set → false (and IsEmpty is true so the caller can message about unknown brand/model).
    /// Non-empty + width missing → false (and IsEmpty stays false so the caller can message about width-not-in-range).
    /// </summary>
    public bool Validate(decimal width) => !IsEmpty && _valid.Contains(width);
}
