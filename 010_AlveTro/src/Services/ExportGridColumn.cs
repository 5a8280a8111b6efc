/*
 * Carries one grid column's field name, header object, visibility flag and visible position as an
 * immutable value.
 */
using DevExpress.Xpf.Grid;

namespace AlveTro.Services;

public sealed record ExportGridColumn(string FieldName, object Header, bool Visible, int VisibleIndex);
