/*
 * Builds field details for a main-table field and view type.
 */
using AlveTro.Common.Enums;

namespace AlveTro.Helper.Views;

public delegate IViewFieldDetail ViewFieldDetailFactoryDelegate(
    MainTableFieldTypeEnum mainTableFieldType, DefaultViewTypeEnum viewType);
