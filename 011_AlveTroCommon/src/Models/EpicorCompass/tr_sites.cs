/*
 * Describes a site by id, name and store, with a ulong trs_active field.
 */
namespace AlveTro.Common.Models.EpicorCompass;

public partial class tr_sites
{
    public string trs_site_id { get; set; } = null!;

    public string trs_site_name { get; set; } = null!;

    public string trs_store { get; set; } = null!;

    public ulong trs_active { get; set; }
}
