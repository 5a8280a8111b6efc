using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;

using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services;
using AlveTro.Models;
using AlveTro.Services;

namespace AlveTro.ViewModels;

[POCOViewModel]
public class StrategyStepSummaryViewModel : ViewModelBase
{
    private readonly IPricingStrategyService pricingStrategyService;
    private readonly IMinMaxService minMaxService;
    private readonly IApplicationSettingsService applicationSettingsService;
    private readonly IStrategyStepService strategyStepService;
    private readonly DatabaseService databaseService;
    private string sku = string.Empty;
    private string storeNumber = string.Empty;

    public virtual string StrategyName { get; protected set; } = string.Empty;
    public virtual string ItemHeader { get; protected set; } = string.Empty;
    public virtual List<PsRuleStepEntry> Entries { get; protected set; } = new();

    public StrategyStepSummaryViewModel( IPricingStrategyService pricingStrategyService, IMinMaxService minMaxService, IApplicationSettingsService applicationSettingsService, IStrategyStepService strategyStepService, DatabaseService databaseService )
    {
        this.pricingStrategyService = pricingStrategyService;
        this.minMaxService = minMaxService;
        this.applicationSettingsService = applicationSettingsService;
        this.strategyStepService = strategyStepService;
        this.databaseService = databaseService;
    }

    /// <summary>
    /// The step shown below.
    /// </summary>
    public virtual PsRuleStepEntry? SelectedEntry { get; set; }

    /// <summary>
    /// The selector is only worth showing when there is more than one step to tell
    /// apart.
    /// </summary>
    public bool ShowEntryList => Entries.Count > 1;

    /// <summary>
    /// The name under which the strategy manager lists the selected step. A step is listed
    /// under its own name; Custom Groups and Sku Level Exceptions are listed under their group.
    /// </summary>
    public string? StrategyManagerStepName
    {
        get
        {
            PsRuleStepEntry? entry = SelectedEntry;
            if( entry == null )
                return null;
            // A step entry always carries its Step, since Describe is the only place that sets
            // one.
            if( entry.IsStep )
                return entry.Step!.Name;
            // References of any other kind cannot be opened in the strategy manager, which
            // disables the button through CanOpenInStrategyManager.
            return entry.Reference?.Kind switch
            {
                PsRuleKind.CustomGroup => "Custom Groups",
                PsRuleKind.SkuException => "Sku Level Exceptions",
                _ => null,
            };
        }
    }

    public bool CanOpenInStrategyManager => StrategyManagerStepName != null;
    public bool CanLoadSavedSelection => SelectedEntry?.IsStep == true;

    protected void OnSelectedEntryChanged()
    {
        // These properties are computed from SelectedEntry, so the view only refreshes them when
        // told here.
        RaisePropertiesChanged( nameof( StrategyManagerStepName ), nameof( CanOpenInStrategyManager ), nameof( CanLoadSavedSelection ) );
    }

    protected void OnEntriesChanged()
    {
        // ShowEntryList depends on Entries alone and must be raised whenever the list is replaced.
        RaisePropertyChanged( nameof( ShowEntryList ) );
    }

    public async Task InitializeAsync( string psRule, string psRuleHistory, string sku, string storeNumber, string? selectName = null )
    {
        // Null inputs become empty strings so the exception lookup and store matching below never
        // compare against null.
        this.sku = sku ?? string.Empty;
        this.storeNumber   = storeNumber ?? string.Empty;
        StrategyName       = pricingStrategyService.ActiveStrategyName;
        // The raw parameter is tested here, not the field, so a null store still gives the header
        // without a store part.
        ItemHeader         = string.IsNullOrWhiteSpace( storeNumber ) ? $"Sku {sku}" : $"Sku {sku}  ·  Store {storeNumber}";

        PsRuleReference final = PsRuleReference.Parse( psRule );
        List<PsRuleReference> refs = PsRuleReference.ParseHistory( psRuleHistory ).ToList();
        // The final rule is appended only when the history lacks it, so it appears once; matching
        // ignores case in the name but requires the same kind.
        if( final.Kind != PsRuleKind.None && !refs.Any( r => SameEntry( r, final ) ) )
            refs.Add( final );

        var entries = new List<PsRuleStepEntry>();
        foreach( PsRuleReference reference in refs )
            entries.Add( await BuildEntryAsync( reference, SameEntry( reference, final ) ) );
        Entries = entries;

        /// Open on the step the caller asked for, matched by name and kind; otherwise on
        /// the step that set the price, or else the first one.
        PsRuleReference? wanted = string.IsNullOrWhiteSpace( selectName ) ? null : PsRuleReference.Parse( selectName );
        PsRuleStepEntry? selected = wanted == null ? null : entries.FirstOrDefault( e => SameEntry( e.Reference, wanted ) );
        // If nothing matches the requested name and no entry set the price, the first entry is
        // used; with no entries at all the selection stays null.
        SelectedEntry = selected ?? entries.FirstOrDefault( e => e.SetThePrice ) ?? entries.FirstOrDefault();
    }

    /// <summary>
    /// Conditions are how a step chooses its items. Showing them under an item's own
    /// name and store would only echo that item back, so they are left out there.
    /// </summary>
    private static bool IsSkuOrStoreCondition( StrategyStepConditionModel c )
    {
        return c.ConditionName.Equals( "SKU", StringComparison.OrdinalIgnoreCase )
            || c.ConditionName.Equals( "StoreNumber", StringComparison.OrdinalIgnoreCase );
    }

    private static bool SameEntry( PsRuleReference a, PsRuleReference b )
    {
        // Kind is compared as well as name, so a step and an exception sharing a name stay
        // separate entries.
        return a.Kind == b.Kind && string.Equals( a.Name, b.Name, StringComparison.OrdinalIgnoreCase );
    }

    private async Task<PsRuleStepEntry> BuildEntryAsync( PsRuleReference reference, bool setThePrice )
    {
        if( reference.Kind == PsRuleKind.SkuException )
            return await BuildSkuExceptionEntryAsync( reference, setThePrice );

        /// Anything else is shown without its rule math, said plainly rather than hidden.
        if( reference.Kind != PsRuleKind.Step )
            return new PsRuleStepEntry { Reference = reference, SetThePrice = setThePrice, Message = reference.Explanation };

        // Only user steps are searched, so a Sku Level step with the same name is never picked up
        // here.
        StrategyStepModel? step = pricingStrategyService.CurrentStrategySteps.Select( d => d.Model )
            .FirstOrDefault( m => m.StepType == StrategyStepType.Standard
                               && string.Equals( m.Name, reference.Name, StringComparison.OrdinalIgnoreCase ) );

        /// The report is read from the database, so it can outlive the strategy it was
        /// run under. Saying so is more useful than a blank card or a crash.
        if( step == null )
        {
            return new PsRuleStepEntry
            {
                Reference   = reference,
                SetThePrice = setThePrice,
                Message     = $"The step '{reference.Name}' is not in the active strategy '{StrategyName}'. "
                            + "The strategy may have been changed, or a different strategy made active, since it was run. "
                            + "Run the strategy again to refresh the PS Rule columns."
            };
        }
        return Describe( reference, setThePrice, step );
    }

    /// <summary>
    /// A Sku Level Exception is stored as the same rule text a pricing step uses, so it
    /// is turned into a step model and described the same way, under its own header.
    /// </summary>
    private async Task<PsRuleStepEntry> BuildSkuExceptionEntryAsync( PsRuleReference reference, bool setThePrice )
    {
        List<SkuLevelException>? rows = null;
        try
        {
            /// The store is not narrowed here: the report may have run with no store chosen.
            /// The matching row is picked below.
            rows = await databaseService.QueryAsync<SkuLevelException>(
                "SELECT * FROM SkuExceptions WHERE StrategyName = @StrategyName AND SKU = @Sku "
                + "AND StoreNumber <> 'DUPLICATE' AND Active = 1",
                new { StrategyName, Sku = sku }, 600 );
        }
        catch( Exception )
        {
            /// A failed lookup should not be able to take this window down;
            /// the fallback below still says which exception the report refers to.
        }

        /// Prefer an active exception for the item's own store over one for all stores,
        /// and the newest of those.
        SkuLevelException? exception = rows
            ?.Where( r => r.RuleText != null && r.RuleText.Contains( "ACTIVE~TRUE", StringComparison.OrdinalIgnoreCase ) )
            .Where( r => string.IsNullOrEmpty( storeNumber ) || r.StoreNumber == storeNumber || r.StoreNumber == "~" )
            .OrderByDescending( r => r.StoreNumber == storeNumber )
            .ThenByDescending( r => r.ID )
            .FirstOrDefault();

        if( exception == null )
        {
            return new PsRuleStepEntry
            {
                Reference   = reference,
                SetThePrice = setThePrice,
                Message     = reference.Explanation
                            + " There is no active Sku Level Exception for this item in the active strategy '" + StrategyName + "'"
                            + " now. It may have been changed or removed since the strategy was run."
            };
        }

        string wrapper = string.IsNullOrWhiteSpace( exception.Description ) ? "Sku Level Exception" : "Sku Level Exception: " + exception.Description;
        // The wrapper text becomes the model's key, which is why the header and the step name read
        // the same.
        StrategyStepModel model = strategyStepService.BuildStrategyStepModel(
            new GlobalFileConfig { Key = wrapper, Value = exception.RuleText }, 0, 1, StrategyStepType.SkuLevelExceptions );

        /// One written for all stores applies to every store of the item.
        string applyTo = exception.StoreNumber == "~"
            ? "Only the selected item, in every store."
            : "Only the selected item, in store " + exception.StoreNumber + ".";
        return Describe( reference, setThePrice, model, wrapper, applyTo );
    }

    private PsRuleStepEntry Describe( PsRuleReference reference, bool setThePrice, StrategyStepModel step,
        string? header = null, string? applyTo = null )
    {
        string? minMaxSentence = null;
        // The min/max strategy is looked up only when enabled and named; a failed lookup passes
        // null so the text can say it was not found rather than throw.
        if( step.MinMaxEnabled && !string.IsNullOrEmpty( step.MinMaxStrategyName ) )
        {
            Result<MinMaxStrategyModel?> minMaxResult = minMaxService.GetMinMaxStrategyModel( step.MinMaxStrategyName );
            minMaxSentence = StrategyStepSummaryText.PlainMinMax( minMaxResult.IsSuccess ? minMaxResult.Value : null );
        }

        // The remove check reads the same action text as the action sentence, so both always agree
        // on whether a change is dropped.
        bool remove = StrategyStepSummaryText.IsRemoveChange( step.FuturePriceAction );
        (string actionSentence, string? costBreakTable) = StrategyStepSummaryText.PlainAction( step.FuturePriceAction );

        /// A step that removes the price change has no markup to round, cap or protect,
        /// so those sentences are left out.
        return new PsRuleStepEntry
        {
            Reference        = reference,
            SetThePrice      = setThePrice,
            Step             = step,
            ActionSentence   = actionSentence,
            CostBreakTable   = costBreakTable,
            RoundingSentence = remove ? null : StrategyStepSummaryText.PlainRounding( step.UseRounding, step.RoundingSchemeName ),
            MinMaxSentence   = remove ? null : minMaxSentence,
            DecreasesSentence = remove ? null : StrategyStepSummaryText.PlainDecreases( step.NoDecreases ),
            Header           = header,
            ApplyToSentence  = applyTo ?? StrategyStepSummaryText.PlainApplyToSkus( step.ApplyToSkusSelectedIndex, applicationSettingsService.PrimaryVendorName ),
            ConditionSentences = step.Conditions
                .Where( c => applyTo == null || !IsSkuOrStoreCondition( c ) )
                .Select( StrategyStepSummaryText.PlainCondition ).ToList(),
        };
    }
}
