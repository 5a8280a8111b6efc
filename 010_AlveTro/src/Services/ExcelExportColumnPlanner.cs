using System;
using System.Collections.Generic;
using System.Linq;

namespace AlveTro.Services
{
    /// <summary>
    /// Planning step for the Excel grid export. It works out the worksheet's
    /// column layout from the grid's column descriptors before anything is written.
    /// The Future Price cell-source column (<see cref="Mi9FuturePriceCellField"/>)
    /// is replaced by a column bound to the direct field (<see cref="FuturePriceField"/>).
    /// It is dropped when a visible direct column is already exported.
    /// </summary>
    public static class ExcelExportColumnPlanner
    {
        /// <summary>
        /// The Future Price cell-source field.
        /// </summary>
        public const string Mi9FuturePriceCellField = "Static1ViewModel";

        /// <summary>
        /// The direct Future Price field that the cell-source column is exported as.
        /// </summary>
        public const string FuturePriceField = "FuturePrice";

        /// <summary>
        /// Export header for the Future Price cell when the source column has no header.
        /// </summary>
        public const string Mi9FuturePriceCellHeader = "Future Price";

        /// <summary>
        /// Plans the final worksheet layout from the grid's regular column descriptors.
        /// </summary>
        public static IReadOnlyList<PlannedExportColumn> Plan(IEnumerable<ExportGridColumn> columns)
        {
            // Columns that share a FieldName: the first one wins.
            List<ExportGridColumn> described = columns
                .Where(c => !string.IsNullOrEmpty(c.FieldName))
                .GroupBy(c => c.FieldName, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();

            // Only a visible direct FuturePrice column counts; a hidden one still lets the
            // cell-source column be exported under the FuturePrice field.
            bool hasDirectFutureField = described.Any(c => c.Visible && IsField(c, FuturePriceField));

            List<PlannedExportColumn
            > planned = new List<PlannedExportColumn>();
            // Hidden columns are skipped, and output order follows VisibleIndex, not the order the
            // descriptors arrived in.
            foreach (ExportGridColumn d in described.Where(c => c.Visible).OrderBy(c => c.VisibleIndex))
            {
                if (IsField(d, Mi9FuturePriceCellField))
                {
                    // Without this check the sheet would get two columns bound to FuturePrice.
                    if (!hasDirectFutureField)
                    {
                        string header = d.Header?.ToString();
                        // An empty header falls back to the fixed label, so the sheet never gets a
                        // blank title for this column.
                        header = header != null && header.Length > 0 ? header : Mi9FuturePriceCellHeader;
                        planned.Add(new PlannedExportColumn(FuturePriceField, header!));
                    }
                    // else: the direct FuturePrice column is already exported, so the
                    // source column is dropped.
                }
                else
                {
                    // The field name is used as the header only when Header is null; an empty
                    // header string is kept as it is.
                    planned.Add(new PlannedExportColumn(d.FieldName!, d.Header?.ToString() ?? d.FieldName!));
                }
            }
            return planned;
        }

        /// <summary>
        /// Descriptors with a null or empty FieldName were filtered out in Plan, so FieldName is
        /// never null here.
        /// </summary>
        private static bool IsField(ExportGridColumn column, string fieldName) => column.FieldName.Equals(fieldName, StringComparison.OrdinalIgnoreCase);
    }
}
