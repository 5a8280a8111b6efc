/*
 * Holds an identity int and an optional class string, and no quota value is declared here.
 */
namespace AlveTro.Common.Models.EpicorCompass;

public partial class ud_system_system_2019_margin_quota_dave
{
    public int IdentityColumn { get; set; }

    public string? dwcl_class { get; set; }
}
