/*
 * Holds one sort slot: a field name, empty by default, and a direction, ascending by default.
 */
using System;

namespace AlveTro.ViewModels
{
    public class SortField
    {

        public AscendingDescending SortDirection { get; set; } = AscendingDescending.Ascending;


        public string FieldName { get; set; } = String.Empty;

        public enum AscendingDescending
        {
            Ascending,
            Descending
        };

    };
}
