namespace GarteLor
{
    /// <summary>
    /// The base of the layouts' converters. The layouts' converters are written to be handed an
    /// empty cell and say what it gives (an empty store "0", an empty amount 0), while the served
    /// FileHelpers skips a converter for an empty cell unless the converter asks for it; every
    /// converter of a layout asks here.
    /// </summary>
    public abstract class ConverterBase : FileHelpers.ConverterBase
    {
        protected override bool CustomNullHandling => true;
    }
}
