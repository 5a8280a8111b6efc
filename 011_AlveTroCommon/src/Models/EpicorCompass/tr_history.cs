/*
 * Holds counts of ins and outs for a site, location, date and hour.
 */
namespace AlveTro.Common.Models.EpicorCompass;

public partial class tr_history
{
    public string trh_site_id { get; set; } = null!;

    public string trh_location { get; set; } = null!;

    public AlveTro.Models.EpicorCompass.NullableDateTime trh_date { get; set; }

    public int trh_hour { get; set; }

    public int? trh_ins { get; set; }

    public int? trh_outs { get; set; }

    /// <summary>
    /// This is int?, not bool, so it is not limited to two states.
    /// </summary>
    public int? trh_finalized { get; set; }
}
