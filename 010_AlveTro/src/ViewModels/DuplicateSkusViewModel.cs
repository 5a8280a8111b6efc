/*
 * Lists SKUs that belong to more than one custom group and lets the user take a SKU out of one
 * group at a time. Initialize turns the incoming duplicates into items whose memberships each
 * point back at their owning SKU. RemoveMembership asks the custom groups service to drop that
 * pair, then prunes the local lists. UpdateStatusText rewrites the summary after each change, and
 * RemovedAny records whether any removal succeeded.
 */
using System.Collections.ObjectModel;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Helper;
using AlveTro.Services;

namespace AlveTro.ViewModels;

[POCOViewModel]
public class DuplicateSkusViewModel : ViewModelBase
{
    #region Declarations

    private readonly ILogger<DuplicateSkusViewModel> logger;
    private readonly ICustomGroupsService customGroupsService;

    #endregion

    #region Constructors

    public DuplicateSkusViewModel(ILogger<DuplicateSkusViewModel> logger, ICustomGroupsService customGroupsService)
    {
        this.logger = logger;
        this.customGroupsService = customGroupsService;
    }

    #endregion

    #region Event Handlers

    #endregion

    #region Methods

    /// <summary>
    /// Replaces Duplicates with a new collection instead of clearing the old one, and sets each
    /// membership's Owner so RemoveMembership can reach the SKU from a single row.
    /// </summary>
    public void Initialize(IReadOnlyList<DuplicateSku> duplicates)
    {
        var mapped = new ObservableCollection<DuplicateSkuItem>();
        foreach (var item in duplicates.Select(d =>
        {
            var owner = new DuplicateSkuItem
            {
                Sku = d.Sku,
                Description = d.Description
            };
            foreach (var group in d.Groups)
            {
                owner.Groups.Add(new GroupMembershipItem
                {
                    GroupId = group.GroupId,
                    GroupName = group.GroupName,
                    StepNumber = group.StepNumber,
                    Owner = owner
                });
            }
            return owner;
        }))
        {
            mapped.Add(item);
        }

        Duplicates = mapped;
        UpdateStatusText();
    }

    public async Task RemoveMembership(GroupMembershipItem membership)
    {
        if (membership == null)
            return;

        // A failed service call is logged and reported in a message box when one is available, and
        // it leaves both lists and RemovedAny untouched.
        try
        {
            await customGroupsService.RemoveSkuFromGroupAsync(membership.GroupId, membership.Owner.Sku);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error removing SKU {Sku} from group {GroupId}", membership.Owner.Sku, membership.GroupId);
            var messageBoxService = this.GetService<IMessageBoxService>();
            messageBoxService?.ShowMessage(
                $"Could not remove SKU {membership.Owner.Sku} from '{membership.GroupName}'.\n\n{ex.Message}",
                "Remove SKU",
                MessageButton.OK,
                MessageIcon.Error);
            return;
        }

        RemovedAny = true;
        logger.LogInformation("Removed duplicate SKU {Sku} from custom group {GroupId} ('{GroupName}')",
            membership.Owner.Sku, membership.GroupId, membership.GroupName);

        var owner = membership.Owner;
        owner.Groups.Remove(membership);
        // A SKU left in only one group is no longer a duplicate: a SKU in three groups stays
        // listed after the first removal (two left) and drops out after the second (one left).
        if (owner.Groups.Count <= 1)
            Duplicates.Remove(owner);

        UpdateStatusText();
    }

    private void UpdateStatusText()
    {
        // Chooses the message by count: 0 gives the resolved text, 1 the singular wording, and 3
        // gives "3 SKUs appear in more than one group...".
        StatusText = Duplicates.Count == 0
            ? "All duplicates resolved."
            : Duplicates.Count == 1
                ? "1 SKU appears in more than one group. Click X to remove it from a group."
                : $"{Duplicates.Count} SKUs appear in more than one group. Click X to remove a SKU from that group.";
    }

    #endregion

    #region Properties

    /// <summary>
    /// Starts empty, so Count and Remove work before Initialize assigns a list.
    /// </summary>
    public virtual ObservableCollection<DuplicateSkuItem> Duplicates { get; set; } = new();

    public virtual string StatusText { get; set; } = string.Empty;

    /// <summary>
    /// Only ever set to true, and only by a successful removal, so it shows afterwards whether any
    /// group changed.
    /// </summary>
    public bool RemovedAny { get; private set; }

    #endregion

    #region Nested Types

    public class DuplicateSkuItem
    {
        public string Sku { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public ObservableCollection<GroupMembershipItem> Groups { get; } = new();
    }

    public class GroupMembershipItem
    {
        public string GroupName { get; set; } = string.Empty;

        public int GroupId { get; set; }

        public int StepNumber { get; set; }

        public DuplicateSkuItem Owner { get; set; } = null!;

        /// <summary>
        /// For example, step 2 in a group named Promo reads "step 2 - Promo".
        /// </summary>
        public string DisplayName => $"step {StepNumber} - {GroupName}";
    }

    #endregion
}
