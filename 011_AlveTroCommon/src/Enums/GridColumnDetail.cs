namespace AlveTro.Common.Enums
{
    /// <summary>
    /// Whether a field of a given MainTableFieldTypeEnum type can be bound to a grid column; currently
    /// every type can.
    /// </summary>
    public static class GridColumnDetail
    {
        /// <summary>
        /// Returns true for every value, including values not defined in the enum.
        /// </summary>
        public static bool IsBoundColumn(MainTableFieldTypeEnum mainTableFieldType)
        {
            return true;
        }
    }
}
