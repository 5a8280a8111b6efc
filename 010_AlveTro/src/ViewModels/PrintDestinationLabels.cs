using AlveTro.Common.Enums;

namespace AlveTro.ViewModels;

/// <summary>
/// Labels for the custom print destination, which read "Propello Price Review"
/// when Propello Price Review API access is allowed.
/// </summary>
public static class PrintDestinationLabels
{
    public const string PropelloPriceReview = "Propello Price Review";

    /// <summary>
    /// True when Custom Destinations are selected and the user has Propello Price Review API access.
    /// </summary>
    public static bool UsesPropelloPriceReview(PointOfSaleSystemTypeEnum pos, bool propelloApiAllowed) =>
        pos == PointOfSaleSystemTypeEnum.Custom && propelloApiAllowed;

    /// <summary>
    /// Text describing the custom destination.
    /// </summary>
    public static string CustomDestinationText(
        PointOfSaleSystemTypeEnum pos, bool propelloApiAllowed)
    {
        // Mi9Branch is checked first and wins regardless of API access.
        if (pos == PointOfSaleSystemTypeEnum.Mi9Branch)
            return "Mi9 Branch Files[xlsx]";

        if (UsesPropelloPriceReview(pos, propelloApiAllowed))
            return PropelloPriceReview;

        return "Custom Text File";
    }

    /// <summary>
    /// User-visible button label for the custom destination.
    /// </summary>
    public static string CustomButtonText(
        PointOfSaleSystemTypeEnum pos, bool propelloApiAllowed) =>
        UsesPropelloPriceReview(pos, propelloApiAllowed)
            ? "Send to Propello Price Review"
            : "Send to Custom Text File";
}
