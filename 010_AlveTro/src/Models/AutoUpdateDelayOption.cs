/*
 * Pairs a display label with its stored value, and both default to empty strings.
 */
namespace AlveTro.Models
{
    public class AutoUpdateDelayOption
    {
        public string Label { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
    }
}
