using System.Collections.ObjectModel;
using AlveTro.Common.Services;
using AlveTro.Services;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;

namespace AlveTro.ViewModels;

/// <summary>
/// Provides state for the Custom Group Select window.
/// </summary>
[POCOViewModel]
public class CustomGroupSelectViewModel : ViewModelBase {
    private readonly DatabaseService _databaseService;
    private readonly IGlobalFileConfigService _globalFileConfigService;

    private string _activeStrategy = string.Empty;
    private List<string> _existingGroupNames = [];
    private string _groupName = string.Empty;

    public virtual ObservableCollection<string> CustomGroupNameList { get; set; } = [];

    /// <summary>
    /// Constructor for the custom group select window.
    /// </summary>
    protected CustomGroupSelectViewModel(IGlobalFileConfigService globalFileConfigService,
        DatabaseService databaseService) {
        _globalFileConfigService = globalFileConfigService;
        _databaseService = databaseService;
    }

    /// <summary>
    /// The initialized method: sets values that are required for init. This would not be populated unless initialized.
    /// </summary>
    public void Initialize(bool getNewGroupName, bool showCreateNew) {
        // The strategy name is read once at initialization, so the query uses the strategy that
        // was active when the window opened.
        _activeStrategy = _globalFileConfigService.ActiveStrategyName;
        GetNewGroupName = getNewGroupName;
        List<string> displayList = [];

        // "Create New..." goes first in the display list only. It is not in _existingGroupNames,
        // so it never blocks a typed name.
        if (showCreateNew)
            displayList.Add("Create New...");

        // A null query result is treated as no groups. The list keeps StepNumber order, so the
        // display matches the group sequence.
        _existingGroupNames = (_databaseService
            .Query<string>(
                "SELECT GroupName FROM CustomGroups WHERE StrategyName = @StrategyName ORDER BY StepNumber",
                new { StrategyName = _activeStrategy }) ??
                              []).ToList();

        displayList.AddRange(_existingGroupNames);
        CustomGroupNameList = new ObservableCollection<string>(displayList);
    }

    /// <summary>
    /// The selected custom group name.
    /// The value of this should not be null if the save button is supposed to be enabled.
    /// </summary>
    public virtual string? CustomGroupNameSelected { get; set; }

    /// <summary>
    /// A flag for if a new group name is to be entered.
    /// Initialized on start.
    /// </summary>
    public virtual bool GetNewGroupName { get; set; }

    /// <summary>
    /// New custom group name. The value of this should not be empty if save button is supposed to be enabled.
    /// </summary>
    public virtual string GroupName {
        get => _groupName;
        set {
            _groupName = value;
            // IsValid is computed and has no setter, so its change must be raised here for the
            // save button to refresh as the user types.
            this.RaisePropertiesChanged(nameof(GroupName), nameof(IsValid));
        }
    }

    /// <summary>
    /// If this is a valid input: if old group name is selected or if new one is not already taken.
    /// </summary>
    public virtual bool IsValid => GetNewGroupName
        ? !string.IsNullOrWhiteSpace(GroupName) &&
          !_existingGroupNames.Contains(GroupName, StringComparer.OrdinalIgnoreCase)
        : CustomGroupNameSelected != null;
}
