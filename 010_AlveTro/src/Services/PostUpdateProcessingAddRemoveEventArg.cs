namespace AlveTro.Common.Enums;

/// <summary>
/// A request to add a post-update processing step to the pending list, or to take it off again.
/// </summary>
public class PostUpdateProcessingAddRemoveEventArg : EventArgs
{
    /// <summary>
    /// Add queues the step; every other value takes it off: Remove, ForStore (the step was done for
    /// the store just updated), AddColumn (the column step was queued by the column change itself)
    /// and SpoRemoveDiscontinuedItems (the discontinued items were removed).
    /// </summary>
    public enum AddRemoveType
    {
        Add,
        Remove,
        ForStore,
        AddColumn,
        SpoRemoveDiscontinuedItems,
    }

    public PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType postUpdateProcessingStepType, AddRemoveType addRemove = AddRemoveType.Add)
    {
        PostUpdateProcessingStepType = postUpdateProcessingStepType;
        AddRemove = addRemove;
    }

    public PostUpdateProcessingStepType PostUpdateProcessingStepType { get; }

    public AddRemoveType AddRemove { get; }
}
