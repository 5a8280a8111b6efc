/*
 * Holds an identity int, an optional class string and two decimal? quota values for that class.
 */
namespace AlveTro.Common.Models.EpicorCompass;

public partial class ud_system_system_2019_sales_quota_dave
{
    public int IdentityColumn { get; set; }

    public string? dwcl_class { get; set; }

    public decimal? gm_quota_dave { get; set; }

    public decimal? sales_quota_dave { get; set; }
}
