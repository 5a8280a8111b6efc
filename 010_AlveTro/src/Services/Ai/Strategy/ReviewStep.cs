using System.Collections.Generic;

namespace AlveTro.Services.Ai.Strategy;

/// <summary>
/// Stable, model-blind structural facts for ONE transform step of a pricing strategy, extracted
/// by a FIXED allowlist (never "dump every property" — pricing-strategy architecture §5).  This is
/// the ONLY content a blind model-to-model review may see; <see cref="StrategyReviewRedactor"/>
/// emits exactly these bools / enum signatures / level names and NOTHING else, so rates, bases,
/// gates, dates, audit text, product codes, labels, minimums, and raw XML cannot leak by
/// construction.  The live rule / exception XML never reaches the reviewer or this file.
/// </summary>
/// <param name="Name">The step's redactor type name only (e.g. "PriceSchedule") — no tokens/params.</param>
/// <param name="Active">The step is on (not a commented-out/disabled bucket).</param>
/// <param name="IsExceptionContainer">Holds only exceptions (never applied as a rule) — vestigial.</param>
/// <param name="HasRounding">A rounding is configured (a presence bool, never the rate).</param>
/// <param name="RoundingScheme">The rounding flavor ("retail-match" / "retail-line-match" / "round-up" / "none"); "" none.</param>
/// <param name="PricingSignature">The stable pricing-step signature; "" when the step has none.</param>
/// <param name="HierarchyLevelsUsed">The hierarchy levels the step references (level names only — the
/// CONFIGURED levels, e.g. Category/Class, never the hardcoded V5 vocabulary); empty for a flat step.</param>
/// <param name="UsesNameToken">Consumes the ProductName audit token (presence only).</param>
/// <param name="UsesPricingStrategyCode">Stamps the calculated strategy code (presence only).</param>
/// <param name="IsCostBreakOrMargin">Cost-break / fixed-margin assignment — a review-priority flag, never suppression (open question 6).</param>
/// <param name="TargetsNonVendorOnly">Scoped to anything OTHER than a vendor (e.g. customer-only).</param>
/// <param name="IsNoOp">Structurally a no-op (no signature, no rounding presence) — deterministic green fact.</param>
/// <param name="HasMissingAsset">Gate=true margin step with no percent set (latent divide-by-zero presence bool).</param>
/// <param name="IsBroadAll">All-products scope (presence only).</param>
public sealed record ReviewStep(
    string Name,
    bool Active,
    bool IsExceptionContainer,
    bool HasRounding,
    string RoundingScheme,
    string PricingSignature,
    IReadOnlyList<string> HierarchyLevelsUsed,
    bool UsesNameToken,
    bool UsesPricingStrategyCode,
    bool IsCostBreakOrMargin,
    bool TargetsNonVendorOnly,
    bool IsNoOp,
    bool HasMissingAsset,
    bool IsBroadAll);
