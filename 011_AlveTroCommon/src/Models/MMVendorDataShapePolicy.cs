using AlveTro.Common.Enums;

namespace AlveTro.Common.Models
{
    /// <summary>
    /// Pure import-shaping decision for a vendor's data.
    /// </summary>
    public sealed record MMVendorDataShapeDecision(MMVendorDataViewOptions? Shape, string? Notice, string? Refusal)
    {
        /// <summary>
        /// True when the import must stop. Shape is null in that case.
        /// </summary>
        public bool IsRefused
        {
            get { return Refusal != null; }
        }
    }

    /// <summary>
    /// Decides how vendor data is shaped for import, with no side effects.
    /// </summary>
    public static class MMVendorDataShapePolicy
    {
        public const string CrossReferenceMissingRefusal = "ObriTo store: Do it Best's ObriTo SKU matching (TVDravezaSkuXref) has not synced yet. Run File > Sync Vendor Data, then build again.";

        public const string ObriToLevelsKeptNotice = "ObriTo levels could not be recalculated this time; the previous levels were kept. Run Update Vendor Data again later.";

        public const string ObriToLevelsMissingNotice = "ObriTo levels could not be calculated; Do it Best levels are used until the next Update Vendor Data.";

        public static MMVendorDataShapeDecision Resolve(MMVendorDataViewOptions options, bool hasObriToPricingRules, bool hasCrossReference)
        {
            var shape = options;
            string? notice = null;

            // Level fallback runs first, so the notice survives even if the import is then
            // refused.
            if (shape.UsesObriToLevels && !hasObriToPricingRules)
            {
                // Without ObriTo pricing rules, fall back to Do it Best levels.
                shape = shape with { PriceLevelModel = PriceLevelModelEnum.TorlaTec };
                notice = "ObriTo levels not synced yet - using Do it Best levels";
            }

            // A ObriTo catalog cannot be imported without the cross-reference.
            if (shape.IsObriToCatalog && !hasCrossReference)
            {
                return new MMVendorDataShapeDecision(null, notice, CrossReferenceMissingRefusal);
            }

            // A transitioned ObriTo store without the cross-reference still imports, reading
            // only Do it Best SKUs.
            if (shape.Vendor == VendorTypeEnum.ObriTo && shape.Transitioned && !hasCrossReference)
            {
                shape = shape with { CrossReferenceAvailable = false };
                // Keeps an earlier levels notice; only one notice is reported.
                notice ??= "ObriTo SKU matching not synced yet - reading Do it Best SKUs only";
            }

            return new MMVendorDataShapeDecision(shape, notice, null);
        }

        /// <summary>
        /// A ObriTo recalculation failed. When previous levels exist, keep reading them;
        /// otherwise fall back to Do it Best levels for this import.
        /// </summary>
        public static MMVendorDataShapeDecision AfterObriToLevelsFailure(MMVendorDataViewOptions shape, bool previousLevelsExist)
        {
            // With no previous levels, switch to Do it Best levels for this import only.
            if (!previousLevelsExist)
            {
                return new MMVendorDataShapeDecision(
                    shape with { PriceLevelModel = PriceLevelModelEnum.TorlaTec },
                    ObriToLevelsMissingNotice,
                    null);
            }

            return new MMVendorDataShapeDecision(shape, ObriToLevelsKeptNotice, null);
        }
    }
}
