/*
 * View model for one named condition group. It holds the user's ConditionDetail items, plus a
 * display list that places a separator item between neighbouring details. It also holds
 * ConditionsText, the details joined by the separator. Initialize sets the name and
 * include/exclude mode and starts an empty list. Each detail's delete event is re-raised through
 * OnConditionDeleted with this object as sender. DeleteCondition and the ConditionEquals setter
 * rebuild the display list and text, but AddCondition does not, so callers must call
 * RebuildConditionCollectionDisplay after adding.
 */
using System.Collections.ObjectModel;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Data;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace AlveTro.Helper.StrategySelections;

[POCOViewModel]
public class StrategyCondition : ViewModelBase
{
    /// <summary>
    /// Raised with the StrategyCondition as sender whenever a contained detail raises its own
    /// delete event.
    /// </summary>
    public EventHandler<ConditionDetail>? OnConditionDeleted;
    private readonly ILogger<StrategyCondition> logger;

    public StrategyCondition(ILogger<StrategyCondition> logger)
    {
        this.logger = logger;
    }

    public void Initialize(string conditionName, IncludeExclude includeExclude)
    {
        try
        {
            ConditionName = conditionName;
            // Replaces any earlier collection outright, so details added before Initialize are
            // dropped.
            ConditionCollection = [];
            IncludeExclude = includeExclude;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error initializing StrategyCondition");
        }
    }

    public virtual ObservableCollection<ConditionDetail> ConditionCollection { get; set; } = [];

    public virtual ObservableCollection<ConditionDetail> ConditionCollectionDisplay { get; set; } = [];

    public virtual string ConditionName { get; set; } = string.Empty;

    private string conditionEquals = string.Empty;
    private string separatorText = string.Empty;
    public virtual string ConditionEquals
    {
        get
        {
            return conditionEquals;
        }
        // For a dual condition the value becomes the separator and the equality wording is
        // cleared. Otherwise it becomes the equality wording. IsDualCondition must be set before
        // this property, or the value lands in the wrong field.
        set
        {
            if (IsDualCondition)
            {
                separatorText = value;
                conditionEquals = string.Empty;
            }
            else
            {
                conditionEquals = value;
            }

            RebuildConditionCollectionDisplay();
        }
    }

    public virtual string ConditionsText { get; set; } = string.Empty;

    public virtual IncludeExclude IncludeExclude { get; set; }

    public virtual bool IsAndCondition { get; set; }

    public virtual bool IsDualCondition { get; set; }

    public void AddCondition(string text)
    {
        if(ConditionCollection == null)
            ConditionCollection = [];

        // The display list and ConditionsText are not refreshed here.
        var conditionDetail = ConditionDetail.Create(ConditionName, text, true);
        conditionDetail.OnConditionDeleted += ConditionDeleted;
        ConditionCollection.Add(conditionDetail);
    }

    /// <summary>
    /// Affects only details already in the collection; details added later are not changed.
    /// </summary>
    public void CanDelete(bool canDelete)
    {
        if (ConditionCollection != null)
        {
            foreach (var detail in ConditionCollection)
                detail.CanDelete = canDelete;
        }
    }

    public void DeleteCondition(string text)
    {
        if (ConditionCollection != null)
        {
            // An exact text match is tried first. Failing that, the first detail whose text
            // contains, or is contained in, the given text is used. For example, deleting "AB"
            // when only "ABC" exists removes "ABC".
            var cond = ConditionCollection.FirstOrDefault(x => x.Text == text)
                       ?? ConditionCollection.FirstOrDefault(x => x.Text.Contains(text) || text.Contains(x.Text));

            if (cond != null)
            {
                // Unsubscribing before removal stops a removed detail from still forwarding delete
                // events.
                cond.OnConditionDeleted -= ConditionDeleted;
                ConditionCollection.Remove(cond);
            }
        }

        // Runs even when nothing matched, so the display is rebuilt on every call.
        RebuildConditionCollectionDisplay();
    }

    public void RebuildConditionCollectionDisplay()
    {
        ConditionCollectionDisplay = [];

        // For a single condition both modes use "or" as the separator, and the equality wording is
        // filled only when empty. A dual condition keeps the separator set through
        // ConditionEquals.
        if (!IsDualCondition)
        {
            if (IncludeExclude == IncludeExclude.Include)
            {
                separatorText = "or";
                if (string.IsNullOrEmpty(conditionEquals))
                    conditionEquals = "is equal to";
            }
            else
            {
                separatorText = "or";
                if (string.IsNullOrEmpty(conditionEquals))
                    conditionEquals = "does NOT equal";
            }
        }

        // The join adds no spaces, so details "A" and "B" with "or" give "AorB".
        ConditionsText = string.Join(separatorText, ConditionCollection.Select(x => x.Text).ToList());

        foreach (var detail in ConditionCollection)
        {
            // A separator goes before every detail except the first, giving A, or, B, or, C. Each
            // separator takes the following detail's ConditionName.
            if (ConditionCollectionDisplay.Count > 0)
            {
                var separator = ConditionDetail.Create(detail.ConditionName, separatorText, false);
                ConditionCollectionDisplay.Add(separator);
            }

            ConditionCollectionDisplay.Add(detail);
        }
    }
    private void ConditionDeleted(object? sender, ConditionDetail e)
    {
        OnConditionDeleted?.Invoke(this, e);
    }
}
