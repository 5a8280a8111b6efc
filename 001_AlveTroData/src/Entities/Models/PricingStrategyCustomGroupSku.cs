/*
 * Holds one SKU entry in a custom group, tied to it by group id and reference, with a description,
 * an active flag and dates.
 */
using System;

namespace AlveTro.Data.Entities.Models;

public class PricingStrategyCustomGroupSku
{
    public int PricingStrategyCustomGroupSkuId { get; set; }

    public int PricingStrategyCustomGroupId { get; set; }

    public string Sku { get; set; }

    public string Description { get; set; }

    /// <summary>
    /// IsActive and DeleteDate are set separately, so a row can be active and still carry a delete
    /// date.
    /// </summary>
    public bool IsActive { get; set; }

    public DateTime Created { get; set; }

    public DateTime? Updated { get; set; }

    public DateTime? LastExecution { get; set; }

    public DateTime? DeleteDate { get; set; }

    public virtual PricingStrategyCustomGroup PricingStrategyCustomGroup { get; set; }
}
