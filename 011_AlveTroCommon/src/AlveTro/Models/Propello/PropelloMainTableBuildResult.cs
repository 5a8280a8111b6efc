using AlveTro.Common.Enums;
using System.Diagnostics;

namespace AlveTro.Models.Propello
{
	/// <summary>
	/// The stopwatch stops only on CompletedProcessing or when an exception is set. Setting the
	/// count properties never stops it.
	/// </summary>
	public class PropelloMainTableBuildResult
	{
		public string StoreNumber { get; private set; }
		public string MainTableName { get; private set; }
		
		private Exception? exception;
		private readonly Stopwatch stopwatch = new();
		public PropelloMainTableBuildResult(string storeNumber, string mainTableName)
		{
			StoreNumber = storeNumber;
			MainTableName = mainTableName;
			stopwatch.Start();
		}
		public int RecordsImportedToMainTable { get; set; }
		public int ZonePricingRecordsUpdated { get; set; }
		public int RecordsUpdatedFromCatalog { get; set; }
		public Exception? Exception
		{
			get => exception;
			set
			{
				exception = value;
				// Set the exception and stop the stopwatch
				stopwatch.Stop();
			}
		}
		/// <summary>
		/// VelleRex builds must also update zone pricing to succeed. Catalog updates are never
		/// required for success.
		/// </summary>
		public bool Success(VendorTypeEnum vendorType)
		{
			if (vendorType == VendorTypeEnum.VelleRex)
				return Exception == null && 
							RecordsImportedToMainTable > 0 && 
							ZonePricingRecordsUpdated > 0;

			return Exception == null && RecordsImportedToMainTable > 0;
		}
		
		public void CompletedProcessing()
		{
			stopwatch.Stop();
		}
	}
}
