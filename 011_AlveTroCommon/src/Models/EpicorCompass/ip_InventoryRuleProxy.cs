/*
 * Links an original SKU and store to a proxy SKU and store under an InventoryRuleID.
 */
namespace AlveTro.Common.Models.EpicorCompass;

public partial class ip_InventoryRuleProxy
{
    public int InventoryRuleID { get; set; }

    public string OriginalSku { get; set; } = null!;

    public string ProxySku { get; set; } = null!;

    public string OriginalSkuStore { get; set; } = null!;

    public string ProxySkuStore { get; set; } = null!;
}
