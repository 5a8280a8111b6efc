using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;

namespace AlveTro.ViewModels;

/// <summary>
/// Backing ViewModel for the "Delete Store Reason" modal. Carries the
/// selected reason flags and the optional "do not re-import" flag back to
/// the caller via properties the caller binds to before
/// <see cref="ModalDialogExtensions.ShowDialog"/> and inspects after.
/// The caller is responsible for mapping the reason flags to the appropriate
/// <c>StoreRemovalReason</c> enum value when calling
/// <c>StoreDeleteService.DeleteStoreAsync</c>.
/// </summary>
[POCOViewModel]
public class StoreDeleteReasonViewModel : ViewModelBase
{
    /// <summary>
    /// Context line shown at the top of the dialog identifying which store
    /// is being deleted, for example <c>"Store: 1234 - Some Store Name"</c>.
    /// Set in the protected constructor; the view binds this verbatim.
    /// </summary>
    public string ContextMessage { get; }

    /// <summary>
    /// Store is moving to a different POS store within the chain. Mapped to
    /// <c>StoreRemovalReason.ReassignedToNewStore</c> by the caller - the
    /// caller is responsible for the wording decision since the same reason
    /// can mean different things in different parts of the app.
    /// </summary>
    public virtual bool IsReasonReassigned { get; set; }

    /// <summary>
    /// Store has closed permanently. Mapped to
    /// <c>StoreRemovalReason.Closed</c>.
    /// </summary>
    public virtual bool IsReasonClosed { get; set; }

    /// <summary>
    /// Store has been sold or acquired by a different retail entity. Mapped to
    /// <c>StoreRemovalReason.NewOwnership</c>.
    /// </summary>
    public virtual bool IsReasonNewOwnership { get; set; }

    /// <summary>
    /// Store is not part of a retail operation (e.g. converted to a different
    /// business type or stopped reporting through this channel). Mapped to
    /// <c>StoreRemovalReason.NotARetailOperation</c>.
    /// </summary>
    public virtual bool IsReasonNotRetail { get; set; }

    /// <summary>
    /// Anything that doesn't fit the other reason categories. Mapped to
    /// <c>StoreRemovalReason.Other</c>.
    /// </summary>
    public virtual bool IsReasonOther { get; set; }

    protected StoreDeleteReasonViewModel(string contextMessage)
    {
        // Stored as given with no null check; the view binds it verbatim.
        ContextMessage = contextMessage;
    }

    /// <summary>
    /// Construct through ViewModelSource so the virtual reason properties get change notification;
    /// a plain new would not raise it.
    /// </summary>
    public static StoreDeleteReasonViewModel Create(string contextMessage)
        => ViewModelSource.Create(() => new StoreDeleteReasonViewModel(contextMessage));
}
