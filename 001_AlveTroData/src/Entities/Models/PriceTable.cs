/*
 * Store, SKU, change date and price; an unset ChangeDate reads as DateOnly.MinValue.
 */
using System;

namespace AlveTro.Data.Entities.Models;

public class PriceTable
{
    public string StoreNumber { get; set; }

    public string Sku { get; set; }

    public DateOnly ChangeDate { get; set; }

    public decimal? CurrentPrice { get; set; }
}
