/*
 * Pairs a rounding scheme name with a flag saying whether it is a known scheme.
 */
namespace AlveTro.ViewModels
{
    public class RoundingSchemeListItem
    {
        public bool KnownRoundingScheme { get; set; }

        public string SchemeName { get; set; } = string.Empty;
    }
}
