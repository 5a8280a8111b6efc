using DevExpress.Xpf.Grid;

namespace AlveTro.Helper;

/// <summary>
/// Defines methods for accessing property values of the currently edited row with the NewItemRow visibility mode.
/// </summary>
public interface INewItemRowPropertyProvider
{
    /// <summary>
    /// Returns the value of the currently edited property.
    /// </summary>
    /// <param name="fieldName">A System.String value specifying the name of the property whose value to return.</param>
    /// <returns>A System.Object value that is the value of the specified property for the currently edited row.</returns>
    object GetPropertyValue(string fieldName);

    /// <summary>
    /// Specifies the value of the currently edited property.
    /// </summary>
    /// <param name="fieldName">A System.String value specifying the name of the property whose value to set.</param>
    /// <param name="value">A System.Object value that is the value to set for the currently edited row property.</param>
    void SetPropertyValue(string fieldName, object value);
}
