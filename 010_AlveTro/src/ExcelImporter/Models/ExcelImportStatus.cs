/*
 * Supplies the models for import logging and per-file results. A LogItem is a header holding an
 * observable list of timestamped LogItemDetail entries, and both are built through
 * ViewModelSource.Create. ExcelFileMapProcessingResult and MapMatchModel are plain holders that
 * pair an Excel file name with its log, map match or exception.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.POCO;
using AlveTro.ClassLibraries.ExcelImporter.ViewModels;
using System.Collections.ObjectModel;
using System.Text;

namespace ExcelImporter.Models
{
	public class LogItem : ViewModelBase
	{
		protected LogItem(string header)
		{
			HeaderText = header;
		}
		public virtual ObservableCollection<LogItemDetail> LogItemDetails { get; set; } = [];
		public virtual string HeaderText { get; set; }
		public static LogItem Create(string headerText)
		{
			return ViewModelSource.Create(() => new LogItem(headerText));
		}
		/// <summary>
		/// Add a log item detail entry to this log header
		/// </summary>
		public void AddLogItemDetail(string message)
		{
			// Null or empty messages are dropped. HeaderText is raised as well so that a bound
			// header refreshes alongside the list.
			if (!string.IsNullOrEmpty(message))
			{
				var indItem = LogItemDetail.Create(message);
				LogItemDetails.Add(indItem);
				RaisePropertiesChanged(nameof(LogItemDetails), nameof(HeaderText));
			}
		}
	}
	public class LogItemDetail : ViewModelBase
	{
		protected LogItemDetail(string message)
		{
			Message = message;
			// The time is captured once at creation as a short local time string.
			Time = DateTime.Now.ToShortTimeString();
		}
		public virtual string Message { get; set; }
		public virtual string Time { get; set; }
		public static LogItemDetail Create(string message)
		{
			return ViewModelSource.Create(() => new LogItemDetail(message));
		}
	}
	public class ExcelFileMapProcessingResult
	{
		public StringBuilder Log { get; set; } = new StringBuilder();
		public string MatchingLogFileName { get; set; } = string.Empty;
		public ExcelFileMapProcessingResult(string excelFileName)
		{
			ExcelFileName = excelFileName;
		}
		public string ExcelFileName { get; set; }
		public Exception? Exception { get; set; }
	}
	public class MapMatchModel
	{
		public string MatchingMapFileName { get; set; } = string.Empty;
		public MapMatchModel(string excelFileName)
		{
			ExcelFileName = excelFileName;
		}
		public string ExcelFileName { get; set; }
		public ExcelImportMapMainViewModel? ExcelImportMapViewModel { get; set; }
		public Exception? Exception { get; set; }
		/// <summary>
		/// Derived only from MapFileCount, not from MatchingMapFileName.
		/// </summary>
		public bool HasMapFiles => MapFileCount > 0;
		public int MapFileCount { get; set; }
	}
}
