using System;

namespace AlveTro.ViewModels
{
    /// <summary>
    /// Enum for specifying whether to drop or truncate a table.
    /// </summary>
    public enum DropTruncateEnum
    {
        /// <summary>
        /// Drop removes the table; Truncate keeps the table and deletes its rows.
        /// </summary>
        Drop,
        Truncate
    }
}
