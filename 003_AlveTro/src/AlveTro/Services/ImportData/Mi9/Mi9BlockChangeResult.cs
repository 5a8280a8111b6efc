namespace AlveTro.Services.ImportData.Mi9
{
	/// <summary>
	/// Holds one SKU's blocked value from Mi9 beside the value held in AlveTro, both kept as
	/// strings.
	/// </summary>
	public class Mi9BlockChangeResult
	{
		public string Mi9Sku { get; set; }
		public string Mi9Blocked { get; set; }
		public string AlveTroBlocked { get; set; }
	}
}
