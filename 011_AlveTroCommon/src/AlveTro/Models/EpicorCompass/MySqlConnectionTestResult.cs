using AlveTro.Common.Models;

namespace AlveTro.Models.EpicorCompass
{
	public class MySqlConnectionTestResult
	{
		public Exception? Exception { get; set; }

		/// <summary>
		/// Success needs at least one store. A null or empty list fails even when there is no
		/// exception.
		/// </summary>
		public bool Success => StoreSkuCounts?.Count > 0 && Exception == null;

		/// <summary>
		/// A null list is treated as zero stores and zero SKUs.
		/// </summary>
		public int TotalSkuCount => StoreSkuCounts?.Sum(x => x.SkuCount) ?? 0;
		public int StoreCount => StoreSkuCounts?.Count ?? 0;
		public string? LogFileName { get; set; }

		/// <summary>
		/// A readable sentence describing a failure with a known classification.
		/// </summary>
		public string? ActionableMessage { get; set; }

		/// <summary>
		/// True when the connection succeeded without a password; <see cref="SuggestedConnectionString"/>
		/// then holds the working string.
		/// </summary>
		public bool ConnectedWithNoPassword { get; set; }

		/// <summary>The working connection string to offer when <see cref="ConnectedWithNoPassword"/> is true.</summary>
		public string? SuggestedConnectionString { get; set; }

		public string Message
		{
			get
			{
				if (Exception != null)
					return Exception.Message;

				if (TotalSkuCount > 0)
					return $"{TotalSkuCount} Total Skus Found in {StoreCount} Stores.  Exported to Log File:\n{LogFileName}";

				// No exception but SKU count is 0 — surface as an error rather than letting null leak to callers
				Exception = new Exception("No Skus Found in Any Store");
				return Exception.Message;
			}
		}

		public List<StoreSkuCount>? StoreSkuCounts { get; set; }
		public string? ServerHostname { get; set; }
		public string? ServerVersion { get; set; }
		public string? CurrentDatabase { get; set; }
	}
}
