/*
 * Describes one main-table field. Width, format, display texts, field name and SQL type are
 * read-only, while the field type and both user texts can be set.
 */
using AlveTro.Common.Enums;

namespace AlveTro.ViewModels
{
    /// <summary>
    /// A main-table field with its display settings.
    /// </summary>
    public interface IFieldItem
    {
        double DefaultWidth { get; }
        string DisplayFormat { get; }
        string DisplayText { get; }
        string DisplayTextShort { get; }
        string FieldName { get; }
        MainTableFieldTypeEnum MainTableFieldType { get; set; }
        SQlDataTypeEnum SqlDataType { get; }
        string UserText { get; set; }
        string UserTextShort { get; set; }
    }
}
