using AlveTro.Common.Enums;

namespace AlveTro.ViewModels
{
    /// <summary>
    /// Factory delegate for creating instances of <see cref="IFieldItem"/>.
    /// </summary>
    /// <remarks>
    /// This delegate is typically used with dependency injection containers or other
    /// abstraction layers to decouple the creation of <see cref="IFieldItem"/> objects
    /// from their concrete implementations. It allows for flexibility in how these
    /// objects are instantiated, adhering to the principle of dependency inversion.
    /// </remarks>
    public delegate IFieldItem FieldItemFactoryDelegate(
                                                MainTableFieldTypeEnum mainTableFieldType,
                                                string userText, string userTextShort
                                                );
}
