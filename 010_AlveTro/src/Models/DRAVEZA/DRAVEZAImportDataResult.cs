/*
 * Reports the outcome of importing one file: the imported record count, any exception, the number
 * of rows in the file, and how long the import took. The stopwatch starts when the object is built
 * and stops the first time either RecordsImported or Exception is assigned. Elapsed therefore runs
 * from construction until the first outcome is recorded, and later assignments do not restart it.
 */
using System;
using System.Diagnostics;

namespace AlveTro.Models.DRAVEZA
{
	public class DRAVEZAImportDataResult
	{
		private Exception? exception;
		private int recordsImported;

		public string FileName { get; private set; }

		private Stopwatch stopwatch = new Stopwatch();

		public DRAVEZAImportDataResult(string fileName)
		{
			FileName = fileName;
			stopwatch.Start();
		}

		/// <summary>
		/// Zero imported records counts as a failure even when no exception was recorded.
		/// </summary>
		public bool Success
		{
			get { return Exception == null && RecordsImported > 0; }
		}

		public TimeSpan Elapsed
		{
			get { return stopwatch.Elapsed; }
		}

		public Exception? Exception
		{
			get { return exception; }
			set
			{
				exception = value;
				stopwatch.Stop();
			}
		}

		public int RecordsImported
		{
			get { return recordsImported; }
			set
			{
				recordsImported = value;
				stopwatch.Stop();
			}
		}

		public int RowsInFile { get; set; }
	}
}
