/*
 * Wraps one StrategyStepModel for grid binding. Each editable property is forwarded to the model,
 * and PropertyChanged is raised only when a value actually changes. IsDirty is a cached flag that
 * the step service computes from the model. Most setters, the model's OnDirty event and
 * RefreshDirty recompute the flag and notify only when it flips. UpdateModel moves the OnDirty
 * subscription to a replacement model and re-raises the editable properties, while MarkClean and
 * MarkDirty set the flag without asking the service.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using AlveTro.Common.Models;
using AlveTro.Extensions;
using AlveTro.Services;

namespace AlveTro.ViewModels;

public class StrategyStepDisplayModel : INotifyPropertyChanged
{
    /// <summary>
    /// Not readonly because UpdateModel swaps it. Every property reads through it, so the only
    /// state kept here is the dirty flag.
    /// </summary>
    private StrategyStepModel model;
    private readonly IStrategyStepService _stepService;
    private bool _isDirty;

    public StrategyStepDisplayModel(StrategyStepModel model)
    {
        this.model = model;
        _stepService = DI.Get<IStrategyStepService>();
        // Starts from the service's verdict, so a model that already differs from its baseline
        // shows as dirty at once.
        _isDirty = _stepService.IsStepDirty(model);

        // Subscribe to external dirty events from the model
        model.OnDirty += OnModelDirty;
    }

    private void OnModelDirty(object? sender, EventArgs e)
    {
        RecalculateDirty();
    }

    private void RecalculateDirty()
    {
        // IsDirty is notified only when the flag flips, so repeated edits that leave the step
        // dirty raise no extra events.
        var newDirty = _stepService.IsStepDirty(model);
        if (_isDirty != newDirty)
        {
            _isDirty = newDirty;
            OnPropertyChanged(nameof(IsDirty));
        }
    }

    public StrategyStepModel Model => model;

    /// <summary>
    /// Sequence and SkuCount notify on change but do not recompute IsDirty, unlike the other
    /// setters.
    /// </summary>
    public int Sequence
    {
        get { return model.Sequence; }
        set { if (model.Sequence != value) { model.Sequence = value; OnPropertyChanged(nameof(Sequence)); } }
    }

    public string Name
    {
        get { return model.Name; }
        set { if (model.Name != value) { model.Name = value; OnPropertyChanged(nameof(Name)); RecalculateDirty(); } }
    }

    public int SkuCount
    {
        get { return model.SkuCount; }
        set { if (model.SkuCount != value) { model.SkuCount = value; OnPropertyChanged(nameof(SkuCount)); } }
    }

    public int? Increases => model.Increases;

    public int? Decreases => model.Decreases;

    public bool UseRounding
    {
        get { return model.UseRounding; }
        set { if (model.UseRounding != value) { model.UseRounding = value; OnPropertyChanged(nameof(UseRounding)); RecalculateDirty(); } }
    }

    public bool Active
    {
        get { return model.Active; }
        set { if (model.Active != value) { model.Active = value; OnPropertyChanged(nameof(Active)); RecalculateDirty(); } }
    }

    public string RoundingSchemeName
    {
        get { return model.RoundingSchemeName; }
        set
        {
            // Because null is dropped, the scheme cannot be cleared through this property.
            if (value == null) return; // Ignore clears from grid editor
            if (model.RoundingSchemeName != value) { model.RoundingSchemeName = value; OnPropertyChanged(nameof(RoundingSchemeName)); RecalculateDirty(); }
        }
    }

    public string Instructions
    {
        get { return model.Instructions; }
        set { if (model.Instructions != value) { model.Instructions = value; OnPropertyChanged(nameof(Instructions)); RecalculateDirty(); } }
    }

    public bool NoDecreases
    {
        get { return model.NoDecreases; }
        set { if (model.NoDecreases != value) { model.NoDecreases = value; OnPropertyChanged(nameof(NoDecreases)); RecalculateDirty(); } }
    }

    public int ApplyToSkusSelectedIndex
    {
        get { return model.ApplyToSkusSelectedIndex; }
        set { if (model.ApplyToSkusSelectedIndex != value) { model.ApplyToSkusSelectedIndex = value; OnPropertyChanged(nameof(ApplyToSkusSelectedIndex)); RecalculateDirty(); } }
    }

    public string FuturePriceAction
    {
        get { return model.FuturePriceAction; }
        set { if (model.FuturePriceAction != value) { model.FuturePriceAction = value; OnPropertyChanged(nameof(FuturePriceAction)); RecalculateDirty(); } }
    }

    public List<Common.Models.StrategyAction> StrategyActions
    {
        get { return model.StrategyActions; }
        set
        {
            // Compared by reference. Adding to or editing the same list raises nothing here, so
            // such changes depend on the model's OnDirty event or a RefreshDirty call.
            if (!ReferenceEquals(model.StrategyActions, value))
            {
                model.StrategyActions = value;
                OnPropertyChanged(nameof(StrategyActions));
                RecalculateDirty();
            }
        }
    }

    public List<StrategyStepConditionModel> Conditions
    {
        get { return model.Conditions; }
        set
        {
            // Same reference rule as StrategyActions.
            if (!ReferenceEquals(model.Conditions, value))
            {
                model.Conditions = value;
                OnPropertyChanged(nameof(Conditions));
                RecalculateDirty();
            }
        }
    }

    public bool IsDirty => _isDirty;

    public Common.Enums.StrategyStepType StepType => model.StepType;

    public bool IsSpecial => model.StepType != Common.Enums.StrategyStepType.Standard;

    public string MinMaxStrategyName
    {
        get { return model.MinMaxStrategyName; }
        set { if (model.MinMaxStrategyName != value) { model.MinMaxStrategyName = value; OnPropertyChanged(nameof(MinMaxStrategyName)); RecalculateDirty(); } }
    }

    public bool MinMaxEnabled
    {
        get { return model.MinMaxEnabled; }
        set { if (model.MinMaxEnabled != value) { model.MinMaxEnabled = value; OnPropertyChanged(nameof(MinMaxEnabled)); RecalculateDirty(); } }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Refreshes all display properties from the underlying model.
    /// Used when the model is replaced without creating a new display model.
    /// </summary>
    public void RefreshDisplay()
    {
        OnPropertyChanged(nameof(Sequence));
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(SkuCount));
        OnPropertyChanged(nameof(Increases));
        OnPropertyChanged(nameof(Decreases));
        OnPropertyChanged(nameof(UseRounding));
        OnPropertyChanged(nameof(Active));
        OnPropertyChanged(nameof(RoundingSchemeName));
        OnPropertyChanged(nameof(Instructions));
        OnPropertyChanged(nameof(NoDecreases));
        OnPropertyChanged(nameof(ApplyToSkusSelectedIndex));
        OnPropertyChanged(nameof(FuturePriceAction));
        OnPropertyChanged(nameof(StrategyActions));
        OnPropertyChanged(nameof(MinMaxStrategyName));
        OnPropertyChanged(nameof(MinMaxEnabled));
        OnPropertyChanged(nameof(Conditions));
        // IsDirty is not raised directly. Recomputing it raises that notification only if the new
        // model's state differs from the cached flag.
        RecalculateDirty();
    }

    /// <summary>
    /// Swaps out the underlying model with a new one and refreshes all display properties.
    /// </summary>
    public void UpdateModel(StrategyStepModel newModel)
    {
        // Unsubscribing first keeps the old model's OnDirty events from recomputing this wrapper's
        // flag once it shows the new model.
        if (model is not null)
            model.OnDirty -= OnModelDirty;

        model = newModel;

        if (model is not null)
            model.OnDirty += OnModelDirty;

        RefreshDisplay();
    }

    /// <summary>
    /// Recalculates the dirty state by comparing the model against its baseline.
    /// Call this after bulk model changes to update the UI to reflect the correct dirty state.
    /// </summary>
    public void RefreshDirty()
    {
        RecalculateDirty();
    }

    /// <summary>
    /// Marks the step as clean, removing the dirty indicator from the UI.
    /// </summary>
    public void MarkClean()
    {
        // Sets the flag without the service, so the next recompute from a setter, OnDirty or
        // RefreshDirty replaces it with the service's answer.
        if (_isDirty)
        {
            _isDirty = false;
            OnPropertyChanged(nameof(IsDirty));
        }
    }

    public void MarkDirty()
    {
        // As with MarkClean, a later recompute can clear this again.
        if (!_isDirty)
        {
            _isDirty = true;
            OnPropertyChanged(nameof(IsDirty));
        }
    }

    /// <summary>
    /// CallerMemberName fills the name only when no argument is given; every call in this class
    /// passes nameof explicitly.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
