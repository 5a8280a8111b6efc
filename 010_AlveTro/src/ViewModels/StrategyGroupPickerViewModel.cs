/*
 * Drives a dialog for copying a custom group from another pricing strategy into the current one.
 * InitializeAsync must run first. It records the current strategy's group names and fills
 * Strategies with the other strategies that have at least one group. Choosing a strategy reloads
 * Groups through the DevExpress POCO change hook. Choosing a group proposes a copy name, and
 * CanCopy checks that name against the recorded names, while StatusMessage and IsLoading report
 * each load.
 */
using System.Collections.ObjectModel;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Helper;
using AlveTro.Services;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels;

/// <summary>
/// Backs the "Copy Groups from Another Strategy" dialog: the user picks a source strategy,
/// a group within it, and the name to use for the copy.
/// </summary>
[POCOViewModel]
public class StrategyGroupPickerViewModel : ViewModelBase
{
    private readonly ILogger<StrategyGroupPickerViewModel> logger;
    private readonly ICustomGroupsService customGroupsService;
    private readonly IPricingStrategyService pricingStrategyService;
    /// <summary>
    /// Case-insensitive, so a name that differs from an existing group only by letter case counts
    /// as taken; InitializeAsync replaces the whole set.
    /// </summary>
    private HashSet<string> currentStrategyGroupNames = new(StringComparer.OrdinalIgnoreCase);

    public virtual ObservableCollection<StrategyItem> Strategies { get; set; } = new();
    public virtual ObservableCollection<GroupItem> Groups { get; set; } = new();
    public virtual string NewGroupName { get; set; } = string.Empty;
    public virtual string StatusMessage { get; set; } = "Select a strategy to see its custom groups.";

    public StrategyGroupPickerViewModel(
        ILogger<StrategyGroupPickerViewModel> logger,
        ICustomGroupsService customGroupsService,
        IPricingStrategyService pricingStrategyService)
    {
        this.logger = logger;
        this.customGroupsService = customGroupsService;
        this.pricingStrategyService = pricingStrategyService;
    }

    public virtual StrategyItem? SelectedStrategy { get; set; }
    public virtual GroupItem? SelectedGroup { get; set; }
    public virtual bool IsLoading { get; set; }

    /// <summary>
    /// Loads the strategies that have custom groups (excluding the current one), along with the
    /// names of the current strategy's groups so a proposed copy name doesn't collide with one.
    /// </summary>
    public async Task InitializeAsync(string currentStrategy, IEnumerable<string> currentGroupNames)
    {
        currentStrategyGroupNames = new HashSet<string>(currentGroupNames, StringComparer.OrdinalIgnoreCase);
        IsLoading = true;

        try
        {
            var groupCounts = await customGroupsService.GetGroupCountsByStrategyAsync();

            // A strategy is kept only if it differs from currentStrategy ignoring case and has a
            // positive count. GetValueOrDefault turns a strategy missing from groupCounts into 0,
            // so the indexer in Select never meets a missing key. Example: counts {A: 2, B: 0}
            // with current strategy "a" leaves an empty list.
            var items = pricingStrategyService.AvailableStrategies
                .Where(s => !string.Equals(s, currentStrategy, StringComparison.OrdinalIgnoreCase))
                .Where(s => groupCounts.GetValueOrDefault(s) > 0)
                .Select(s => new StrategyItem { Name = s, GroupCount = groupCounts[s] })
                .ToList();

            Strategies = new ObservableCollection<StrategyItem>(items);

            if (Strategies.Count == 0)
                StatusMessage = "No other strategy has custom groups to copy.";
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error loading strategies with custom groups");
            StatusMessage = "Error loading strategies.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// The DevExpress POCO runtime calls this after SelectedStrategy changes. The old list and
    /// group selection are cleared before the await, so the previous strategy's groups are never
    /// shown while the new ones load.
    /// </summary>
    protected async void OnSelectedStrategyChanged()
    {
        Groups = new ObservableCollection<GroupItem>();
        SelectedGroup = null;

        var strategy = SelectedStrategy;
        if (strategy == null)
            return;

        IsLoading = true;

        try
        {
            var groups = await customGroupsService.GetGroupsWithSkuCountsAsync(strategy.Name);

            // If the user picked another strategy during the await, a newer call owns the list and
            // these results are dropped. For example, choosing A then B quickly shows only B's
            // groups, even if A's load finishes last.
            if (!ReferenceEquals(SelectedStrategy, strategy))
                return;

            Groups = new ObservableCollection<GroupItem>(groups.Select(g => new GroupItem
            {
                GroupId = g.GroupId,
                GroupName = g.GroupName,
                Description = g.Description,
                StepNumber = g.StepNumber,
                SkuCount = g.SkuCount
            }));

            StatusMessage = Groups.Count == 0
                ? $"'{strategy.Name}' has no custom groups."
                : "Select the group to copy.";
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error loading custom groups for strategy {Strategy}", strategy.Name);
            StatusMessage = "Error loading custom groups.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    protected void OnSelectedGroupChanged()
    {
        if (SelectedGroup != null)
        {
            // The suggestion is built against the current strategy's group names, then single
            // quotes, pipes and tildes are removed. Clearing the selection leaves the last
            // suggestion in NewGroupName.
            NewGroupName = GroupCopyNameHelper.NextAvailableName(SelectedGroup.GroupName, currentStrategyGroupNames)
                .Replace("'", string.Empty)
                .Replace("|", string.Empty)
                .Replace("~", string.Empty);
        }
    }

    /// <summary>
    /// The name is trimmed before the case-insensitive lookup, so " promo " is refused when "Promo"
    /// exists. A blank or whitespace-only name is refused outright.
    /// </summary>
    public bool CanCopy()
        => SelectedGroup != null
           && !string.IsNullOrWhiteSpace(NewGroupName)
           && !currentStrategyGroupNames.Contains(NewGroupName.Trim());

    public class StrategyItem
    {
        public string Name { get; set; } = string.Empty;
        public int GroupCount { get; set; }

        /// <summary>
        /// The plural follows the count, giving "Fall  (1 group)" or "Fall  (3 groups)".
        /// </summary>
        public string DisplayName => $"{Name}  ({GroupCount} group{(GroupCount == 1 ? "" : "s")})";
    }

    public class GroupItem
    {
        public int GroupId { get; set; }
        public string GroupName { get; set; } = string.Empty;
        public string? Description { get; set; }
        public int StepNumber { get; set; }
        public int SkuCount { get; set; }
    }
}
