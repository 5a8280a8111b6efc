namespace AlveTro.ViewModels
{
    /// <summary>
    /// Represents the category of a database table.
    /// </summary>
    public enum TableCategory
    {
        /// <summary>
        /// Which group a database table belongs to.
        /// </summary>
        User,
        Store,
        Vendor,
        Zone
    }
}
