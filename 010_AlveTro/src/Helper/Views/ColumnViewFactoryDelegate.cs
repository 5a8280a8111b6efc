/*
 * Creates a column view for the given default view type.
 */
using AlveTro.Common.Enums;

namespace AlveTro.Helper.Views;

public delegate IColumnView ColumnViewFactoryDelegate(DefaultViewTypeEnum viewType);
