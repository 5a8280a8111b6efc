/*
 * Lists the saved selections of the active strategy for a picker and tracks which one is chosen.
 * If an active strategy name is set, the constructor loads that strategy's STRATEGIES config rows,
 * drops the reserved keys and numbers the rest. SetInitialSavedSelectionNameAsync then preselects
 * an entry by name. The refresh-on-load flag is read from and written to application settings
 * directly.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Enums;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels;

[POCOViewModel]
public class LoadSavedSelectionViewModel : ViewModelBase
{
	private readonly ApplicationSettingsService applicationSettingsService;

	private SavedSelectionViewModel selectedStrategyItem;

	public virtual string StrategyName { get; set; } = string.Empty;

	public virtual ObservableCollection<string> CustomGroups { get; set; } = [];

	public virtual ObservableCollection<SavedSelectionViewModel> SavedSelections { get; set; } = new ObservableCollection<SavedSelectionViewModel>();

	public LoadSavedSelectionViewModel(ILogger<LoadSavedSelectionViewModel> logger, DatabaseService databaseService, IGlobalFileConfigService globalFileConfigService, ApplicationSettingsService applicationSettingsService)
	{
		string activeStrategyName = globalFileConfigService.ActiveStrategyName;
		if (!string.IsNullOrEmpty(activeStrategyName))
		{
			StrategyName = activeStrategyName;
			// Rows come back in Id order, so the numbering below follows that order. The strategy
			// name is bound as a parameter rather than placed into the SQL text.
			List<GlobalFileConfig> list = databaseService.Find<GlobalFileConfig>((x) => x.Where($"Section='STRATEGIES' AND Name=@ActiveStrategyName ORDER BY Id").WithParameters(new { ActiveStrategyName = activeStrategyName })).ToList();
			List<SavedSelectionViewModel> list2 = new List<SavedSelectionViewModel>();
			// Rows keyed Custom Groups, Sku Level Exceptions or PLACEHOLDER are skipped and never
			// get a number.
			foreach (GlobalFileConfig item in list.Where((x) => x.Key != "Custom Groups" && x.Key != "Sku Level Exceptions" && x.Key != "PLACEHOLDER").ToList())
			{
				// Numbers are 1-based and consecutive after filtering, so three kept rows become
				// "1", "2" and "3".
				list2.Add(SavedSelectionViewModel.Create((list2.Count + 1).ToString(), item.Key));
			}
			SavedSelections = new ObservableCollection<SavedSelectionViewModel>(list2);
		}
		this.applicationSettingsService = applicationSettingsService;
	}

	public virtual int CustomGroupSelectedIndex { get; set; }

	public virtual bool CustomGroupsIsEnabled { get; set; }

	/// <summary>
	/// There is no backing field: each get reads the stored setting, and it defaults to true when
	/// none is stored.
	/// </summary>
	public virtual bool LoadSavedSelection_RefreshDataOnLoad
	{
		get
		{
			return applicationSettingsService.GetValue<bool>(ApplicationSettingKey.LoadSavedSelection_RefreshDataOnLoad, true);
		}
		set
		{
			applicationSettingsService.SetValue(ApplicationSettingKey.LoadSavedSelection_RefreshDataOnLoad, value);
		}
	}

	public virtual SavedSelectionViewModel SelectedStrategyItem
	{
		get
		{
			return selectedStrategyItem;
		}
		set
		{
			// Assigning null is ignored, so the previous selection stays in place.
			if (value != null)
			{
				selectedStrategyItem = value;
				ShowCustomGroups = value.ItemText == "Custom Groups";
				RaisePropertyChanged("SelectedStrategyItem");
			}
		}
	}

	public virtual bool ShowCustomGroups { get; set; }

	public async Task SetInitialSavedSelectionNameAsync(string loadedSavedSelectionName)
	{
		await Task.Delay(0);
		if (!string.IsNullOrEmpty(loadedSavedSelectionName))
		{
			// If no entry matches, FirstOrDefault returns null and the setter keeps the current
			// selection.
			SelectedStrategyItem = SavedSelections.Where((x) => x.ItemText == loadedSavedSelectionName).FirstOrDefault();
		}
	}
}
