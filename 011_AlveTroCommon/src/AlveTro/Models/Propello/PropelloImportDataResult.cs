/*
 * Times one import from construction until Exception or RecordsImported is first assigned, then
 * reports success from those two values.
 */
using System.Diagnostics;

namespace AlveTro.Models.Propello
{
	public class PropelloImportDataResult
	{
		private Exception? exception;
		private int recordsImported;
		public string FileName { get; private set; }
		
		private readonly Stopwatch stopwatch = new();
		public PropelloImportDataResult(string fileName)
		{
			FileName = fileName;
			stopwatch.Start();
		}
		/// <summary>
		/// RowsInFile plays no part here; a run with zero imported records fails even without an
		/// exception.
		/// </summary>
		public bool Success => Exception == null && RecordsImported > 0;
		public TimeSpan Elapsed => stopwatch.Elapsed;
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
		public int RecordsImported
		{
			get => recordsImported;
			set
			{
				recordsImported = value;
				// Set the records imported and stop the stopwatch
				stopwatch.Stop();
			}
		}
		/// <summary>
		/// Setting this leaves the stopwatch running.
		/// </summary>
		public int RowsInFile { get; set; }
	}
}
