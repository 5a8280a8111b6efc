/*
 * Times one export run: the stopwatch starts in the constructor and stops on the first assignment
 * of Exception or RecordsExported. Later assignments do not restart it, so Elapsed ends at the
 * first recorded outcome.
 */
using System.Diagnostics;

namespace AlveTro.Models.Propello
{
	public class PropelloExportResult
	{
		private Exception? exception;
		private int recordsExported;
		
		public string FileName { get; }
		public PropelloExportType PropelloExportType { get; }

		private readonly Stopwatch stopwatch = new();

		public PropelloExportResult(string fileName, PropelloExportType propelloExportType)
		{
			PropelloExportType = propelloExportType;
			FileName = fileName;
			stopwatch.Start();
		}
		/// <summary>
		/// All three must hold: no exception, records exported, and a nonzero main-table count.
		/// </summary>
		public bool Success => Exception == null && RecordsExported > 0 && MainTableRecordCount > 0;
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
		public int RecordsExported
		{
			get => recordsExported;
			set
			{
				recordsExported = value;
				// Set the records exported and stop the stopwatch
				stopwatch.Stop();
			}
		}
		/// <summary>
		/// Setting this count leaves the stopwatch running.
		/// </summary>
		public int MainTableRecordCount { get; set; }
	}
}
