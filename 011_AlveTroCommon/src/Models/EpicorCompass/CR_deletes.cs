/*
 * Holds a customer and job pair, typed as in CR, with a nullable update timestamp.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass;

public class CR_deletes
{
    public string cr_customer { get; set; }
    public int cr_job_number { get; set; }
    public NullableDateTime? cr_update_datetime { get; set; }
}
