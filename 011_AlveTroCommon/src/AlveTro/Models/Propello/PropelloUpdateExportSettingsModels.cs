namespace AlveTro.Models.Propello
{
    /// <summary>
    /// Types of price updates supported by Propello
    /// </summary>
    public enum PriceUpdateMethodType
    {
        /// <summary>
        /// Set the price to a specific value
        /// </summary>
        SetPrice,

        /// <summary>
        /// Calculate price from cost and desired gross profit margin
        /// </summary>
        CalculateFromCostAndDesiredGP,

        /// <summary>
        /// Increase price by a percentage amount
        /// </summary>
        IncreaseByPercent,

        /// <summary>
        /// Decrease price by a percentage amount
        /// </summary>
        DecreaseByPercent,

        /// <summary>
        /// Increase price by a fixed amount
        /// </summary>
        IncreaseByAmount,

        /// <summary>
        /// Decrease price by a fixed amount
        /// </summary>
        DecreaseByAmount

    }

    /// <summary>
    /// Determines whether PropelloPriceChangeExport or PropelloAlternatePriceExport will be created
    /// </summary>
    public enum PropelloExportType
    {
        /// <summary>
        /// PriceChange - updates price for the default assortment
        /// </summary>
        PriceChange,

        /// <summary>
        /// DefinePromotionalPrice - creates specified number of alternate pricing types
        /// </summary>
        AlternatePrices,
        AlternateRetailPrices,
        Default,
        PriceChangeRecordsOnly,
        PriceChanges,

    }
}
