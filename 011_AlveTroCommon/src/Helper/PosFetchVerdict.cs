namespace AlveTro.Common.Helper;

/// <summary>
/// What a POS price fetch may do when stores do not match.
/// </summary>
public enum PosFetchVerdict
{
    /// <summary>
    /// The fetch may continue with no confirmation needed.
    /// </summary>
    Proceed,

    ConfirmWithUser,

    Abort,
    Confirm = ConfirmWithUser,
    ConfirmationRequired = ConfirmWithUser,
}
