/*
 * Describes how one main-table field is shown: default visibility, position and width, display
 * format and texts, plus its SQL data type and name.
 */
using AlveTro.Common.Enums;

namespace AlveTro.Helper.Views;

public interface IViewFieldDetail
{
    bool DefaultVisible { get; }
    int DefaultVisibleIndex { get; }
    double DefaultWidth { get; }
    string DisplayFormat { get; }
    string DisplayText { get; }
    string DisplayTextShort { get; }
    SQlDataTypeEnum FieldDataType { get; }

    int FieldMaximumLength { get; set; }
    string FieldName { get; }
    MainTableFieldTypeEnum MainTableFieldType { get; set; }
}
