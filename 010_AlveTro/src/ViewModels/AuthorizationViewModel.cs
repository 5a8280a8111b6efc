using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;

namespace AlveTro.ViewModels
{
    /// <summary>
    /// Represents the view model for user authorization, providing properties and methods to capture and manage
    /// password input for authentication scenarios.
    /// </summary>
    /// <remarks>Use this view model to bind password input in authorization dialogs or forms. The view model is
    /// intended for use with POCO-based MVVM patterns. Password validation and authentication
    /// logic should be implemented in consuming code, not within this view model itself.</remarks>
    [POCOViewModel]
    public class AuthorizationViewModel : ViewModelBase
    {
        /// <summary>
        /// Gets or sets the password associated with the current operation.
        /// </summary>
        public virtual string Password { get; set; } = string.Empty;

        /// <summary>
        /// The constructor is protected so instances come from Create, which returns the POCO proxy
        /// that raises change notifications for virtual properties such as Password.
        /// </summary>
        protected AuthorizationViewModel() { }

        public static AuthorizationViewModel Create() =>
            ViewModelSource.Create(() => new AuthorizationViewModel());
    }
}
