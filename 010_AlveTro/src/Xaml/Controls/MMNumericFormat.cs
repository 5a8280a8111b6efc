using DevExpress.Xpf.Core.Native;

namespace AlveTro.Xaml.Controls
{
    public enum MMNumericFormat
    {
        /// <summary>
        /// Inherit from the enclosing MMDockerNumericFormatContext; fall back to Currency.
        /// </summary>
        Inherit,
        /// <summary>
        /// Number, Currency and Percent are the fixed formats; Inherit looks outward first.
        /// </summary>
        Number,
        Currency,
        Percent
    }
}
