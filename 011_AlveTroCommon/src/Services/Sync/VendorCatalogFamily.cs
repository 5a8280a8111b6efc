namespace AlveTro.Common.Services.Sync
{
    /// <summary>
    /// The decorated-catalog families untouched uploads are published by.
    /// "None" marks a user who chose the plain pipeline.
    /// </summary>
    public enum VendorCatalogFamily
    {
        /// <summary>
        /// As the first member, None is the default value, so an unset family reads as the plain
        /// pipeline.
        /// </summary>
        None,
        Sybefen,
        TorlaTec,
        MmVendorData = Sybefen,
        TorlaTecCatalog = TorlaTec,
    }
}
