/*
 * Backs a label printing window: it turns a list of records, or the rows a SQL filter selects,
 * into selectable print items and exposes them with counts, progress and print settings. Both
 * loaders build every item first, subscribe to its change events and only then replace Items, so a
 * failed load keeps the previous list. Each item's selection change is forwarded as a
 * SelectedCount change. Print format and price options are read from and written to application
 * settings on every access. The starting label position is chosen through one of two dialogs,
 * depending on the print format.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using DevExpress.Xpf.Grid;
using AlveTro.Common.Enums;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Services;
using AlveTro.Extensions;
using AlveTro.Helper;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;
using static LorraBex.DalrevoLabelPrinter.LabelPrintingDataSet;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using AlveTro.Common;
using AlveTro.Common.Models;

namespace AlveTro.ViewModels
{
	[POCOViewModel]
	public class LabelMasterViewModel : ViewModelBase, IDocumentContent, IDisposable
	{
		private readonly ISqlScriptService sqlScriptService;
		private readonly ILogger<LabelMasterViewModel> logger;
		private readonly ApplicationSettingsService applicationSettingsService;
		private readonly DatabaseService databaseService;
		private int progressValue;
		/// <summary>
		/// Cached cost code; empty means not loaded yet, so the CostCode getter falls back to the
		/// settings value.
		/// </summary>
		private string _CostCode = string.Empty;

		/// <summary>
		/// One-based starting position on the label sheet, set by the starting position dialogs.
		/// </summary>
		public virtual int StartColumn { get; set; } = 1;
		public virtual int StartRow { get; set; } = 1;

		public LabelMasterViewModel(
			ILogger<LabelMasterViewModel> logger,
			ApplicationSettingsService applicationSettingsService,
			DatabaseService databaseService,
			ISqlScriptService sqlScriptService,
			IGlobalFileConfigService globalFileConfigService)
		{
			this.sqlScriptService = sqlScriptService;
			StatusMessage = string.Empty;
			this.logger = logger;
			this.applicationSettingsService = applicationSettingsService;
			this.databaseService = databaseService;
		}

		public async Task InitializeAsync(List<mainTable> items, Action<object, string>? splashScreenEvent_OnSetSplashScreenState, Action<object, SetSplashScreenProgressEventArgs>? splashScreenEvent_OnSetSplashScreenProgress, CancellationToken cancellationToken = default)
		{
			// LoadSuccess is also set inside the loader; assigning the returned value here keeps
			// both in step.
			LoadSuccess = await LoadItemsAsync(items, splashScreenEvent_OnSetSplashScreenState, splashScreenEvent_OnSetSplashScreenProgress, cancellationToken);
		}

		public async Task InitializeWhereAsync(string whereSql, Action<object, object?>? splashScreenEvent_OnSetSplashScreenState, Action<object, SetSplashScreenProgressEventArgs>? splashScreenEvent_OnSetSplashScreenProgress, CancellationToken cancellationToken = default)
		{
			LoadSuccess = await LoadItemsFromWhereAsync(whereSql, splashScreenEvent_OnSetSplashScreenState, splashScreenEvent_OnSetSplashScreenProgress, cancellationToken);
		}

		#region IDocumentContent
		public IDocumentOwner? DocumentOwner { get; set; }

		public virtual string ItemCountMessage
		{
			get
			{
				if (Items != null) return $"{Items.Count} Items";
				return "Nothing to Print";
			}
		}

		public virtual ObservableCollection<PrintItem>? Items { get; set; }

		public virtual int LabelMasterIncludePrices
		{
			get
			{
				// Each read goes to the settings service with a default of 0, so the value
				// persists between sessions.
				return applicationSettingsService.GetValue(ApplicationSettingKey.LabelMasterIncludePrices, 0);
			}

			set
			{
				applicationSettingsService.SetValue(ApplicationSettingKey.LabelMasterIncludePrices, value);
				RaisePropertyChanged(nameof(LabelMasterIncludePrices));
			}
		}

		/// <summary>
		/// 0 is for bin labels, 1 is for price labels
		/// </summary>
		public virtual int LabelMasterPrintFormat
		{
			get
			{
				return applicationSettingsService.GetValue(ApplicationSettingKey.LabelMasterPrintFormat, 0);
			}
			set
			{
				applicationSettingsService.SetValue(ApplicationSettingKey.LabelMasterPrintFormat, value);
				RaisePropertyChanged(nameof(LabelMasterPrintFormat));
			}
		}

		public virtual bool LoadSuccess { get; set; } = false;

		public virtual string PrintTitle
		{
			get { return "Print Items"; }
		}

		public virtual int ProgressValue
		{
			get
			{
				return progressValue;
			}
			set
			{
				progressValue = value;
				// ProgressVisible is derived from progressValue, so both must be announced
				// together or the progress bar's visibility would go stale.
				RaisePropertiesChanged("ProgressValue", "ProgressVisible");
			}
		}

		public virtual bool ProgressVisible
		{
			get
			{
				// Zero means no load is in progress; any positive value shows the bar.
				return progressValue > 0;
			}
		}

		public virtual int SelectedCount
		{
			get
			{
				if (Items == null) return 0;
				// Counted on every read rather than cached, so it is correct whenever a change
				// notification for it is raised.
				return Items.Count(x => x.Selected);
			}
		}

		public virtual string StatusMessage { get; set; }

		public virtual object Title
		{
			get
			{
				return "Label Master";
			}
		}

		protected ICurrentWindowService CurrentWindowService
		{
			get { return this.GetService<ICurrentWindowService>(); }
		}

		protected IDialogService DialogService_LabelMasterBinLabelStartView
		{
			// The key selects the dialog service registered for the bin label start view; the
			// price label view has its own key below.
			get { return this.GetService<IDialogService>("LabelMasterBinLabelStartView"); }
		}

		protected IDialogService DialogService_LabelMasterPriceLabelStartView
		{
			get { return this.GetService<IDialogService>("LabelMasterPriceLabelStartView"); }
		}

		protected IMessageBoxService MessageBoxService
		{
			get { return this.GetService<IMessageBoxService>(); }
		}

		private string CostCode
		{
			get
			{
				// Loads lazily from the license code setting when nothing has been cached yet.
				if (string.IsNullOrEmpty(_CostCode))
				{
					_CostCode = applicationSettingsService.GetValue<string>(ApplicationSettingKey.LicenseCode, "BLACKHORSE");
				}
				return _CostCode;
			}
			set
			{
				_CostCode = value;
				RaisePropertyChanged(nameof(CostCode));
			}
		}

		/// <summary>
		/// Builds the report data table from the print items, one row per item. A row that throws
		/// while being filled is not added; the failure is recorded as "Sku: message" and all
		/// failures are shown together in one warning box. A null list yields an empty table.
		/// </summary>
		public static ReportOCLineItemDataTable ItemsAsReportOCDataTable(ObservableCollection<PrintItem>? Items)
		{
			ReportOCLineItemDataTable dataTable = new();
			List<string> failedItems = new();
			if (Items != null)
			{
				foreach (PrintItem item in Items)
				{
					try
					{
						DataRow newRow = dataTable.NewRow();
						newRow["filekey"] = item.filekey.ToString();
						newRow["itemnumber"] = item.Sku;
						// Takes the text before the first space of the current local date and time
						// string, which is the date part.
						newRow["arinvoicedate"] = DateTime.Now.ToString().Split(' ')[0];
						// Leading zeros are removed from the cost code, so "0042" prints as "42".
						newRow["CostCode"] = item.CostCode.TrimStart('0');
						newRow["shippedproductcode"] = item.shippedproductcode;
						newRow["Description"] = item.Description ?? "No Description";
						newRow["itemnumber"] = item.Sku;
						newRow["DRAVEZA_Mult3"] = item.DRAVEZA_Mult3;
						newRow["DRAVEZA_Mult2"] = item.DRAVEZA_Mult2;
						newRow["DRAVEZA_Mult1"] = item.DRAVEZA_Mult1;
						newRow["LabelPrice"] = item.LabelPrice;
						newRow["DRAVEZAMargin"] = item.DRAVEZAMargin;
						newRow["MMMargin"] = item.MMMargin;
						dataTable.Rows.Add(newRow);
					}
					catch (Exception ex)
					{
						failedItems.Add($"{item.Sku}: {ex.Message}");
					}
				}
				if (failedItems.Count > 0)
				{
					MessageBox.Show($"{failedItems.Count} item(s) could not be added to the label report:\n{string.Join("\n", failedItems)}", "Label Master", MessageBoxButton.OK, MessageBoxImage.Warning);
				}
			}
			return dataTable;
		}

		public void Close()
		{
			CurrentWindowService.Close();
		}

		public void Dispose()
		{
			// Unsubscribing lets the items stop referencing this view model through the handler
			// before the list is cleared.
			if (Items != null)
			{
				foreach (PrintItem item in Items)
				{
					item.PropertyChanged -= Pi_PropertyChanged;
				}
				Items.Clear();
			}
			GC.SuppressFinalize(this);
		}

		public void MouseUpChanged()
		{
			RaisePropertyChanged(nameof(SelectedCount));
		}

		public void OnClose(CancelEventArgs e)
		{
		}

		public void OnDestroy()
		{
		}

		public void SelectAll(GridControl grid)
		{
			if (Items == null) return;
			// Only unselected items are changed, so items that are already selected raise no
			// change of their own.
			foreach (PrintItem item in Items.Where(x => x.Selected == false))
			{
				item.Selected = true;
			}
			// Raised once after the loop so bound count displays refresh.
			RaisePropertyChanged(nameof(SelectedCount));
		}

		public void SelectNone(GridControl grid)
		{
			if (Items == null) return;
			foreach (PrintItem item in Items.Where(x => x.Selected == true))
			{
				item.Selected = false;
			}
			RaisePropertyChanged(nameof(SelectedCount));
		}

		public void SetBinLabelStartingPosition()
		{
			var viewModel = LabelMasterBinLabelStartViewModel.Create();
			IEnumerable<UICommand> commands = new List<UICommand>()
				{
					new UICommand()
					{
						Id = MessageBoxResult.Cancel,
						Caption = "Cancel",
						IsCancel = true,
						IsDefault = false,
					},
					new UICommand()
					{
						Caption = "Set",
						IsCancel = false,
						IsDefault = true,
						Command = new DelegateCommand<CancelEventArgs>(
								x => { }, x => true)
					}
				};
			// The dialog returns the command that closed it; only the second command, "Set",
			// applies the new position.
			var result = DialogService_LabelMasterBinLabelStartView.ShowDialog(commands, "Set Starting Bin Label", viewModel);

			if (result == commands.ElementAt(1))
			{
				// Adds one to the dialog's values, so a dialog value of 0 gives StartRow 1.
				StartRow = viewModel.StartRow + 1;
				StartColumn = viewModel.StartColumn + 1;
			}
		}

		public void SetPriceLabelStartingPosition()
		{
			var viewModel = LabelMasterPriceLabelStartViewModel.Create();
			IEnumerable<UICommand> commands = new List<UICommand>()
				{
					new UICommand()
					{
						Id = MessageBoxResult.Cancel,
						Caption = "Cancel",
						IsCancel = true,
						IsDefault = false,
					},
					new UICommand()
					{
						Caption = "Set",
						IsCancel = false,
						IsDefault = true,
						Command = new DelegateCommand<CancelEventArgs>(
								x => { }, x => true)
					}
				};
			var result = DialogService_LabelMasterPriceLabelStartView.ShowDialog(commands, "Set Starting Price Label Row", viewModel);

			// Price labels pick a row only; the column is always reset to 1.
			if (result == commands.ElementAt(1))
			{
				StartRow = viewModel.StartRow + 1;
				StartColumn = 1;
			}
		}

		public void SetStartingPosition()
		{
			// Format 0 means bin labels; any other value uses the price label dialog.
			if (LabelMasterPrintFormat == 0)
			{
				SetBinLabelStartingPosition();
				return;
			}
			SetPriceLabelStartingPosition();
		}
		#endregion IDocumentContent

		#region private helper functions

		/// <summary>
		/// Loads an entire list of existing Items
		/// </summary>
		/// <param name="items"></param>
		/// <param name="splashScreenEvent_OnSetSplashScreenState"></param>
		/// <param name="splashScreenEvent_OnSetSplashScreenProgress"></param>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		private async Task<bool> LoadItemsAsync(List<mainTable>? items, Action<object, string>? splashScreenEvent_OnSetSplashScreenState, Action<object, SetSplashScreenProgressEventArgs>? splashScreenEvent_OnSetSplashScreenProgress, CancellationToken cancellationToken = default)
		{
			// Reset first so a failure part way through reports false and leaves the old Items in
			// place.
			LoadSuccess = false;
			var printItems = new List<PrintItem>();

			try
			{
				CostCode = await applicationSettingsService.GetValueAsync(ApplicationSettingKey.LicenseCode, "BLACKHORSE");

				// Starts at 1 and is raised before each item, so it passes 100 on the 100th item.
				// After reporting it is reset to 1, so progress is reported, and cancellation
				// checked, once every 100 items.
				int progressUpdateCount = 1;
				foreach (mainTable item in items)
				{
					progressUpdateCount = progressUpdateCount + 1;
					if (progressUpdateCount > 100)
					{
						// IndexOf searches the list, so it gives the position of the first equal
						// item.
						splashScreenEvent_OnSetSplashScreenState?.Invoke(this, $"Loading LabelMaster Item {items.IndexOf(item) + 1} of {items.Count}");
						splashScreenEvent_OnSetSplashScreenProgress?.Invoke(this, new SetSplashScreenProgressEventArgs(items.IndexOf(item) + 1, items.Count));
						progressUpdateCount = 1;
						cancellationToken.ThrowIfCancellationRequested();
					}
					PrintItem printItem = DI.Get<PrintItem>();
					// Items are set up one at a time and awaited; the current count is passed as
					// the new item's zero-based position.
					await printItem.InitilizeAsync(item, CostCode, printItems.Count);
					printItem.PropertyChanged += Pi_PropertyChanged;
					printItems.Add(printItem);
				}

				// The collection is replaced only after every item is built, so bindings see one
				// change.
				Items = new ObservableCollection<PrintItem>(printItems);

				LoadSuccess = true;
			}
			catch (Exception ex)
			{
				// Any failure, including cancellation, is logged and leaves LoadSuccess false.
				logger.LogError(ex, ex.Message);
			}
			return LoadSuccess;
		}

		/// <summary>
		/// This call directly from a where statement
		/// </summary>
		/// <param name="whereSql"></param>
		/// <param name="splashScreenEvent_OnSetSplashScreenState"></param>
		/// <param name="splashScreenEvent_OnSetSplashScreenProgress"></param>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		private async Task<bool> LoadItemsFromWhereAsync(string whereSql, Action<object, object?>? splashScreenEvent_OnSetSplashScreenState, Action<object, SetSplashScreenProgressEventArgs>? splashScreenEvent_OnSetSplashScreenProgress, CancellationToken cancellationToken = default)
		{
			// Same reset and replace pattern as LoadItemsAsync, but the rows come from a SQL
			// script instead of a passed-in list.
			LoadSuccess = false;
			var printItems = new List<PrintItem>();

			try
			{
				CostCode = await applicationSettingsService.GetValueAsync(ApplicationSettingKey.LicenseCode, "BLACKHORSE");

				int progressUpdateCount = 1;
				// Adds the keyword only when the text contains none anywhere, in any case: "Sku =
				// 'A1'" becomes "WHERE Sku = 'A1'".
				if (!whereSql.Contains("WHERE", StringComparison.OrdinalIgnoreCase))
				{
					whereSql = $"WHERE {whereSql}";
				}
				// Each variable replaces its placeholder text in the loaded script; the filter
				// takes the place of the commented marker.
				var scriptVariables = new List<ScriptVariable>()
				{
					new ScriptVariable(){Variable="{mainTable}", Value="mainTable"},
					new ScriptVariable(){Variable="--{WhereSql}", Value=whereSql},
				};

				var sql = await sqlScriptService.LoadScriptAsync("LabelMasterLoadLabelData", "", scriptVariables);
				// A null query result is treated as no rows, which gives an empty Items collection
				// and a successful load.
				var details = await databaseService.QueryAsync<LabelDetail>(sql) ?? [];
				foreach (LabelDetail detail in details)
				{
					progressUpdateCount = progressUpdateCount + 1;
					if (progressUpdateCount > 100)
					{
						splashScreenEvent_OnSetSplashScreenState?.Invoke(this, $"Updating Cost Codes for Item {details.IndexOf(detail) + 1} of {details.Count}");
						splashScreenEvent_OnSetSplashScreenProgress?.Invoke(this, new SetSplashScreenProgressEventArgs(details.IndexOf(detail) + 1, details.Count));
						progressUpdateCount = 1;
						cancellationToken.ThrowIfCancellationRequested();
					}
					// The cost code is worked out from the row's cost and the license cost code
					// before the item is built, so the item is initialised with it already filled
					// in.
					detail.CostCode = PrintItem.GetCostCode(detail.Cost, CostCode);

					PrintItem printItem = DI.Get<PrintItem>();
					printItem.InitiliazeFromLabelDetail(detail);
					printItem.PropertyChanged += Pi_PropertyChanged;
					printItems.Add(printItem);
				}
				Items = new ObservableCollection<PrintItem>(printItems);
				LoadSuccess = true;
			}
			catch (Exception)
			{
			}
			return LoadSuccess;
		}

		private void Pi_PropertyChanged(object? sender, PropertyChangedEventArgs e)
		{
			// Only selection changes affect SelectedCount; all other item property changes are
			// ignored.
			if (e.PropertyName == nameof(PrintItem.Selected))
			{
				RaisePropertyChanged(nameof(SelectedCount));
			}
		}
		#endregion private helper functions
	}
}
