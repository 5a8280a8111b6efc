/*
 * Carries an ACTION value and the number of records a merge affected.
 */
namespace AlveTro.Models.EpicorCompass
{
	public class MergeResult
	{
		public string? ACTION { get; set; }
        public int RecordsAffected { get; set; }
    }
}
