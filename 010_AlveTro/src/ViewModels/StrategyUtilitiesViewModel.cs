using System.ComponentModel;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Enums;
using AlveTro.Common.Services;
using AlveTro.Common.Services.ObriTo;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;

namespace AlveTro.ViewModels;

/// <summary>
/// A small chooser window: each command records SelectedAction and then closes, and the caller
/// reads the choice after the window is gone.
/// </summary>
[POCOViewModel]
public class StrategyUtilitiesViewModel : ViewModelBase, IDocumentContent
{
    /// <summary>
    /// Optional so the design-time/parameterless construction still works; null simply leaves
    /// the vendor-specific assessment entry point hidden.
    /// </summary>
    private readonly ApplicationSettingsService? applicationSettingsService;

    /// <summary>
    /// When no settings service is given, AiEnabled is false and the assessment entry point is
    /// hidden.
    /// </summary>
    public StrategyUtilitiesViewModel(ApplicationSettingsService? applicationSettingsService = null)
    {
        this.applicationSettingsService = applicationSettingsService;
    }

    public IDocumentOwner? DocumentOwner { get; set; }

    public object Title => "Strategy Utilities";

    /// <summary>
    /// The action picked when the window closed.
    /// </summary>
    public StrategyUtilityAction SelectedAction { get; private set; }

    /// <summary>
    /// Whether the AI setting is on; gates the entry point that improves the current strategy.
    /// </summary>
    public bool AiEnabled => applicationSettingsService?.GetValue(ApplicationSettingKey.AiEnabled, false) ?? false;

    [Command]
    public void ChooseCompareStrategies()
    {
        SelectedAction = StrategyUtilityAction.CompareStrategies;
        // The action is set before closing so the owner can already see it while the window
        // closes.
        DocumentOwner?.Close(this);
    }

    [Command]
    public void ChooseImproveCurrentStrategy()
    {
        SelectedAction = StrategyUtilityAction.ImproveCurrentStrategy;
        DocumentOwner?.Close(this);
    }

    /// <summary>
    /// The improve command is only available while the AI setting is on.
    /// </summary>
    public bool CanChooseImproveCurrentStrategy() => AiEnabled;

    /// <summary>
    /// The assessment profile for the current vendor type, or null for vendors with no
    /// assessment entry point.
    /// </summary>
    private StoreAssessmentProfile? AssessmentProfile =>
        applicationSettingsService != null
            ? StoreAssessmentProfile.For(applicationSettingsService.PrimaryVendorType,
                applicationSettingsService.UsesObriToLevels())
            : null;

    /// <summary>
    /// Whether the store-assessment entry point applies to the current vendor type.
    /// </summary>
    public bool ObriToAssessmentVisible => AssessmentProfile != null;

    /// <summary>
    /// The assessment entry point's headline, per vendor type.
    /// </summary>
    public string AssessmentTitle => AssessmentProfile?.Title ?? "Store Assessment";

    /// <summary>
    /// The assessment entry point's description, per vendor type.
    /// </summary>
    public string AssessmentDescription => AssessmentProfile?.UsesObriToLevels == true
        ? "See where the store's prices stand against the ObriTo levels, compare the options, and build a starting strategy from the store's goals."
        : "See where the store's prices stand against your vendor's price levels, compare the options, and build a starting strategy from the store's goals.";

    [Command]
    public void ChooseObriToAssessment()
    {
        // Reached only through the visible entry point; the command has no CanExecute, so it runs
        // even when ObriToAssessmentVisible is false.
        SelectedAction = StrategyUtilityAction.ObriToAssessment;
        DocumentOwner?.Close(this);
    }

    /// <summary>
    /// Nothing to cancel or clean up; closing always goes ahead.
    /// </summary>
    public void OnClose(CancelEventArgs e)
    {
    }

    public void OnDestroy()
    {
    }
}
