namespace AlveTro.DataImport.DataMappings.Compiled
{
    /// <summary>
    /// The layouts compiled here share the base of the GarteLor layouts' converters, so an empty
    /// cell reaches their converters too.
    /// </summary>
    public abstract class ConverterBase : GarteLor.ConverterBase
    {
    }
}
